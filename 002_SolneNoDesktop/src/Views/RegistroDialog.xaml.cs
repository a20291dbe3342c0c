/*
 * Handles sign-up and email confirmation in one dialog. Registrar validates the form and calls
 * RegistrarAsync. On success it stores the lowercased email and the chosen password, then calls
 * MostrarCodigo, which sets _enCodigo and swaps the form for the code panel. After that the
 * confirm button and Enter in the code box call ConfirmarCodigo with the stored email. Passing a
 * pending email to the constructor skips the form and opens directly on the code step; in that
 * case PasswordElegida stays null. Success sets EmailConfirmado and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Registro de una cuenta nueva y, en el mismo diálogo, captura del código de
/// confirmación de correo. Se reutiliza cuando el correo aún no está confirmado
/// (se abre directo en el paso del código).
/// </summary>
public partial class RegistroDialog : DialogoBase
{
    /// <summary>
    /// Decides which step OnConfirmar runs: Registrar while false, ConfirmarCodigo once the code
    /// panel is shown.
    /// </summary>
    private bool _enCodigo;

    /// <summary>Correo ya confirmado.</summary>
    public string? EmailConfirmado { get; private set; }

    /// <summary>
    /// Set only after a successful registration in this same dialog.
    /// </summary>
    public string? PasswordElegida { get; private set; }

    /// <summary>
    /// Email that the code is confirmed and resent against, set either by the constructor or by
    /// Registrar.
    /// </summary>
    private string _email = string.Empty;

    public RegistroDialog(string? emailPendiente = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(emailPendiente))
        {
            // On this path the email is only trimmed, while the registration path also lowercases
            // it.
            _email = emailPendiente.Trim();
            MostrarCodigo($"Tu cuenta con el correo {_email} está pendiente de confirmar. " +
                          "Captura el código que te enviamos; si ya no lo tienes, pide otro.");
        }
        else
        {
            CuentaBox.Focus();
        }
    }

    /// <summary>
    /// Switches the dialog to the code step; the constructor also calls it, which relies on
    /// InitializeComponent having run first.
    /// </summary>
    private void MostrarCodigo(string aviso)
    {
        _enCodigo = true;
        Title = "Confirmar correo";
        FormPanel.Visibility = Visibility.Collapsed;
        CodigoPanel.Visibility = Visibility.Visible;
        CodigoAvisoText.Text = aviso;
        ConfirmarText.Text = "Confirmar";
        // Shrinks the window because the code panel is shorter than the form.
        Height = 400;
        CodigoBox.Focus();
    }

    private async void OnConfirmar(object sender, RoutedEventArgs e)
    {
        if (_enCodigo) await ConfirmarCodigo();
        else await Registrar();
    }

    private async void OnCodigoKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await ConfirmarCodigo();
    }

    private async Task Registrar()
    {
        Limpiar();
        // The password match is checked first, so a mismatch is reported before any missing field.
        if (PasswordBox.Password != ConfirmaBox.Password)
        {
            Error("La confirmación no coincide con la contraseña.");
            return;
        }
        var req = new RegistroRequest(CuentaBox.Text.Trim(), NombreBox.Text.Trim(),
                                      EmailBox.Text.Trim(), PasswordBox.Password);
        // Each name must have at least two characters after trimming; the email also needs five
        // characters and an '@'.
        if (req.NombreCuenta.Length < 2) { Error("Falta el nombre de tu cuenta."); return; }
        if (req.NombreCompleto.Length < 2) { Error("Falta tu nombre."); return; }
        if (req.Email.Length < 5 || !req.Email.Contains('@')) { Error("El correo no es válido."); return; }

        ConfirmarBtn.IsEnabled = false;
        try
        {
            var (resp, error) = await ApiClient.Instancia.RegistrarAsync(req);
            if (error is not null) { Error(error); return; }

            // La API mandó el código al correo: pasamos a capturarlo.
            _email = req.Email.ToLowerInvariant();
            PasswordElegida = req.Password;
            MostrarCodigo(resp!.Mensaje);
        }
        catch (Exception ex)
        {
            Error("No se pudo conectar con la API: " + ex.Message);
        }
        finally
        {
            ConfirmarBtn.IsEnabled = true;
        }
    }

    private async Task ConfirmarCodigo()
    {
        Limpiar();
        // Keeps only digits, so "12 34-56" becomes "123456"; any count other than six never
        // reaches the API.
        var codigo = new string(CodigoBox.Text.Where(char.IsDigit).ToArray());
        if (codigo.Length != 6) { Error("El código tiene 6 dígitos."); return; }

        ConfirmarBtn.IsEnabled = false;
        try
        {
            var (_, error) = await ApiClient.Instancia.ConfirmarCorreoAsync(_email, codigo);
            if (error is not null) { Error(error); return; }

            EmailConfirmado = _email;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Error("No se pudo conectar con la API: " + ex.Message);
        }
        finally
        {
            ConfirmarBtn.IsEnabled = true;
        }
    }

    private async void OnReenviar(object sender, RoutedEventArgs e)
    {
        Limpiar();
        ReenviarBtn.IsEnabled = false;
        try
        {
            // Resending uses ReenviarCodigoAsync with the stored _email, and on success OkText
            // shows the API's message.
            var (resp, error) = await ApiClient.Instancia.ReenviarCodigoAsync(_email);
            if (error is not null) { Error(error); return; }
            OkText.Text = resp!.Mensaje;
            OkText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Error("No se pudo conectar con la API: " + ex.Message);
        }
        finally
        {
            ReenviarBtn.IsEnabled = true;
        }
    }

    private void Limpiar()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        OkText.Visibility = Visibility.Collapsed;
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
