/*
 * Builds one global invoice from tickets typed by hand. Each ticket (folio, total, IVA key) goes
 * into an observable list bound to the grid, and ActualizarSuma refreshes the count and total
 * after every change. RefrescarAsync must run to fill the issuer combo. The period combos are
 * filled in the constructor and refilled when the periodicity changes. OnEmitir sends the tickets
 * with period, year, series, payment form and issuer in one request. Only success clears the list;
 * a failed request keeps it for another try.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// VISTA FACTURA GLOBAL: el despachador captura los tickets del periodo como
/// filas de una cuadrícula; al terminar, un clic timbra una sola CFDI global
/// con una línea por ticket. Cada ticket se captura con su
/// propio IVA: en gasolina hay tasas de 0/8/16% según el estado.
/// </summary>
public partial class FacturaGlobalView : UserControl
{
    /// <summary>
    /// Used both to parse typed totals and to format currency, so "$1,234.50" parses as 1234.50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo MX = new("es-MX");
    /// <summary>
    /// Every entry starts with its catalog code and a space; OnEmitir splits off that code.
    /// </summary>
    private static readonly string[] MesesCalendario =
    {
        "01 — Enero", "02 — Febrero", "03 — Marzo", "04 — Abril", "05 — Mayo", "06 — Junio",
        "07 — Julio", "08 — Agosto", "09 — Septiembre", "10 — Octubre", "11 — Noviembre", "12 — Diciembre"
    };
    /// <summary>
    /// Entry i covers months 2i+1 and 2i+2, which CargarMeses relies on when preselecting.
    /// </summary>
    private static readonly string[] Bimestres =
    {
        "13 — Ene-Feb", "14 — Mar-Abr", "15 — May-Jun", "16 — Jul-Ago", "17 — Sep-Oct", "18 — Nov-Dic"
    };
    /// <summary>
    /// Kept in insertion order; folios are unique ignoring case.
    /// </summary>
    private readonly ObservableCollection<TicketGlobalRequest> _tickets = new();

    public FacturaGlobalView()
    {
        InitializeComponent();
        TicketsGrid.ItemsSource = _tickets;

        // periodo por defecto: el mes que se está reportando (el anterior)
        var hoy = DateTime.Today;
        AnioCombo.ItemsSource = new[] { hoy.Year, hoy.Year - 1 };
        // In January the reported month belongs to last year, so the second entry is preselected.
        AnioCombo.SelectedIndex = hoy.Month == 1 ? 1 : 0;
        CargarMeses();
    }

    public async Task RefrescarAsync()
    {
        // solo empresas activas CON CSD: la factura global también se timbra
        // a nombre de una emisora
        try
        {
            var emisores = (await ApiClient.Instancia.ListarEmisoresAsync())
                .Where(x => x.Activa && x.TieneCsd).ToList();
            EmpresaCombo.ItemsSource = emisores;
            // A selection made before a refresh is kept; the first issuer is chosen only when
            // nothing is selected.
            if (EmpresaCombo.SelectedIndex < 0 && emisores.Count > 0) EmpresaCombo.SelectedIndex = 0;
        }
        catch (Exception ex) { ResultadoText.Text = $"❌ {ex.Message}"; }
        FolioTicketBox.Focus();
    }

    /// <summary>
    /// Depends on "05 — Bimestral" staying at index 4 in the XAML list.
    /// </summary>
    private bool EsBimestral => PeriodicidadCombo.SelectedIndex == 4;

    private void CargarMeses()
    {
        // PeriodicidadCombo's SelectedIndex in XAML can raise SelectionChanged while MesCombo is
        // still unassigned.
        if (MesCombo == null) return;
        MesCombo.ItemsSource = EsBimestral ? Bimestres : MesesCalendario;
        var mes = MesAnterior(); // se preselecciona el mes/bimestre que se está reportando
        // If the previous month is 7, bimonthly selects index (7-1)/2 = 3, "16 — Jul-Ago", and
        // monthly selects index 6, "07 — Julio".
        MesCombo.SelectedIndex = EsBimestral ? (mes - 1) / 2 : mes - 1;

        static int MesAnterior() => DateTime.Today.AddMonths(-1).Month;
    }

    private void OnPeriodicidadCambia(object sender, SelectionChangedEventArgs e) => CargarMeses();

    private void OnTicketKeyDown(object sender, KeyEventArgs e)
    {
        // Both the folio box and the total box use this, so Enter in either one adds the ticket.
        if (e.Key == Key.Enter) OnAgregarTicket(sender, e);
    }

    private void OnAgregarTicket(object sender, RoutedEventArgs e)
    {
        var folio = FolioTicketBox.Text.Trim();
        if (folio.Length == 0) { ResultadoText.Text = "Captura el folio del ticket."; return; }
        if (_tickets.Any(t => t.Folio.Equals(folio, StringComparison.OrdinalIgnoreCase)))
        { ResultadoText.Text = $"El ticket {folio} ya está en la lista."; return; }
        // Currency: el total puede traer $ o comas (es-MX)
        if (!decimal.TryParse(TotalTicketBox.Text, System.Globalization.NumberStyles.Currency, MX, out var total)
            || total <= 0)
        { ResultadoText.Text = "El total del ticket debe ser mayor a cero."; return; }

        // The IVA key is the text before the first space, e.g. "16".
        _tickets.Add(new TicketGlobalRequest(folio, total, Clave(IvaTicketCombo)));
        ResultadoText.Text = "";
        FolioTicketBox.Text = TotalTicketBox.Text = "";
        FolioTicketBox.Focus();
        ActualizarSuma();
    }

    private void OnQuitarTicket(object sender, RoutedEventArgs e)
    {
        // With no row selected nothing is removed, but the totals are still refreshed.
        if (TicketsGrid.SelectedItem is TicketGlobalRequest t) _tickets.Remove(t);
        ActualizarSuma();
    }

    private void ActualizarSuma()
    {
        // Contador siempre visible
        ContadorText.Text = $"{_tickets.Count} tickets";
        var suma = _tickets.Sum(t => t.Total);
        SumaText.Text = $"TOTAL: {suma.ToString("C2", MX)}";
    }

    private async void OnEmitir(object sender, RoutedEventArgs e)
    {
        if (_tickets.Count == 0) { ResultadoText.Text = "Agrega al menos un ticket."; return; }
        if (EmpresaCombo.SelectedItem is not EmisorResumen emisor)
        { ResultadoText.Text = "No hay empresa emisora con CSD disponible; regístrala en EMPRESAS."; return; }
        if (MesCombo.SelectedItem is not string mesSel || AnioCombo.SelectedItem is not int anio)
        { ResultadoText.Text = "Elige el periodo (mes y año)."; return; }
        // el código SAT (número del catálogo) va antes del en-dash en ambos modos
        var codigoPeriodo = mesSel.Split(' ')[0];

        // A blank series falls back to "G". ToList copies the tickets, so clearing _tickets after
        // success leaves req.Tickets.Count intact for the message.
        var req = new EmitirFacturaGlobalRequest(
            Clave(PeriodicidadCombo), codigoPeriodo, anio,
            _tickets.ToList(), string.IsNullOrWhiteSpace(SerieBox.Text) ? "G" : SerieBox.Text.Trim(),
            Clave(FormaCombo), emisor.Id);

        // Disabled until the finally block, so a second click cannot send the same tickets while
        // the request is pending.
        EmitirGlobalBtn.IsEnabled = false;
        ResultadoText.Text = "Emitiendo factura global…";
        try
        {
            var (reply, error) = await ApiClient.Instancia.EmitirGlobalAsync(req);
            // An error text or a reply without an invoice both count as failure, and the tickets
            // stay listed.
            if (error != null || reply?.Factura == null)
            { ResultadoText.Text = $"❌ {error ?? "Error desconocido"}"; return; }

            var f = reply.Factura;
            ResultadoText.Text = $"✔ Factura global {f.Serie}-{f.Folio} {f.Estado} — {req.Tickets.Count} tickets, " +
                                 $"Total {f.Total.ToString("C2", MX)}\nUUID {f.Uuid}";
            _tickets.Clear();
            ActualizarSuma();
        }
        catch (Exception ex) { ResultadoText.Text = $"❌ {ex.Message}"; }
        finally { EmitirGlobalBtn.IsEnabled = true; }
    }

    private void OnLimpiar(object sender, RoutedEventArgs e)
    {
        _tickets.Clear();
        FolioTicketBox.Text = TotalTicketBox.Text = "";
        ResultadoText.Text = "";
        ActualizarSuma();
    }

    /// <summary>
    /// Takes the text before the first space of the selected item, e.g. "05 — Bimestral" gives
    /// "05". It assumes an item is selected and its content is a string.
    /// </summary>
    private static string Clave(ComboBox combo) =>
        (((ComboBoxItem)combo.SelectedItem).Content as string)!.Split(' ')[0];
}
