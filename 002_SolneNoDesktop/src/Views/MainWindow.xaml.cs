/*
 * Main window after sign-in: one tab per view. Showing a tab reloads the views whose constructor
 * loads nothing (their RefrescarAsync); the others load themselves on Loaded. Usuarios shows only
 * to admins and Cuentas only to the house account. Historial's substitution lands in Emitir, and
 * the header buttons open the stamp balance, the stamping configuration (shown only to admins)
 * and the password change.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var api = ApiClient.Instancia;
        SesionText.Text = $"{api.Usuario} · {api.Rol} · {api.CuentaNombre}";
        UsuariosTab.Visibility = ConfigTimbradoBtn.Visibility = api.EsAdmin ? Visibility.Visible : Visibility.Collapsed;
        CuentasTab.Visibility = api.EsCasa ? Visibility.Visible : Visibility.Collapsed;

        // SUSTITUIR en Historial: el borrador se corrige y se timbra en Emitir.
        Historial.SustituirSolicitado += (borrador, etiqueta) =>
        {
            Emitir.CargarBorrador(borrador, etiqueta);
            Pestanas.SelectedItem = EmitirTab;
        };
    }

    private async void OnPestana(object sender, SelectionChangedEventArgs e)
    {
        // Combos and grids inside the views raise SelectionChanged too, and it bubbles up here.
        if (e.OriginalSource != Pestanas) return;
        switch ((Pestanas.SelectedItem as TabItem)?.Content)
        {
            case HistorialView v: await v.RefrescarAsync(); break;
            case PrefacturasView v: await v.RefrescarAsync(); break;
            case FacturaGlobalView v: await v.RefrescarAsync(); break;
            case AnticiposView v: await v.RefrescarAsync(); break;
            case CatalogosView v: await v.RefrescarAsync(); break;
            case RecibidasView v: await v.RefrescarAsync(); break;
            case EmisoresView v: await v.RefrescarAsync(); break;
            case UsuariosView v: await v.RefrescarAsync(); break;
            case CuentasView v: await v.RefrescarAsync(); break;
        }
    }

    private void OnTimbres(object sender, RoutedEventArgs e) => new TimbresDialog { Owner = this }.ShowDialog();

    private void OnConfigTimbrado(object sender, RoutedEventArgs e) => new ConfigTimbradoDialog { Owner = this }.ShowDialog();

    private void OnCambiarPassword(object sender, RoutedEventArgs e) => new CambiarPasswordDialog { Owner = this }.ShowDialog();
}
