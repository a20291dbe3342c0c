/*
 * Code-behind for a WPF screen where the user picks a company, asks the SAT for a bulk download of
 * the CFDIs it received in a date range, follows those requests, and acts on received invoices one
 * row at a time. RefrescarAsync is the central reload: it reads the automatic-check settings,
 * reloads the companies while keeping the earlier choice, repaints the e.firma status, then fills
 * the request grid and the invoice grid. Most actions call it or CargarRecibidasAsync before they
 * write their outcome. All server work goes through the shared ApiClient.Instancia, and results or
 * errors are shown in MensajeText.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolneNo.Desktop.Servicios;
using Microsoft.Win32;

namespace SolneNo.Desktop.Views;

public partial class RecibidasView : UserControl
{
    /// <summary>
    /// Companies from the last load; replaced whole on every refresh and used as the combo's
    /// source.
    /// </summary>
    private List<EmisorResumen> _empresas = [];
    /// <summary>
    /// True only while CargarConfiguracionAsync fills the controls. Setting AutoCheck.IsChecked
    /// raises Checked or Unchecked, which would otherwise call GuardarConfiguracionAsync and save
    /// back the values being loaded.
    /// </summary>
    private bool _configCargando;

    public RecibidasView()
    {
        InitializeComponent();
        var hoy = DateTime.Today;
        // The default range starts on the first day of the previous month, so on any day in March
        // it runs from the first of February to today.
        DesdePicker.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        HastaPicker.SelectedDate = hoy;
        // Row buttons follow the grid selection; the next call disables them at start, since no
        // row is selected yet.
        RecibidasGrid.SelectionChanged += (_, _) => ActualizarBotones();
        ActualizarBotones();
    }

    /// <summary>Empresa elegida: a cuál RFC pedirle los CFDI y de cuál ver.</summary>
    private EmisorResumen? EmpresaSeleccionada => EmpresaCombo.SelectedItem as EmisorResumen;

    /// <summary>Lee la configuración de la verificación automática.</summary>
    private async Task CargarConfiguracionAsync()
    {
        _configCargando = true;
        try
        {
            var config = await ApiClient.Instancia.ObtenerConfigRecibidasAsync();
            AutoCheck.IsChecked = config.VerificacionAutomatica;
            IntervaloBox.Text = config.IntervaloMinutos.ToString();
            var admin = ApiClient.Instancia.EsAdmin;
            // Only admins may change the settings; other users see them but cannot edit them.
            AutoCheck.IsEnabled = IntervaloBox.IsEnabled = admin;
        }
        catch { /* lo mostrará el listado */ }
        finally { _configCargando = false; }
    }

    /// <summary>
    /// Handles Checked, Unchecked and LostFocus, so leaving the interval box saves even when its
    /// text did not change.
    /// </summary>
    private async void OnConfigCambia(object sender, RoutedEventArgs e) => await GuardarConfiguracionAsync();

    private async void OnIntervaloKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await GuardarConfiguracionAsync();
    }

    private async Task GuardarConfiguracionAsync()
    {
        // Does nothing while the controls are being filled from the server, and nothing for
        // non-admins.
        if (_configCargando || !ApiClient.Instancia.EsAdmin) return;
        // The interval must parse and lie between 1 and 1440 (one day). Input such as "0", "abc"
        // or "2000" shows the message, saves nothing and leaves the typed text in the box.
        if (!int.TryParse(IntervaloBox.Text, out var minutos) || minutos is < 1 or > 1440)
        {
            MensajeText.Text = "El intervalo va de 1 a 1440 minutos.";
            return;
        }
        var (config, error) = await ApiClient.Instancia.GuardarConfigRecibidasAsync(
            AutoCheck.IsChecked == true, minutos);
        // The message is built from the config the server returns, not from the controls, so it
        // shows what was actually stored.
        MensajeText.Text = error != null
            ? "❌ " + error
            : config.VerificacionAutomatica
                ? $"✔ Verificación automática cada {config.IntervaloMinutos} min"
                : "✔ Verificación automática DESACTIVADA (usa VERIFICAR AHORA)";
    }

    public async Task RefrescarAsync()
    {
        // Settings load first and swallow their own errors, so a failure there does not stop the
        // lists from loading.
        await CargarConfiguracionAsync();
        try
        {
            var api = ApiClient.Instancia;
            // Keeps the Id rather than the object, because the reloaded list holds new instances.
            var seleccionada = EmpresaSeleccionada?.Id;
            _empresas = await api.ListarEmisoresAsync();
            EmpresaCombo.ItemsSource = _empresas;
            // Chooses the previous company if it is still present, otherwise the first one with an
            // e.firma, otherwise the first; the result is null when the list is empty. Changing
            // SelectedItem raises OnEmpresaCambia.
            EmpresaCombo.SelectedItem = _empresas.FirstOrDefault(e => e.Id == seleccionada)
                ?? _empresas.FirstOrDefault(e => e.TieneFiel)
                ?? _empresas.FirstOrDefault();
            PintarFiel();

            var solicitudes = await api.ListarSolicitudesDescargaAsync();
            SolicitudesGrid.ItemsSource = solicitudes.Select(s => new SolicitudFila(s)).ToList();

            await CargarRecibidasAsync();
        }
        catch (Exception ex)
        {
            MensajeText.Text = "❌ " + ex.Message;
        }
    }

    private async Task CargarRecibidasAsync()
    {
        // Blank search text is sent as null so no text filter applies; other text is trimmed. With
        // no company, the RFC filter is null as well.
        var lista = await ApiClient.Instancia.ListarRecibidasAsync(
            string.IsNullOrWhiteSpace(BuscarBox.Text) ? null : BuscarBox.Text.Trim(),
            receptorRfc: EmpresaSeleccionada?.Rfc);
        RecibidasGrid.ItemsSource = lista.Select(f => new RecibidaFila(f)).ToList();
        // For example, 12 rows with a company selected read "12 CFDIs recibidos de" followed by
        // that company's RFC.
        MensajeText.Text = $"{lista.Count} CFDIs recibidos" + (EmpresaSeleccionada != null
            ? " de " + EmpresaSeleccionada.Rfc : "");
        // The grid has new rows and the old selection is gone, so the buttons are recomputed.
        ActualizarBotones();
    }

    /// <summary>Dice si la empresa seleccionada tiene su fiel e.firma registrada.</summary>
    private void PintarFiel()
    {
        var emisor = EmpresaSeleccionada;
        var admin = ApiClient.Instancia.EsAdmin;
        // Three states: no company, a company without an e.firma, and one with an e.firma.
        // Requests are blocked in the first two.
        if (emisor == null)
        {
            FielText.Text = "Sin empresas; crea una en EMPRESAS.";
            FielBtn.Visibility = Visibility.Collapsed;
            SolicitarBtn.IsEnabled = false;
        }
        else if (!emisor.TieneFiel)
        {
            FielText.Text = $"⚠ {emisor.Rfc} sin e.firma: súbela para descargar sus CFDI del SAT.";
            // Only admins see the upload button.
            FielBtn.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            SolicitarBtn.IsEnabled = false;
        }
        else
        {
            FielText.Text = $"e.firma de {emisor.Rfc} vigente hasta {emisor.FielVigenteHasta:yyyy-MM-dd}" +
                            (emisor.FielVencida ? " ⚠ VENCIDA" : emisor.FielPorVencer ? " ⚠ por vencer" : " ✔");
            FielBtn.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            // An expired e.firma blocks new requests; one that is about to expire still allows
            // them.
            SolicitarBtn.IsEnabled = !emisor.FielVencida;
        }
    }

    private async void OnEmpresaCambia(object sender, SelectionChangedEventArgs e)
    {
        PintarFiel();
        try { await CargarRecibidasAsync(); }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private void ActualizarBotones()
    {
        var seleccionada = RecibidasGrid.SelectedItem is RecibidaFila;
        XmlBtn.IsEnabled = SatRecibidaBtn.IsEnabled = PagadaBtn.IsEnabled = DeducibleBtn.IsEnabled = seleccionada;
        // The label names the action the click will take. A non-deductible row offers "DEDUCIBLE"
        // and a deductible row offers "NO DEDUCIBLE". With no row selected it reads "NO DEDUCIBLE"
        // but is disabled.
        DeducibleBtn.Content = (RecibidasGrid.SelectedItem as RecibidaFila)?.F?.Deducible == false
            ? "DEDUCIBLE" : "NO DEDUCIBLE";
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnBuscarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await RefrescarAsync();
    }

    /// <summary>Sube la e.firma de la empresa seleccionada.</summary>
    private async void OnSubirFiel(object sender, RoutedEventArgs e)
    {
        var emisor = EmpresaSeleccionada;
        if (emisor == null) return;
        // The dialog is owned by the window that holds this view, so it stays modal to that
        // window.
        var dialogo = new FielDialog(emisor.Id, emisor.Rfc) { Owner = Window.GetWindow(this) };
        // Refreshes only when the dialog reports success, so the e.firma status is repainted.
        if (dialogo.ShowDialog() == true) await RefrescarAsync();
    }

    /// <summary>Pide al SAT los CFDI recibidos en el rango, a nombre de la empresa seleccionada.</summary>
    private async void OnSolicitar(object sender, RoutedEventArgs e)
    {
        var emisor = EmpresaSeleccionada;
        if (emisor == null)
        {
            MensajeText.Text = "Elige la empresa.";
            return;
        }
        // Both dates are required and Hasta may not be earlier than Desde; a single-day range is
        // allowed.
        if (DesdePicker.SelectedDate is not { } desde || HastaPicker.SelectedDate is not { } hasta
            || hasta < desde)
        {
            MensajeText.Text = "Revisa el rango de fechas.";
            return;
        }
        // The button stays disabled during the call so it cannot be clicked twice. The finally
        // block resets it through PintarFiel to match the e.firma.
        SolicitarBtn.IsEnabled = false;
        MensajeText.Text = "Solicitando al SAT los recibidos de " + emisor.Rfc + "…";
        try
        {
            var (solicitud, error) = await ApiClient.Instancia.CrearSolicitudDescargaAsync(desde, hasta, emisor.Id);
            // Runs even after an error, so the request grid shows the current list.
            await RefrescarAsync();
            MensajeText.Text = error != null ? "❌ " + error
                : $"✔ Solicitud aceptada por el SAT ({solicitud!.IdSolicitudSat}). " +
                  "Los paquetes tardan unos minutos; el sistema los descarga solo.";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
        finally { PintarFiel(); }
    }

    private async void OnVerificar(object sender, RoutedEventArgs e)
    {
        // Acts on the row selected in the request grid, not on the invoice grid.
        if (SolicitudesGrid.SelectedItem is not SolicitudFila fila)
        {
            MensajeText.Text = "Selecciona una solicitud.";
            return;
        }
        MensajeText.Text = "Preguntando al SAT…";
        var (solicitud, error) = await ApiClient.Instancia.VerificarSolicitudDescargaAsync(fila.S.Id);
        await RefrescarAsync();
        // The saved count is appended only when the state is "Terminada".
        MensajeText.Text = error != null ? "❌ " + error
            : $"Estado: {solicitud!.Estado}" +
              (solicitud.Estado == "Terminada" ? $" — {solicitud.FacturasGuardadas} CFDIs guardados" : "");
    }

    private async void OnGuardarXml(object sender, RoutedEventArgs e)
    {
        if (RecibidasGrid.SelectedItem is not RecibidaFila fila) return;
        // The suggested file name is the CFDI's UUID plus ".xml".
        var dialogo = new SaveFileDialog { FileName = fila.F.Uuid + ".xml", Filter = "CFDI (*.xml)|*.xml" };
        if (dialogo.ShowDialog() != true) return;
        // The download starts only after a destination has been chosen.
        try
        {
            var bytes = await ApiClient.Instancia.DescargarXmlRecibidaAsync(fila.F.Id);
            await File.WriteAllBytesAsync(dialogo.FileName, bytes);
            MensajeText.Text = "XML guardado: " + Path.GetFileName(dialogo.FileName);
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private async void OnVerificarSat(object sender, RoutedEventArgs e)
    {
        if (RecibidasGrid.SelectedItem is not RecibidaFila fila) return;
        MensajeText.Text = "Consultando al SAT…";
        var (estado, error) = await ApiClient.Instancia.VerificarSatRecibidaAsync(fila.F.Id);
        await RefrescarAsync();
        MensajeText.Text = error != null
            ? "❌ " + error
            : $"SAT sobre {fila.EmisorRfc} {fila.Total:C2}: {estado!.Estado}";
    }

    private async void OnMarcarPagada(object sender, RoutedEventArgs e)
    {
        if (RecibidasGrid.SelectedItem is not RecibidaFila fila) return;
        var dialogo = new FechaDialog("FECHA DE PAGO DEL GASTO",
            $"{fila.EmisorNombre} — {fila.Total:C2}. El IVA se acredita y el gasto se deduce en el mes del pago.",
            fila.F.FechaPagoUtc?.ToLocalTime() ?? fila.Fecha) { Owner = Window.GetWindow(this) };
        if (dialogo.ShowDialog() != true) return;
        try
        {
            var ok = await ApiClient.Instancia.MarcarPagadaRecibidaAsync(fila.F.Id, dialogo.Fecha);
            // Only the invoice list reloads; the requests and settings stay as they are.
            await CargarRecibidasAsync();
            // The dialog may return no date. That clears the payment date, and the message says the
            // expense counts in its month of issue.
            MensajeText.Text = !ok ? "❌ No se pudo guardar la fecha de pago"
                : dialogo.Fecha is { } d ? $"✔ Pagada el {d:yyyy-MM-dd}" : "✔ Sin fecha de pago: cuenta en su mes de emisión";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private async void OnCambiarDeducible(object sender, RoutedEventArgs e)
    {
        if (RecibidasGrid.SelectedItem is not RecibidaFila fila) return;
        // Sends the opposite of the row's flag. The message reads the row's old value, so a row
        // that was deductible reports "NO deducible".
        try
        {
            var ok = await ApiClient.Instancia.MarcarDeducibleRecibidaAsync(fila.F.Id, !fila.F.Deducible);
            await CargarRecibidasAsync();
            MensajeText.Text = ok ? fila.F.Deducible ? "✔ Marcada NO deducible" : "✔ Marcada deducible"
                : "❌ No se pudo cambiar";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    /// <summary>Fila de la solicitud de descarga.</summary>
    private sealed record SolicitudFila(SolicitudDescargaResumen S)
    {
        /// <summary>
        /// Stored in UTC and shown in local time.
        /// </summary>
        public DateTime CreadaUtc => S.CreadaUtc.ToLocalTime();
        public string Rfc => S.RfcSolicitante;
        public string Periodo => $"{S.Desde:yyyy-MM-dd} → {S.Hasta:yyyy-MM-dd}";
        public string Estado => S.Estado;
        public int? FacturasEncontradas => S.FacturasEncontradas;
        public int FacturasGuardadas => S.FacturasGuardadas;
        public string? MensajeError => S.MensajeError;
    }

    /// <summary>Fila de un CFDI recibido.</summary>
    private sealed record RecibidaFila(FacturaRecibidaResumen F)
    {
        public DateTime Fecha => F.Fecha;
        public string EmisorNombre => F.EmisorNombre;
        public string EmisorRfc => F.EmisorRfc;
        public string Tipo => F.Tipo;
        public string PrimerConcepto => F.PrimerConcepto;
        public decimal Total => F.Total;
        public string Moneda => F.Moneda;
        public string EstadoSat => F.EstadoSat;
        /// <summary>
        /// With no payment date the column reads "= emisión", the same rule the message in
        /// OnMarcarPagada states.
        /// </summary>
        public string PagadaTexto => F.FechaPagoUtc is { } p ? p.ToLocalTime().ToString("yyyy-MM-dd") : "= emisión";
        public string DeducibleTexto => F.Deducible ? "Sí" : "NO";
    }
}
