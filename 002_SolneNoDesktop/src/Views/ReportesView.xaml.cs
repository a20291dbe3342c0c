/*
 * Builds income reports from a date range and an optional company filter. Each time the view loads,
 * it fills the company combo from ListarEmisoresAsync, with an all-companies entry first.
 * Parametros reads the pickers and the combo; it reports a bad range and returns null. OnGenerar
 * and OnExcel both start from Parametros, so each uses the values on screen at the moment of the
 * click. OnGenerar fetches the summary and the by-client and by-month breakdowns and fills the
 * text and grids, while OnExcel asks the API for the workbook bytes and saves them where the user
 * chooses.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Reportes de ingresos. Los resúmenes, los desgloses y la descarga a Excel
/// se piden a la API.
/// </summary>
public partial class ReportesView : UserControl
{
    /// <summary>
    /// Formats currency amounts through "C2" using the es-MX culture.
    /// </summary>
    private static readonly CultureInfo MX = new("es-MX");

    public ReportesView()
    {
        InitializeComponent();

        var hoy = DateTime.Today;
        // The default range runs from the first day of the current month to today; on the 17th
        // that means the 1st through the 17th.
        DesdePicker.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1);
        HastaPicker.SelectedDate = hoy;

        Loaded += async (_, _) => await CargarEmisoresAsync();
    }

    private async Task CargarEmisoresAsync()
    {
        try
        {
            var emisores = await ApiClient.Instancia.ListarEmisoresAsync();
            var opciones = new List<string> { "Todas las empresas" };
            opciones.AddRange(emisores.Select(e => $"{e.Rfc} — {e.Nombre}"));
            // The chosen entry stays while it is still listed, otherwise "Todas las empresas".
            var antes = EmpresaCombo.SelectedItem as string;
            EmpresaCombo.ItemsSource = opciones;
            EmpresaCombo.SelectedItem = opciones.FirstOrDefault(o => o == antes) ?? opciones[0];
        }
        catch
        {
            // Sin empresas no hay nada que filtrar; los reportes igual sirven.
        }
    }

    private (DateTime desde, DateTime hasta, string? rfc)? Parametros()
    {
        // Fails if either date is empty or the end comes before the start; equal start and end
        // dates are allowed.
        if (DesdePicker.SelectedDate is not { } desde ||
            HastaPicker.SelectedDate is not { } hasta || hasta < desde)
        {
            MensajeText.Text = "Revisa el rango de fechas.";
            return null;
        }

        string? rfc = null;
        // Index 0 is the all-companies entry and leaves rfc null.
        if (EmpresaCombo.SelectedIndex > 0 && EmpresaCombo.SelectedItem is string sel)
            rfc = sel.Split(' ')[0]; // "RFC — Nombre" → RFC

        return (desde, hasta, rfc);
    }

    private async void OnGenerar(object sender, RoutedEventArgs e)
    {
        // Returns when Parametros gave null, since it has already shown its message.
        if (Parametros() is not var (desde, hasta, rfc)) return;

        GenerarBtn.IsEnabled = false;
        MensajeText.Text = "Generando…";
        try
        {
            var api = ApiClient.Instancia;
            // The three requests run one after another, and the Excel button is enabled only after
            // all of them succeed.
            var resumen = await api.ReporteResumenAsync(desde, hasta, rfc);
            ClientesGrid.ItemsSource = await api.ReportePorClienteAsync(desde, hasta, rfc);
            MesesGrid.ItemsSource = await api.ReportePorMesAsync(desde, hasta, rfc);

            ResumenText.Text =
                $"Facturas de ingreso: {resumen.FacturasIngreso}\n" +
                $"Notas de crédito: {resumen.NotasCredito}\n" +
                $"Canceladas (no suman): {resumen.Canceladas}\n\n" +
                $"Subtotal: {resumen.SubTotal.ToString("C2", MX)}\n" +
                $"Descuentos: {resumen.Descuentos.ToString("C2", MX)}\n" +
                $"Imp. trasladados: {resumen.ImpuestosTrasladados.ToString("C2", MX)}\n" +
                $"Imp. retenidos: {resumen.ImpuestosRetenidos.ToString("C2", MX)}\n\n" +
                $"Total facturado: {resumen.TotalIngresos.ToString("C2", MX)}\n" +
                $"Notas de crédito: −{resumen.TotalNotasCredito.ToString("C2", MX)}";
            VentasNetasText.Text = resumen.VentasNetas.ToString("C2", MX);
            VentasNetasCard.Visibility = Visibility.Visible;
            MensajeText.Text = $"{desde:yyyy-MM-dd} → {hasta:yyyy-MM-dd}";
            ExcelBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MensajeText.Text = "❌ " + ex.Message;
        }
        finally
        {
            GenerarBtn.IsEnabled = true;
        }
    }

    private async void OnExcel(object sender, RoutedEventArgs e)
    {
        if (Parametros() is not var (desde, hasta, rfc)) return;

        var dialogo = new SaveFileDialog
        {
            FileName = $"Reporte_{desde:yyyyMMdd}_{hasta:yyyyMMdd}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        // A cancelled save dialog ends the export here without requesting the workbook.
        if (dialogo.ShowDialog() != true) return;

        MensajeText.Text = "Exportando…";
        try
        {
            var bytes = await ApiClient.Instancia.ReporteExcelAsync(desde, hasta, rfc);
            // The workbook is downloaded before anything is written, so a failed request neither
            // creates nor overwrites the chosen file.
            await File.WriteAllBytesAsync(dialogo.FileName, bytes);
            MensajeText.Text = "✔ " + Path.GetFileName(dialogo.FileName);
        }
        catch (Exception ex)
        {
            MensajeText.Text = "❌ " + ex.Message;
        }
    }
}
