/*
 * Lists advance payments in a grid with their original, applied and remaining amounts, and opens
 * the dialogs that create an advance or apply one to a sale. Each action sends the dialog's
 * request through ApiClient and reloads the list so the balances match the server. It then writes
 * a ✔ or ❌ summary to the status text. The apply button is enabled only when the selected row
 * still has balance and is stamped, real or simulated.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Vista de anticipos: los pagos recibidos por adelantado (ingresos timbrados)
/// con su saldo disponible, y la aplicación de cada uno a una venta, con su
/// egreso relacionado.
/// </summary>
public partial class AnticiposView : UserControl
{
    public AnticiposView()
    {
        InitializeComponent();
        // The button stays disabled until OnSeleccion sees a qualifying row.
        AplicarBtn.IsEnabled = false;
    }

    public async Task RefrescarAsync()
    {
        try
        {
            var anticipos = await ApiClient.Instancia.ListarAnticiposAsync();
            AnticiposGrid.ItemsSource = anticipos.Select(a => new Fila(a)).ToList();
            // The summary counts every advance and adds up their SaldoDisponible. For example,
            // balances of 500 and 0 give "2 anticipos — disponible total: $500.00", with currency
            // formatted in the current culture.
            MensajeText.Text = $"{anticipos.Count} anticipos — disponible total: {anticipos.Sum(a => a.SaldoDisponible):C2}";
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous rows; only the status text changes.
            MensajeText.Text = "❌ " + ex.Message;
        }
    }

    private Fila? Seleccion => AnticiposGrid.SelectedItem as Fila;

    private void OnSeleccion(object sender, SelectionChangedEventArgs e)
    {
        // Requires a selected row with a positive balance and a stamped state. Estado has already
        // folded simulated stamping into "Timbrada (SIM)".
        AplicarBtn.IsEnabled = Seleccion is { Agotado: false, Estado: "Timbrada" or "Timbrada (SIM)" };
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnNuevo(object sender, RoutedEventArgs e)
    {
        var dialog = new AnticipoDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        var (r, error) = await ApiClient.Instancia.CrearAnticipoAsync(dialog.Resultado!);
        // The list reloads on success and on error alike, so the grid reflects the server's state.
        await RefrescarAsync();
        MensajeText.Text = error is null
            ? $"✔ Anticipo {r!.Factura.Serie}-{r.Factura.Folio} por {r.Factura.Total:C2} timbrado"
            : "❌ " + error;
    }

    private async void OnAplicar(object sender, RoutedEventArgs e)
    {
        if (Seleccion is not { } sel) return;
        var dialog = new AplicarAnticipoDialog(sel.Folio, sel.SaldoDisponible) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // The call sends the advance invoice's Id; the displayed folio is used only for the dialog
        // header.
        var (r, error) = await ApiClient.Instancia.AplicarAnticipoAsync(sel.A.Factura.Id, dialog.Resultado!);
        await RefrescarAsync();
        MensajeText.Text = error is null
            ? $"✔ Venta {r!.FacturaIngreso.Serie}-{r.FacturaIngreso.Folio} ({r.FacturaIngreso.Total:C2}) + egreso " +
              $"{r.FacturaEgreso.Serie}-{r.FacturaEgreso.Folio} — saldo restante {r.SaldoRestante:C2}"
            : "❌ " + error;
    }

    /// <summary>Proyección del grid de anticipos.</summary>
    public sealed record Fila(AnticipoResumen A)
    {
        public string Folio => A.Factura.Serie + "-" + A.Factura.Folio;
        public DateTime Fecha => A.Factura.FechaEmision;
        public string Receptor => A.Factura.ReceptorNombre;
        public string Rfc => A.Factura.ReceptorRfc;
        public decimal MontoOriginal => A.MontoOriginal;
        public decimal MontoAplicado => A.MontoAplicado;
        public decimal SaldoDisponible => A.SaldoDisponible;
        /// <summary>
        /// A zero or negative balance counts as exhausted, which disables applying.
        /// </summary>
        public bool Agotado => A.SaldoDisponible <= 0;
        /// <summary>
        /// Only stamped invoices get the "(SIM)" suffix; every other state passes through
        /// unchanged.
        /// </summary>
        public string Estado => A.Factura.TimbradoSimulado && A.Factura.Estado == "Timbrada" ? "Timbrada (SIM)" : A.Factura.Estado;
        public string Uuid => A.Factura.Uuid;
    }
}
