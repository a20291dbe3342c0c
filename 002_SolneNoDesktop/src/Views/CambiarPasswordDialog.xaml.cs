/*
 * Collects the current password and the new one typed twice, and checks that the two new entries
 * match before contacting the server. It then sends the change through ApiClient and closes with a
 * true result only when no error comes back. Any reported or thrown error appears in the red text
 * and leaves the dialog open so the user can try again.
 */
using SolneNo.Desktop.Servicios;
using System.Windows;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Cambio de contraseña del usuario autenticado. Con <c>forzado</c> es el primer acceso y
/// el aviso lo deja claro. Requiere la anterior.
/// </summary>
public partial class CambiarPasswordDialog
{
    public CambiarPasswordDialog(bool forzado = false)
    {
        InitializeComponent();
        if (forzado)
        {
            // Sin botón de cerrar: hay que cambiarla.
            AvisoText.Visibility = Visibility.Visible;
            CerrarBtn.Visibility = Visibility.Collapsed;
        }
        ActualBox.Focus();
    }

    private async void OnConfirmar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (NuevaBox.Password != ConfirmaBox.Password)
        {
            Error("La confirmación no coincide con la contraseña nueva.");
            return;
        }

        // Disabled while the request runs so a second click or Enter cannot send the change twice;
        // the finally block re-enables it on every path.
        CambiarBtn.IsEnabled = false;
        try
        {
            var error = await ApiClient.Instancia.CambiarPasswordAsync(ActualBox.Password, NuevaBox.Password);
            // A non-null string from the client is its error message; null means the change
            // succeeded.
            if (error is not null) { Error(error); return; }

            DialogResult = true;
        }
        catch (Exception ex) { Error(ex.Message); }
        finally { CambiarBtn.IsEnabled = true; }
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
