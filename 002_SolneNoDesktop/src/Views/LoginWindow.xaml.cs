/*
 * Runs sign-in: the trimmed email and the password go to ApiClient.Instancia.LoginAsync, and on
 * success the main window opens and this one closes. The registration and recovery dialogs return
 * credentials, which are loaded into the boxes and sent through the same login path. After a
 * failed login, the shared client's LoginSinConfirmar flag opens a confirmation dialog and allows
 * one retry; its DebeCambiarPassword flag forces a password change before the user continues.
 */
using System.Windows;
using System.Windows.Input;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        UsuarioBox.Focus();
    }

    private void OnArrastrar(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnCerrarVentana(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Swaps the masked and plain boxes, copying the text across first so both hold the same
    /// password, and puts the caret at the end so typing continues after the revealed text.
    /// </summary>
    private void OnVerPassword(object sender, RoutedEventArgs e)
    {
        if (PasswordVisibleBox.Visibility == Visibility.Collapsed)
        {
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Focus();
            PasswordVisibleBox.CaretIndex = PasswordVisibleBox.Text.Length;
            OjoSlash.Visibility = Visibility.Visible;
            OjoBtn.ToolTip = "Ocultar contraseña";
        }
        else
        {
            PasswordBox.Password = PasswordVisibleBox.Text;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
            OjoSlash.Visibility = Visibility.Collapsed;
            OjoBtn.ToolTip = "Ver contraseña";
        }
    }

    /// <summary>
    /// Reads whichever box is visible, because the two boxes are only synchronised when the view
    /// toggles.
    /// </summary>
    private string PasswordActual =>
        PasswordVisibleBox.Visibility == Visibility.Visible ? PasswordVisibleBox.Text : PasswordBox.Password;

    private async void OnEntrarClick(object sender, RoutedEventArgs e) => await IntentarLogin();

    private async void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await IntentarLogin();
    }

    /// <summary>
    /// After registration the chosen password goes into both boxes, so PasswordActual returns it
    /// whichever box is showing, and login is attempted at once.
    /// </summary>
    private async void OnRegistro(object sender, RoutedEventArgs e)
    {
        var dialog = new RegistroDialog { Owner = this };
        if (dialog.ShowDialog() != true || dialog.EmailConfirmado is null) return;

        UsuarioBox.Text = dialog.EmailConfirmado;
        PasswordBox.Password = dialog.PasswordElegida ?? string.Empty;
        PasswordVisibleBox.Text = PasswordBox.Password;
        await IntentarLogin();
    }

    private async void OnRecuperar(object sender, RoutedEventArgs e)
    {
        var dialog = new RecuperarDialog(UsuarioBox.Text.Trim()) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Email is null) return;

        UsuarioBox.Text = dialog.Email;
        PasswordBox.Password = dialog.PasswordNueva ?? string.Empty;
        PasswordVisibleBox.Text = PasswordBox.Password;
        await IntentarLogin();
    }

    /// <summary>
    /// The button stays disabled for the whole attempt, and an attempt that finds it disabled returns
    /// at once, so a click and an Enter press cannot start overlapping logins; finally re-enables it
    /// on every exit, including the early returns.
    /// </summary>
    private async Task IntentarLogin()
    {
        if (!EntrarBtn.IsEnabled) return;
        ErrorText.Visibility = Visibility.Collapsed;
        EntrarBtn.IsEnabled = false;
        try
        {
            var error = await ApiClient.Instancia.LoginAsync(UsuarioBox.Text.Trim(), PasswordActual);
            // For an unconfirmed account the registration dialog opens for this email and login is
            // retried once; if the dialog is cancelled, the first error is shown.
            if (error is not null && ApiClient.Instancia.LoginSinConfirmar)
            {
                var dialog = new RegistroDialog(UsuarioBox.Text.Trim()) { Owner = this };
                if (dialog.ShowDialog() == true)
                    error = await ApiClient.Instancia.LoginAsync(UsuarioBox.Text.Trim(), PasswordActual);
            }

            if (error is not null)
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // A temporary password must be replaced first; cancelling the change dialog keeps the
            // user on this window with a message.
            if (ApiClient.Instancia.DebeCambiarPassword)
            {
                var cambio = new CambiarPasswordDialog(true) { Owner = this };
                if (cambio.ShowDialog() != true)
                {
                    ErrorText.Text = "Debes cambiar tu contraseña temporal para continuar.";
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }
            }

            new MainWindow().Show();
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "No se pudo conectar con la API: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            EntrarBtn.IsEnabled = true;
        }
    }
}
