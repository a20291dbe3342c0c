/*
 * Lists users in a grid, wrapping each record in Fila for display, and runs actions on the
 * selected row: create, reset password and toggle activation. Each action calls the API, reloads
 * the whole list, then writes either a success text or the error to the message line. Reset and
 * Activate follow the selection, and the account column and account list apply only when EsCasa is
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;


namespace SolneNo.Desktop.Views;


/// <summary>Vista de usuarios y altas (Admin).</summary>
public partial class UsuariosView : UserControl
{
    public UsuariosView()
    {
        InitializeComponent();
        // La columna Cuenta no aplica al perfil independiente (no hay cuentas), se oculta.
        CuentaCol.Visibility = ApiClient.Instancia.EsCasa ? Visibility.Visible : Visibility.Collapsed;
        // Nothing is selected yet, so both row buttons start disabled.
        ActualizarBotones();
    }

    public async Task RefrescarAsync()
    {
        try
        {
            var usuarios = await ApiClient.Instancia.ListarUsuariosAsync();
            UsuariosGrid.ItemsSource = usuarios.Select(u => new Fila(u)).ToList();
            MensajeText.Text = $"{usuarios.Count} usuarios";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private Fila? Seleccion => UsuariosGrid.SelectedItem as Fila;

    private void OnSeleccion(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ActualizarBotones();

    private void ActualizarBotones()
    {
        ResetBtn.IsEnabled = Seleccion is not null;
        ActivoBtn.IsEnabled = Seleccion is not null;
        // Only a user known to be inactive shows ACTIVAR; with no selection the disabled button
        // reads DESACTIVAR.
        ActivoBtn.Content = Seleccion?.U?.Activo == false ? "ACTIVAR" : "DESACTIVAR";
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnNuevo(object sender, RoutedEventArgs e)
    {
        // Accounts are fetched only when EsCasa; otherwise the dialog gets null.
        List<CuentaResumen>? cuentas;
        try { cuentas = ApiClient.Instancia.EsCasa ? await ApiClient.Instancia.ListarCuentasAsync() : null; }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; return; }
        var dialogo = new NuevoUsuarioDialog(cuentas)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialogo.ShowDialog() != true) return;

        var (u, error) = await ApiClient.Instancia.CrearUsuarioAsync(dialogo.Resultado!);
        await RefrescarAsync();
        // The temporary password shown is the one from the dialog's request, not one returned by
        // the server.
        MensajeText.Text = error is null
            ? $"✔ Usuario {u!.Email} creado ({u.Rol}{(u.CuentaNombre is null ? "" : ", cuenta " + u.CuentaNombre)}); contraseña temporal: {dialogo.Resultado!.PasswordTemporal}"
            : "❌ " + error;
    }

    private async void OnReset(object sender, RoutedEventArgs e)
    {
        if (Seleccion is not { } fila) return;
        // Here the temporary password comes from the server response.
        var (resp, error) = await ApiClient.Instancia.ResetPasswordUsuarioAsync(fila.U.Id);
        await RefrescarAsync();
        MensajeText.Text = error is null
            ? $"✔ Contraseña temporal de {fila.Email}: {resp!.PasswordTemporal}  (díctasela; deberá cambiarla al entrar)"
            : "❌ " + error;
    }

    private async void OnCambiarActivo(object sender, RoutedEventArgs e)
    {
        if (Seleccion is not { } fila) return;
        // Sends the opposite of the row's loaded Activo value, so a stale row would send a stale
        // toggle; the list reloads after every outcome.
        var (u, error) = await ApiClient.Instancia.CambiarActivoUsuarioAsync(fila.U.Id, !fila.U.Activo);
        await RefrescarAsync();
        MensajeText.Text = error is null ? $"✔ {u!.Email} → {(u.Activo ? "Activo" : "Desactivado")}" : "❌ " + error;
    }

    /// <summary>Fila plana para la grilla.</summary>
    public sealed record Fila(UsuarioResumen U)
    {
        /// <summary>
        /// Read-only views over U for grid binding; a null CuentaNombre becomes an empty string.
        /// </summary>
        public string Email => U.Email;
        public string NombreCompleto => U.NombreCompleto;
        public string Rol => U.Rol;
        public string EstadoTexto => U.Activo ? "Activo" : "Desactivado";
        public string PasswordTexto => U.DebeCambiarPassword ? "Temporal (pendiente)" : "OK";
        public DateTime CreadoUtc => U.CreadoUtc;
        public string CuentaNombre => U.CuentaNombre ?? "";
    }
}
