/*
 * Lists the system's accounts in a grid and lets an admin create accounts and switch them between
 * active and inactive. Each CuentaResumen from the server is wrapped in a Fila, which gives the
 * grid ready-made display texts. The current selection decides whether the toggle button is
 * enabled and what it says. Every create or toggle call asks the server and then reloads the whole
 * list with RefrescarAsync.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>Gestión de cuentas: las instancias independientes del sistema. La cuenta
/// de la casa no se puede desactivar.</summary>
public partial class CuentasView : UserControl
{
    /// <summary>Fila de la tabla: el resumen tal cual lo manda el servidor.</summary>
    public sealed record Fila(CuentaResumen C)
    {
        public string Nombre => C.Nombre;
        public string TipoTexto => C.EsCasa ? "Casa" : "Titular";
        /// <summary>
        /// Only the origin "Registro" reads as self-registered; any other value is shown as created
        /// by the house.
        /// </summary>
        public string OrigenTexto => C.Origen == "Registro" ? "Se registró" : "Alta de la casa";
        public string EstadoTexto => C.Activa ? "Activa" : "Desactivada";
        public bool Inactiva => !C.Activa;
        public int Usuarios => C.Usuarios;
        public int Empresas => C.Empresas;
        public DateTime CreadaUtc => C.CreadaUtc;
    }

    public CuentasView()
    {
        InitializeComponent();
        // This runs once before anything is selected, so the toggle button starts disabled.
        ActualizarBotones();
    }

    public async Task RefrescarAsync()
    {
        try
        {
            var cuentas = await ApiClient.Instancia.ListarCuentasAsync();
            CuentasGrid.ItemsSource = cuentas.Select(c => new Fila(c)).ToList();
            MensajeText.Text = $"{cuentas.Count} cuentas";
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay in the grid; only the message changes.
            MensajeText.Text = "❌ " + ex.Message;
        }
    }

    private Fila? Seleccion => CuentasGrid.SelectedItem as Fila;

    private void OnSeleccion(object sender, SelectionChangedEventArgs e) => ActualizarBotones();

    private void ActualizarBotones()
    {
        var sel = Seleccion;
        // Enabled only when a row is selected and it is not the house account; with no selection
        // the pattern fails and the button is disabled.
        ActivaBtn.IsEnabled = sel?.C is { EsCasa: false };
        // The label reads ACTIVAR only for a selected inactive account. It reads DESACTIVAR with
        // no selection or with an active account.
        ActivaBtn.Content = sel?.C?.Activa == false ? "ACTIVAR" : "DESACTIVAR";
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnNueva(object sender, RoutedEventArgs e)
    {
        var dialogo = new NuevaCuentaDialog { Owner = Window.GetWindow(this) };
        if (dialogo.ShowDialog() != true)
        {
            return;
        }
        var (cuenta, error) = await ApiClient.Instancia.CrearCuentaAsync(dialogo.Resultado);
        await RefrescarAsync();
        // On success the message includes the new admin's email and the temporary password from
        // the dialog, so the admin can pass them on.
        MensajeText.Text = error is null
            ? $"✔ Cuenta {cuenta!.Nombre} creada; su Admin es {dialogo.Resultado.AdminEmail} " +
              $"con contraseña temporal {dialogo.Resultado.PasswordTemporal} (díctasela; deberá cambiarla al entrar)"
            : "❌ " + error;
    }

    private async void OnCambiarActiva(object sender, RoutedEventArgs e)
    {
        if (Seleccion is not { } fila)
        {
            return;
        }
        // The request asks for the opposite of the row's current state. The reload that follows
        // shows the state the server actually stored.
        var (cuenta, error) = await ApiClient.Instancia.CambiarActivaCuentaAsync(fila.C.Id, !fila.C.Activa);
        await RefrescarAsync();
        MensajeText.Text = error is null
            ? $"✔ {cuenta!.Nombre} → {(cuenta.Activa ? "Activa" : "Desactivada")}"
            : "❌ " + error;
    }
}
