/*
 * Lists invoices returned by ApiClient.Instancia, wraps each one in a Fila row for the grid, and
 * turns each action button on or off from the selected row's type, status, payment method and the
 * admin role. Every filter control leads to RefrescarAsync, which replaces the grid's rows with a
 * new list. Most actions follow the same order: call the API, refresh the grid, then report the
 * result in AvisoDialog or MensajeText. Replacement issues nothing here; it fetches a draft and
 * hands it out through SustituirSolicitado.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Historial de comprobantes con filtros por texto, tipo, estado y fechas.
/// Permite descargar a disco el XML timbrado y la representacion
/// impresa (PDF) de cada comprobante.
/// </summary>
public partial class HistorialView : UserControl
{
    // Datos proyectados para la grilla.
    public sealed record Fila(FacturaResumen F)
    {
        public string Tipo => F.Tipo;
        /// <summary>
        /// Joins series and folio with a dash, so series "A" and folio 15 give "A-15"; this text
        /// also serves as the default file name and the caption in dialogs.
        /// </summary>
        public string SerieFolio => $"{F.Serie}-{F.Folio}";
        public DateTime FechaEmision => F.FechaEmision;
        public string ReceptorNombre => F.ReceptorNombre;
        public string ReceptorRfc => F.ReceptorRfc;
        public string MetodoPago => F.MetodoPago;
        public string Moneda => F.Moneda;
        /// <summary>Monto de la columna: el de la factura, o el del pago para los complementos.</summary>
        public decimal TotalMostrado => F.Tipo == "P" ? (F.MontoPago ?? 0) : F.Total;
        /// <summary>
        /// Empty when no creator is recorded, and only the creator when the invoice was never
        /// cancelled or was cancelled by the same user; otherwise it reads like "u1 · canc. u2".
        /// </summary>
        public string Usuario => F.CreadaPor is null ? "" :
            F.CanceladaPor is null || F.CanceladaPor == F.CreadaPor ? F.CreadaPor : $"{F.CreadaPor} · canc. {F.CanceladaPor}";
        /// <summary>
        /// The "(SIM)" suffix is for display only; ActualizarBotones reads F.Estado, so the button
        /// rules ignore it.
        /// </summary>
        public string Estado => F.TimbradoSimulado && F.Estado == "Timbrada" ? "Timbrada (SIM)" : F.Estado;
        public string EstadoCobranza => F.EstadoCobranza;
        public bool AlertaCobranza => F.AlertaCobranza;
        /// <summary>
        /// True for any collection status that starts with "Cobrada" or is exactly "Pagada"; it
        /// turns the text green and disables CobroBtn.
        /// </summary>
        public bool CobranzaVerde => F.EstadoCobranza.StartsWith("Cobrada") || F.EstadoCobranza == "Pagada";
        public string Uuid => F.Uuid;
        public string EstadoSat => F.EstadoSat;
    }

    /// <summary>
    /// Raised with the draft request and a label "Serie-Folio · UUID"; this view never handles it,
    /// so the host must subscribe for replacement to do anything.
    /// </summary>
    public event Action<EmitirFacturaRequest, string>? SustituirSolicitado;

    public HistorialView()
    {
        InitializeComponent();
        // Nothing is selected yet, so every button that depends on a selection starts disabled.
        ActualizarBotones();
    }

    public async Task RefrescarAsync()
    {
        // Any failure from the API goes to MensajeText, and the grid keeps the rows it already
        // had.
        try
        {
            var tipo = TipoFiltro.SelectedIndex switch { 1 => "I", 2 => "E", 3 => "P", _ => null };
            var estado = EstadoFiltro.SelectedIndex > 0 ? ((ComboBoxItem)EstadoFiltro.SelectedItem).Content as string : null;
            // Blank search text is sent as null, and any other text is trimmed first; an empty
            // date picker sends null.
            var lista = await ApiClient.Instancia.ListarFacturasAsync(200,
                string.IsNullOrWhiteSpace(BuscarBox.Text) ? null : BuscarBox.Text.Trim(),
                tipo, estado, DesdeFiltro.SelectedDate, HastaFiltro.SelectedDate);
            // Replaces the whole row list instead of updating rows in place.
            FacturasGrid.ItemsSource = lista.Select(f => new Fila(f)).ToList();
            MensajeText.Text = $"{lista.Count} comprobantes";
        }
        catch (Exception ex) { MensajeText.Text = $"❌ {ex.Message}"; }
    }

    private async void OnFiltrar(object sender, RoutedEventArgs e) => await RefrescarAsync();
    /// <summary>
    /// Only the Enter key starts a search; other keys fall through.
    /// </summary>
    private async void OnBuscarKeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) await RefrescarAsync(); }
    /// <summary>
    /// Resets every filter to its empty state and then reloads, so the grid shows the unfiltered
    /// list.
    /// </summary>
    private async void OnLimpiarFiltros(object sender, RoutedEventArgs e)
    {
        BuscarBox.Text = "";
        TipoFiltro.SelectedIndex = 0; EstadoFiltro.SelectedIndex = 0;
        HastaFiltro.SelectedDate = null; DesdeFiltro.SelectedDate = null;
        await RefrescarAsync();
    }

    /// <summary>
    /// Null when nothing is selected; every handler below checks for that before acting.
    /// </summary>
    private Fila? Seleccion => FacturasGrid.SelectedItem as Fila;

    private void OnSeleccion(object sender, SelectionChangedEventArgs e) => ActualizarBotones();

    /// <summary>Habilita cada boton segun el comprobante seleccionado y, para algunas acciones, el rol.</summary>
    private void ActualizarBotones()
    {
        var f = Seleccion;
        var esAdmin = ApiClient.Instancia.EsAdmin;
        XmlBtn.IsEnabled = PdfBtn.IsEnabled = f is not null;
        // Only admins can cancel, and only a stamped invoice or one whose earlier cancellation was
        // rejected.
        CancelarBtn.IsEnabled = esAdmin && f?.F.Estado is "Timbrada" or "CancelacionRechazada";
        // Replacement has no admin check, unlike cancel, credit note and payment.
        SustituirBtn.IsEnabled = f?.F is { Tipo: "I", Estado: "Timbrada" or "CancelacionRechazada" };
        NcBtn.IsEnabled = esAdmin && f?.F is { Tipo: "I", Estado: "Timbrada" };
        // Payments here go only to stamped income invoices with method "PPD"; other methods use
        // CobroBtn instead.
        PagoBtn.IsEnabled = esAdmin && f?.F is { Tipo: "I", Estado: "Timbrada", MetodoPago: "PPD" };
        // Registrar cobro: cualquier factura ingreso timbrada que no sea PPD (esas tienen su
        // propio cobro con el complemento de pago) y que aun no este cobrada.
        CobroBtn.IsEnabled = f?.F is { Tipo: "I", Estado: "Timbrada", MetodoPago: not "PPD" } && !f.CobranzaVerde;
        // Enviar: cualquier comprobante que no este solo sellado se puede reenviar por correo.
        EnviarBtn.IsEnabled = f is not null && f.F.Estado != "Sellada";
    }

    /// <summary>
    /// Retimbrar is never changed in ActualizarBotones, so it stays enabled; its handler only
    /// guards against no selection.
    /// </summary>
    private async void OnEnviar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        var dlg = new EnviarDialog(f.SerieFolio, f.ReceptorRfc) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        MensajeText.Text = "Enviando…";
        // A non-null error means failure; otherwise r is taken to be non-null.
        var (r, error) = await ApiClient.Instancia.EnviarFacturaAsync(f.F.Id, dlg.Email);
        MensajeText.Text = error is not null ? $"❌ {error}"
            : $"✔ {f.SerieFolio} enviada a {r!.EmailDestino}";
    }

    /// <summary>Registra la fecha en que el dinero de la factura llego a la cuenta.</summary>
    private async void OnMarcarCobro(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        // The caption shows F.Total rather than TotalMostrado.
        var dlg = new CobroDialog($"{f.SerieFolio} — {f.ReceptorNombre} — {f.F.Total:C2}")
            { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        var (ok, error) = await ApiClient.Instancia.MarcarCobroAsync(f.F.Id,
            new MarcarCobroRequest(dlg.Fecha, dlg.FormaPago, dlg.Referencia));
        // Refreshes before the dialog on both success and failure, so the grid already shows the
        // new collection status.
        await RefrescarAsync();
        if (error is not null)
            AvisoDialog.Mostrar(Window.GetWindow(this), $"No se pudo marcar cobrada {f.SerieFolio}", error, true);
        else
            AvisoDialog.Mostrar(Window.GetWindow(this), $"{f.SerieFolio} cobrada", ok!.EstadoCobranza, false);
    }

    /// <summary>Retimbra una factura que se quedo sin timbre.</summary>
    private async void OnRetimbrar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        MensajeText.Text = "Retimbrando…";
        // Stamping counts as done only when the returned invoice carries a UUID; otherwise the
        // PAC's warnings are shown, or a default message when there are none.
        var (ok, error) = await ApiClient.Instancia.ReintentarTimbradoAsync(f.F.Id);
        await RefrescarAsync();
        MensajeText.Text = "";
        var ventana = Window.GetWindow(this);
        if (error is not null)
            AvisoDialog.Mostrar(ventana, $"No se pudo timbrar {f.SerieFolio}", error, true);
        else if (ok?.Factura?.Uuid is { } uuid)
            AvisoDialog.Mostrar(ventana, $"Factura {f.SerieFolio} timbrada", $"UUID: {uuid}", false);
        else
            AvisoDialog.Mostrar(ventana, $"{f.SerieFolio} no quedó timbrada",
                string.Join("\n", ok?.Advertencias ?? ["El PAC no devolvió el timbre."]), true);
    }

    /// <summary>Consulta en vivo el estatus del CFDI en el SAT: vigente / cancelado + si admite cancelacion.</summary>
    private async void OnVerificarSat(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        MensajeText.Text = "Consultando al SAT…";
        var (r, error) = await ApiClient.Instancia.VerificarSatAsync(f.F.Id);
        await RefrescarAsync();                      // el estatus SAT queda guardado en la grilla
        MensajeText.Text = "";
        if (error is not null)
            AvisoDialog.Mostrar(Window.GetWindow(this), $"Estatus SAT de {f.SerieFolio}", error, true);
        else
            AvisoDialog.Mostrar(Window.GetWindow(this), $"Estatus SAT de {f.SerieFolio}",
                $"Estado: {r!.Estado}" +
                (r.EstatusCancelacion is { Length: > 0 } c ? $"\nCancelación: {c}" : "") +
                (r.EsCancelable is { Length: > 0 } ec ? $"\n{ec}" : ""), false);
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private async void OnGuardarXml(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        // The save dialog comes first, so cancelling it makes no download request.
        var dialogo = new SaveFileDialog { FileName = $"{f.SerieFolio}.xml", Filter = "CFDI (*.xml)|*.xml" };
        if (dialogo.ShowDialog() != true) return;
        try
        {
            var bytes = await ApiClient.Instancia.DescargarXmlAsync(f.F.Id);
            // Overwrites any existing file at the chosen path.
            await File.WriteAllBytesAsync(dialogo.FileName, bytes);
            MensajeText.Text = $"XML guardado: {Path.GetFileName(dialogo.FileName)}";
        }
        catch (Exception ex) { MensajeText.Text = $"❌ {ex.Message}"; }
    }

    private async void OnGuardarPdf(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        var dialogo = new SaveFileDialog { FileName = $"{f.SerieFolio}.pdf", Filter = "PDF (*.pdf)|*.pdf" };
        if (dialogo.ShowDialog() != true) return;
        try
        {
            var bytes = await ApiClient.Instancia.DescargarPdfAsync(f.F.Id);
            await File.WriteAllBytesAsync(dialogo.FileName, bytes);
            MensajeText.Text = $"PDF guardado: {Path.GetFileName(dialogo.FileName)}";
        }
        catch (Exception ex) { MensajeText.Text = $"❌ {ex.Message}"; }
    }

    private async void OnCancelar(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        // The dialog is prefilled with the replacement folio recorded on the row.
        var dlg = new CancelarDialog(f.F.FolioSustitucion) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        // The request carries the reason and replacement folio chosen in the dialog.
        var (r, error) = await ApiClient.Instancia.CancelarAsync(f.F.Id, new CancelarFacturaRequest(dlg.Motivo, dlg.FolioSustitucion));
        await RefrescarAsync();
        if (error is not null)
            AvisoDialog.Mostrar(Window.GetWindow(this), $"No se pudo cancelar {f.SerieFolio}", error, true);
        else
            AvisoDialog.Mostrar(Window.GetWindow(this), $"Cancelación de {f.SerieFolio}",
                $"Estado: {r!.Estado}" + (r.Aviso is { Length: > 0 } av ? $"\n\n{av}" : "")
                + (r.Error is { Length: > 0 } er ? $"\n{er}" : ""), false);
    }

    /// <summary>En vez de pedir otro monto, toma los datos del XML y los deja en el
    /// formulario de Emitir para corregir y mandar.</summary>
    private async void OnSustituir(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        MensajeText.Text = "Preparando el borrador…";
        try
        {
            // A null draft is reported as unreadable, and exceptions are caught below, so the
            // event fires only with a real draft.
            var borrador = await ApiClient.Instancia.BorradorSustitucionAsync(f.F.Id);
            if (borrador is null)
            {
                MensajeText.Text = "❌ No se pudo leer la factura.";
                return;
            }
            MensajeText.Text = "";
            SustituirSolicitado?.Invoke(borrador, $"{f.SerieFolio} · {f.Uuid}");
        }
        catch (Exception ex) { MensajeText.Text = $"❌ {ex.Message}"; }
    }

    /// <summary>Tipo de cambio en moneda extranjera (pide el dialogo). Devuelve null si se cancelo;
    /// en MXN no pide nada y manda null.</summary>
    private decimal? PedirTipoCambio(Fila f)
    {
        // MXN returns null at once, and a cancelled dialog also returns null, so callers check
        // Moneda again to tell the two apart.
        if (f.Moneda == "MXN") return null;
        var dlg = new MontoDialog("TIPO DE CAMBIO", $"La factura {f.SerieFolio} es en {f.Moneda}: captura el tipo de cambio a pesos.")
            { Owner = Window.GetWindow(this) };
        return dlg.ShowDialog() == true ? dlg.Monto : null;
    }

    /// <summary>Descuento, devolucion o bonificacion: genera un CFDI de egreso (NC) por el monto capturado,
    /// relacionado a la original.</summary>
    private async void OnNotaCredito(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        var dlg = new MontoDialog("NOTA DE CRÉDITO", $"Monto (con IVA) a acreditar de {f.SerieFolio} — total {f.F.Total:C2} {f.Moneda}") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var tipoCambio = PedirTipoCambio(f);
        // For a foreign currency, a cancelled exchange-rate dialog drops the whole credit note
        // before any request is made.
        if (tipoCambio is null && f.Moneda != "MXN") return;

        var (r, error) = await ApiClient.Instancia.NotaCreditoAsync(f.F.Id,
            new NotaCreditoRequest(null, dlg.Monto, null, FormaPago: "03", TipoCambio: tipoCambio));
        await RefrescarAsync();
        // Treats a missing Factura as failure even without an error, and then shows the server's
        // Errores list, which may be empty.
        if (error is not null || r?.Factura is null)
            AvisoDialog.Mostrar(Window.GetWindow(this), $"No se pudo emitir la nota de crédito de {f.SerieFolio}",
                error ?? string.Join("\n", r?.Errores ?? []), true);
        else
            AvisoDialog.Mostrar(Window.GetWindow(this), "Nota de crédito emitida",
                $"{r.Factura.Serie}-{r.Factura.Folio} por {r.Factura.Total:C2}\nUUID: {r.Factura.Uuid}", false);
    }

    /// <summary>Registra un pago: emite el complemento de pago (CFDI tipo P) contra esta factura.</summary>
    private async void OnRegistrarPago(object sender, RoutedEventArgs e)
    {
        var f = Seleccion;
        if (f is null) return;
        var dlg = new MontoDialog("REGISTRAR PAGO", $"Monto del pago recibido de {f.SerieFolio} — total {f.F.Total:C2} {f.Moneda}") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var tipoCambio = PedirTipoCambio(f);
        // Same rule as for credit notes: no rate for a foreign currency means no request.
        if (tipoCambio is null && f.Moneda != "MXN") return;

        var (r, error) = await ApiClient.Instancia.RegistrarPagoAsync(f.F.Id, new RegistrarPagoRequest(dlg.Monto, TipoCambio: tipoCambio));
        await RefrescarAsync();
        // Success needs the returned Pago; the dialog then shows the complement's number, its
        // installment number and the remaining balance.
        if (error is not null || r?.Pago is null)
            AvisoDialog.Mostrar(Window.GetWindow(this), $"No se pudo registrar el pago de {f.SerieFolio}",
                error ?? string.Join("\n", r?.Errores ?? []), true);
        else
            AvisoDialog.Mostrar(Window.GetWindow(this), "Pago registrado",
                $"Complemento {r.Pago.Serie}-{r.Pago.Folio} (parcialidad {r.NumParcialidad})\n" +
                $"Saldo insoluto: {r.SaldoInsoluto:C2}\nUUID: {r.Pago.Uuid}", false);
    }
}
