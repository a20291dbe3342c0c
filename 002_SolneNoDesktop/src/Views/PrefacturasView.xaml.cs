/*
 * Loads pro-forma invoice summaries from the shared ApiClient into a grid and runs per-row
 * actions: save the PDF, send it for review, issue the real invoice, or discard it. Each selection
 * change re-runs ActualizarBotones, which enables actions from the row's Estado. Every action that
 * changes server state calls RefrescarAsync, so the grid shows the server's new state, and then
 * writes its outcome to MensajeText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;
using Microsoft.Win32;

namespace SolneNo.Desktop.Views;

public partial class PrefacturasView : UserControl
{
    public PrefacturasView()
    {
        InitializeComponent();
        // With no selection yet, this leaves all four action buttons disabled until a row is
        // chosen.
        ActualizarBotones();
    }

    public async Task RefrescarAsync()
    {
        try
        {
            var items = await ApiClient.Instancia.ListarPrefacturasAsync();
            PrefacturasGrid.ItemsSource = items.Select(p => new Fila(p)).ToList();
            // The count of rows with Estado "Pendiente" is shown alongside the total; for example,
            // three rows with one pending show "3 prefacturas (1 pendientes)".
            MensajeText.Text = $"{items.Count} prefacturas ({items.Count(p => p.Estado == "Pendiente")} pendientes)";
        }
        catch (Exception ex)
        {
            // On failure ItemsSource is not reassigned, so the grid keeps whatever rows it showed
            // before.
            MensajeText.Text = $"❌ {ex.Message}";
        }
    }

    /// <summary>
    /// This is null when no row is selected, and every handler checks that first.
    /// </summary>
    private Fila? Seleccion => PrefacturasGrid.SelectedItem as Fila;

    private void OnSeleccion(object sender, SelectionChangedEventArgs e) => ActualizarBotones();

    private void ActualizarBotones()
    {
        var f = Seleccion;
        PdfBtn.IsEnabled = f != null;
        // Sending, invoicing and discarding require Estado "Pendiente", while the PDF can be saved
        // for a row in any state.
        EnviarBtn.IsEnabled = f != null && f.Estado == "Pendiente";
        FacturarBtn.IsEnabled = f != null && f.Estado == "Pendiente";
        DescartarBtn.IsEnabled = f != null && f.Estado == "Pendiente";
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnGuardarPdf(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f == null) return;
        var dialogo = new SaveFileDialog
        {
            FileName = $"Prefactura_{f.Folio}.pdf",
            Filter = "PDF (*.pdf)|*.pdf",
        };
        // ShowDialog returns a nullable bool, and both false and null (cancelled or closed) stop
        // here before any download.
        if (dialogo.ShowDialog() != true) return;
        try
        {
            var pdf = await ApiClient.Instancia.DescargarPdfPrefacturaAsync(f.P.Id);
            await System.IO.File.WriteAllBytesAsync(dialogo.FileName, pdf);
            MensajeText.Text = $"PDF guardado: {System.IO.Path.GetFileName(dialogo.FileName)}";
        }
        catch (Exception ex) { MensajeText.Text = $"❌ {ex.Message}"; }
    }

    private async void OnEnviar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion; if (f == null) return;
        var dlg = new EnviarDialog(f.Folio, f.ReceptorRfc) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        MensajeText.Text = "Enviando…";
        // A non-null error means failure; otherwise resp is taken to be present.
        var (resp, error) = await ApiClient.Instancia.EnviarPrefacturaAsync(f.P.Id, dlg.Email);
        // The list reloads after both success and failure so the Estado and Enviada columns match
        // the server.
        await RefrescarAsync();
        MensajeText.Text = error != null ? $"❌ {error}"
            : $"✔ {f.Folio} enviada a {resp!.EmailDestino} para revisión";
    }

    private async void OnFacturar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion; if (f == null) return;
        if (MessageBox.Show(
                $"¿El cliente aprobó la {f.Folio}?\n\nSe emitirá y timbrará la factura real por {f.Total:C2} {f.Moneda} y se enviará al correo del cliente si está en la agenda.",
                "Facturar prefactura", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        MensajeText.Text = "Facturando…";
        var (resp, error) = await ApiClient.Instancia.FacturarPrefacturaAsync(f.P.Id, true);
        await RefrescarAsync();
        // Failure is either a call error or a response without Factura, in which case the server's
        // Errores list is joined with "; ".
        if (error != null || resp?.Factura == null)
        {
            MensajeText.Text = "❌ " + (error ?? string.Join("; ", resp?.Errores ?? new List<string>()));
        }
        else
        {
            // Warnings are appended after a dash, separated by spaces; for example, two warnings
            // "A" and "B" give " — A B".
            var aviso = resp.Advertencias.Count > 0 ? " — " + string.Join(" ", resp.Advertencias) : "";
            MensajeText.Text = $"✔ {f.Folio} → factura {resp.Factura.Serie}-{resp.Factura.Folio} {resp.Factura.Estado}{aviso}";
        }
    }

    private async void OnDescartar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion; if (f == null) return;
        var (resp, error) = await ApiClient.Instancia.DescartarPrefacturaAsync(f.P.Id);
        await RefrescarAsync();
        MensajeText.Text = error != null ? $"❌ {error}" : $"✔ {resp!.Folio} descartada";
    }

    /// <summary>
    /// Wraps a summary so the grid binds to flat properties, while handlers use P.Id for API calls.
    /// </summary>
    public sealed record Fila(PrefacturaResumen P)
    {
        public string Folio => P.Folio;
        public DateTime CreadaUtc => P.CreadaUtc;
        public string ReceptorNombre => P.ReceptorNombre;
        public string ReceptorRfc => P.ReceptorRfc;
        public decimal Total => P.Total;
        public string Moneda => P.Moneda;
        public string Estado => P.Estado;
        /// <summary>
        /// A sent timestamp is shown to the minute after an envelope mark, and an unsent row shows
        /// "—".
        /// </summary>
        public string EnviadaTexto => P.EmailEnviadoUtc is { } t ? $"✉ {t:yyyy-MM-dd HH:mm}" : "—";
    }
}
