/*
 * Drives the screen's tax summary. Each load fills the issuer list from the API client, the year
 * list with the current and two previous years, and a month list for the supplier VAT export.
 * Calculating fetches one issuer-year summary and spreads it across the text blocks, the cards,
 * the limit bar and the warning list. The issuer RFC and year of the last successful calculation
 * are kept in two fields. Both export handlers read those fields rather than the combos, so
 * exporting needs a calculation first, while the issuer listing only needs a selected year.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Resumen fiscal anual (ISR e IVA) por emisor.
/// </summary>
public partial class FiscalView : UserControl
{
    /// <summary>
    /// Holds the RFC of the last successful calculation, and `_anio` holds its year; the exports
    /// use these even if the combos changed since, and `_rfc` stays null until then.
    /// </summary>
    private string? _rfc;
    private int _anio;

    public FiscalView()
    {
        InitializeComponent();

        var hoy = DateTime.Today;
        AnioCombo.ItemsSource = new[] { hoy.Year, hoy.Year - 1, hoy.Year - 2 };
        AnioCombo.SelectedIndex = 0;
        MesDiotCombo.ItemsSource = Enumerable.Range(1, 12).ToList();
        // Preselects the current month, since the index is the month minus one: March gives index
        // 2.
        MesDiotCombo.SelectedIndex = Math.Max(0, hoy.Month - 1);
        // Loaded fires again each time the tab is shown, so a company added meanwhile is listed.
        Loaded += async (_, _) => await CargarEmisoresAsync();
    }

    private async Task CargarEmisoresAsync()
    {
        try
        {
            var lista = await ApiClient.Instancia.ListarEmisoresAsync();
            // Each entry starts with the RFC followed by a space, and OnGenerar recovers the RFC
            // by splitting on that space, so the RFC must stay first in this format.
            var opciones = lista.Select(e => $"{e.Rfc} — {e.Nombre} ({e.RegimenFiscal})").ToList();
            // The chosen entry stays while it is still listed, otherwise the first one.
            var antes = EmpresaCombo.SelectedItem as string;
            EmpresaCombo.ItemsSource = opciones;
            EmpresaCombo.SelectedItem = opciones.FirstOrDefault(o => o == antes) ?? opciones.FirstOrDefault();
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; } // queda la lista anterior
    }

    /// <summary>
    /// Shared by every amount shown: "C2" gives pesos with two decimals, and "C0" rounds to whole
    /// pesos.
    /// </summary>
    private static readonly System.Globalization.CultureInfo MX = new("es-MX");

    private async void OnGenerar(object sender, RoutedEventArgs e)
    {
        if (EmpresaCombo.SelectedItem is not string seleccion || AnioCombo.SelectedItem is not int anio)
        {
            MensajeText.Text = "Elige el emisor y el año.";
            return;
        }
        // Takes the text before the first space, which is the RFC because of how the issuer
        // entries are built.
        var rfc = seleccion.Split(' ')[0];
        // Disabled while the request runs so clicks cannot start overlapping calculations; the
        // finally block re-enables it after errors and early returns too.
        GenerarBtn.IsEnabled = false;
        MensajeText.Text = "Calculando…";
        try
        {
            var r = await ApiClient.Instancia.FiscalResicoAnualAsync(rfc, anio);
            // A null result leaves the previous grid, cards and stored RFC untouched.
            if (r is null) { MensajeText.Text = "Sin datos."; return; }

            MesesGrid.ItemsSource = r.Meses;
            // RESICO is checked before IsrSoportado, so a RESICO summary always gets the
            // definitive-ISR title.
            TituloMesesText.Text = r.EsResico ? "DETERMINACIÓN MENSUAL DE ISR (DEFINITIVO) E IVA"
                : r.IsrSoportado ? "PAGOS PROVISIONALES DE ISR E IVA DEL MES"
                : "IVA DEL MES (ISR NO MODELADO PARA ESTE RÉGIMEN)";

            ResumenText.Text =
                $"Emisor: {r.EmisorNombre}\n" +
                $"Régimen: {r.RegimenFiscal}\nMétodo: {r.MetodoDescripcion}\n\n" +
                $"Ingreso base: {r.IngresoAcumulado.ToString("C2", MX)}\n" +
                (r.DeduccionesAcumuladas > 0 ? $"Deducciones: {r.DeduccionesAcumuladas.ToString("C2", MX)}\n" : "") +
                $"ISR determinado: {r.IsrCausadoAcumulado.ToString("C2", MX)}\n" +
                $"Retención ISR: {r.RetencionIsrAcumulada.ToString("C2", MX)}";

            IsrACargoText.Text = r.IsrACargoAcumulado.ToString("C2", MX);
            IsrCard.Visibility = r.IsrSoportado ? Visibility.Visible : Visibility.Collapsed;

            IvaACargoText.Text = r.IvaACargoAcumulado.ToString("C2", MX);
            IvaDetalleText.Text = $"IVA cobrado: {r.IvaCobradoAcumulado.ToString("C2", MX)}\n" +
                                  $"IVA acreditable (gastos): {r.IvaAcreditableAcumulado.ToString("C2", MX)}";
            IvaCard.Visibility = Visibility.Visible;

            // PorcentajeLimite is a fraction, so 0.853 becomes 85.3; the bar is capped at 100
            // while the text and the 80 threshold use the uncapped value.
            var pct = (double)(r.PorcentajeLimite * 100);
            if (r.EsResico)
            {
                LimiteBar.Value = Math.Min(100, pct);
                LimiteText.Text = $"{r.IngresoAcumulado.ToString("C0", MX)} de {r.LimiteAnual.ToString("C0", MX)} " +
                                  $"({pct:0.0}%)\nProyección anual: {r.IngresoProyectadoAnual.ToString("C0", MX)}";
            }
            LimitePanel.Visibility = r.EsResico ? Visibility.Visible : Visibility.Collapsed;

            // Copies the server's warnings so the client's can be appended; a null list starts
            // empty.
            var avisos = new List<string>(r.Avisos ?? new());
            // Adds at most one limit warning, the most severe first: exceeded, then projected
            // excess, then reaching 80% (checked only for RESICO).
            if (r.LimiteExcedido)
                avisos.Add("¡Se rebasó el límite anual de $3,500,000! Revisa la permanencia en el régimen.");
            else if (r.AlertaProyeccionLimite)
                avisos.Add($"Al ritmo actual proyectas {r.IngresoProyectadoAnual.ToString("C0", MX)} al año y rebasarías el límite de $3,500,000.");
            else if (r.EsResico && pct >= 80)
                avisos.Add($"Vas al {pct:0.0}% del límite anual. Vigila no rebasar $3,500,000.");
            if (r.MesesConCargoVencido > 0)
                avisos.Add($"{r.MesesConCargoVencido} mes(es) con saldo a cargo y plazo de pago vencido (filas en rojo).");
            if (r.HayTimbresSimulados)
                avisos.Add("Incluye timbres de PRUEBA/sandbox (sin validez fiscal).");
            if (r.ComprobantesOtraMoneda > 0)
                avisos.Add($"Se excluyeron {r.ComprobantesOtraMoneda} comprobantes en otra moneda (convertir a MXN aparte).");

            AvisoText.Text = string.Join("\n\n", avisos);
            AvisoCard.Visibility = avisos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Stored only after every control has been filled, so the exports always match the
            // summary on screen.
            _rfc = rfc; _anio = anio;
            PapelBtn.IsEnabled = true;
            DiotBtn.IsEnabled = true;
            MensajeText.Text = $"{r.Anio} — {rfc} — {r.MetodoIsr}";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
        finally { GenerarBtn.IsEnabled = true; }
    }

    private async void OnPapelTrabajo(object sender, RoutedEventArgs e)
    {
        // Nothing is exported before a successful calculation.
        if (_rfc is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"PapelTrabajo_ISR_{_rfc}_{_anio}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        if (dlg.ShowDialog() != true) return;
        MensajeText.Text = "Exportando…";
        try
        {
            var bytes = await ApiClient.Instancia.FiscalPapelTrabajoAsync(_rfc, _anio);
            // The file is written only after the whole workbook has arrived; if the request
            // throws, nothing is written and the error is shown instead.
            await File.WriteAllBytesAsync(dlg.FileName, bytes);
            MensajeText.Text = "✔ " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private async void OnEmisores(object sender, RoutedEventArgs e)
    {
        if (AnioCombo.SelectedItem is not int anio) return;
        MensajeText.Text = "Cargando emisores…";
        try
        {
            var lista = await ApiClient.Instancia.FiscalPorEmisorAsync(anio);
            // Builds one multi-line block per issuer, with blocks separated by blank lines; an
            // empty list joins to an empty string, which the dialog call replaces with the
            // no-issuers message.
            var texto = string.Join("\n\n", lista.Select(x =>
                $"{x.EmisorNombre} ({x.EmisorRfc}) — {x.RegimenFiscal} · {x.MetodoIsr}{(x.IsrSoportado ? "" : " (ISR no modelado)")}\n" +
                $"  Ingreso: {x.IngresoAcumulado.ToString("C0", MX)}" +
                (x.EsResico ? $"  ({x.PorcentajePct} del límite)" : "") + "\n" +
                $"  ISR a cargo: {x.IsrACargoAcumulado.ToString("C2", MX)}  ·  IVA a cargo: {x.IvaACargoAcumulado.ToString("C2", MX)}" +
                (x.LimiteExcedido ? "\n  ⚠ LÍMITE REBASADO"
                 : x.AlertaProyeccionLimite ? "\n  ⚠ proyección rebasa el límite" : "") +
                (x.MesesConCargoVencido > 0 ? $"\n  ⚠ {x.MesesConCargoVencido} mes(es) con pago vencido" : "")));
            AvisoDialog.Mostrar(Window.GetWindow(this), $"Emisores — {anio}", string.IsNullOrWhiteSpace(texto) ? "No hay emisores registrados." : texto, false);
            MensajeText.Text = $"{lista.Count} emisor(es)";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private async void OnDiot(object sender, RoutedEventArgs e)
    {
        // The month comes from the live combo, but the RFC and year come from the last
        // calculation, so the export can pair a new month with a stored year.
        if (_rfc is null || MesDiotCombo.SelectedItem is not int mes) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"DIOT_{_rfc}_{_anio}-{mes:00}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        if (dlg.ShowDialog() != true) return;
        MensajeText.Text = "Exportando DIOT…";
        try
        {
            var bytes = await ApiClient.Instancia.FiscalDiotExcelAsync(_rfc, _anio, mes);
            await File.WriteAllBytesAsync(dlg.FileName, bytes);
            MensajeText.Text = "✔ " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }
}
