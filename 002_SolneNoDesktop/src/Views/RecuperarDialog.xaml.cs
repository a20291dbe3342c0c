/*
 * Drives password recovery as a two-step dialog. The first confirm sends the normalized email to
 * RecuperarPasswordAsync; on success it swaps the email panel for the code panel and sets
 * _enCodigo. From then on the same button, and Enter in the confirmation box, call Restablecer,
 * which sends the email kept from step one along with the six digits and the new password.
 * Reenviar repeats the step-one request with that stored email. Success closes the dialog with
 * DialogResult true and leaves Email and PasswordNueva for the caller.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Recuperación de contraseña en dos pasos: manda un código al correo y, con él,
/// restablece la contraseña. Si el código no llega, permite reenviarlo.
/// </summary>
public partial class RecuperarDialog : DialogoBase
{
    /// <summary>
    /// False while asking for the email and true once a code has been sent; it sends the confirm
    /// button and the Enter keys to the right step.
    /// </summary>
    private bool _enCodigo;
    public string? Email { get; private set; }
    public string? PasswordNueva { get; private set; }

    /// <summary>
    /// Normalized email from step one, reused by Restablecer and OnReenviar; the email box is
    /// hidden after step one, so this stored value is what they send.
    /// </summary>
    private string _email = string.Empty;

    public RecuperarDialog(string? emailSugerido = null)
    {
        InitializeComponent();
        EmailBox.Text = emailSugerido ?? string.Empty;
        EmailBox.Focus();
        EmailBox.CaretIndex = EmailBox.Text.Length;
    }

    private async void OnConfirmar(object sender, RoutedEventArgs e)
    {
        if (_enCodigo) await Restablecer();
        else await EnviarCodigo();
    }

    private async void OnEmailKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !_enCodigo) await EnviarCodigo();
    }

    private async void OnConfirmaKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _enCodigo) await Restablecer();
    }

    private async Task EnviarCodigo()
    {
        Limpiar();
        // The email is trimmed and lowercased before the check, which only asks for at least five
        // characters and an '@'.
        _email = EmailBox.Text.Trim().ToLowerInvariant();
        if (_email.Length < 5 || !_email.Contains('@'))
        {
            Error("El correo no es válido.");
            return;
        }

        // The button is disabled during the await so a second click can't send another request,
        // and finally re-enables it on every path.
        ConfirmarBtn.IsEnabled = false;
        try
        {
            // A non-null error means the API refused the request; otherwise resp is taken as
            // present.
            var (resp, error) = await ApiClient.Instancia.RecuperarPasswordAsync(_email);
            if (error is not null)
            {
                Error(error);
                return;
            }

            _enCodigo = true;
            EmailPanel.Visibility = Visibility.Collapsed;
            CodigoPanel.Visibility = Visibility.Visible;
            CodigoAvisoText.Text = resp!.Mensaje;
            ConfirmarText.Text = "Restablecer";
            // Grows the window to fit the code panel, which has more fields than the email panel.
            Height = 470;
            CodigoBox.Focus();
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

    private async Task Restablecer()
    {
        Limpiar();
        // Keeps only digits, so "12 34-56" becomes "123456"; any count other than six is rejected
        // before calling the API.
        var codigo = new string(CodigoBox.Text.Where(char.IsDigit).ToArray());
        if (codigo.Length != 6) { Error("El código tiene 6 dígitos."); return; }
        if (NuevaBox.Password != ConfirmaBox.Password)
        {
            Error("La confirmación no coincide con la contraseña nueva.");
            return;
        }

        ConfirmarBtn.IsEnabled = false;
        try
        {
            var (_, error) = await ApiClient.Instancia.RestablecerPasswordAsync(_email, codigo, NuevaBox.Password);
            if (error is not null) { Error(error); return; }

            Email = _email;
            PasswordNueva = NuevaBox.Password;
            // Setting DialogResult closes the dialog, so Email and PasswordNueva are filled first
            // for the caller to read.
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
            var (resp, error) = await ApiClient.Instancia.RecuperarPasswordAsync(_email);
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

    /// <summary>
    /// Hides both messages so a new attempt never shows a stale error or notice.
    /// </summary>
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
