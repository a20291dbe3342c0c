/*
 * Drives the invoice-entry tab. Each load fetches the issuing companies; the first also the SAT
 * catalogues. The user then fills the receptor and a list of concept lines, held in an observable
 * collection bound to the grid. Four text boxes feed debounced server searches whose results open
 * in popups, and picking a result fills the related fields with their TextChanged handlers
 * detached so no new search starts. ConstruirRequest validates the form and turns it into a
 * request, which OnPrefactura sends as a quote and OnEmitir sends for stamping together with any
 * substitution set by CargarBorrador.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Pestaña EMITIR: timbrado rápido — receptor + conceptos con catálogos SAT
/// autocompletados (sin tener que saberse las claves de memoria).
/// </summary>
public partial class EmitirView : UserControl
{
    /// <summary>
    /// Spanish-Mexico culture used to parse every numeric box and to format currency here, so
    /// "1,234.50" parses and totals show as "$1,234.50".
    /// </summary>
    private static readonly CultureInfo MX = new("es-MX");

    /// <summary>Línea de un concepto ya capturado (en pesos, precisión de 2 dec).</summary>
    public sealed class ConceptoLinea
    {
        /// <summary>
        /// Immutable once built: every derived amount below is recomputed from these inputs on each
        /// read, so the grid and ActualizarTotales always agree with the stored fields.
        /// </summary>
        public string ClaveProdServ { get; init; } = "";
        public decimal Cantidad { get; init; }
        public string ClaveUnidad { get; init; } = "";
        public string Descripcion { get; init; } = "";
        public decimal ValorUnitario { get; init; }
        /// <summary>
        /// Holds a key, not a rate: "16", "8", "0", "EX" or "NO" as mapped from IvaCombo; only "16"
        /// and "8" produce any tax below.
        /// </summary>
        public string Iva { get; init; } = "16";
        /// <summary>
        /// Retention and IEPS rates are fractions (0.10 for 10%) as produced by Porcentaje;
        /// IepsCuota and Descuento are peso amounts from Monto. Null means none, since both helpers
        /// turn zero into null.
        /// </summary>
        public decimal? RetIsr { get; init; }
        public decimal? RetIva { get; init; }
        public decimal? IepsTasa { get; init; }
        public decimal? IepsCuota { get; init; }
        public decimal? Descuento { get; init; }
        public string? CuentaPredial { get; init; }
        /// <summary>
        /// Null when the third-party RFC box was blank at the time the line was added.
        /// </summary>
        public TerceroRequest? Tercero { get; init; }

        /// <summary>
        /// Each amount is rounded to cents on its own before anything is summed, e.g. 3 × 10.005 =
        /// 30.015 gives an Importe of 30.02.
        /// </summary>
        public decimal Importe => R(Cantidad * ValorUnitario);
        /// <summary>Base del concepto: importe menos descuento.</summary>
        public decimal BaseConcepto => Importe - Descuento.GetValueOrDefault();
        /// <summary>Importe del IEPS del concepto (cuota por unidad + tasa), para sumar también la base del IVA.</summary>
        public decimal IepsImporte =>
            (IepsCuota > 0 ? R(Cantidad * IepsCuota!.Value) : 0m)
            + (IepsTasa > 0 ? R(BaseConcepto * IepsTasa!.Value) : 0m);
        /// <summary>
        /// IVA is charged on the discounted base plus the IEPS amount. Worked: Importe 30.02,
        /// Descuento 2 → base 28.02; IEPS rate 0.08 → R(2.2416) = 2.24; key "16" → R(30.26 × 0.16)
        /// = R(4.8416) = 4.84. Keys "0", "EX" and "NO" all yield zero.
        /// </summary>
        public decimal IvaImporte => Iva switch
        {
            "16" => R((BaseConcepto + IepsImporte) * 0.16m),
            "8"  => R((BaseConcepto + IepsImporte) * 0.08m),
            _ => 0m,
        };
        /// <summary>
        /// ISR retention uses the plain base, while IVA retention uses the same base-plus-IEPS as
        /// IVA. Continuing the example: ISR 0.10 → R(2.802) = 2.80, IVA retention 0.04 → R(1.2104)
        /// = 1.21, total 4.01.
        /// </summary>
        public decimal Retenciones =>
            (RetIsr > 0 ? R(BaseConcepto * RetIsr!.Value) : 0m)
            + (RetIva > 0 ? R((BaseConcepto + IepsImporte) * RetIva!.Value) : 0m);
        /// <summary>
        /// Display-only label for the grid; any other key, including "NO", shows a dash.
        /// </summary>
        public string IvaTexto => Iva switch { "16" => "16%", "8" => "8%", "0" => "0%", "EX" => "Exento", _ => "—" };
        /// <summary>
        /// Compact summary for the grid's Extras column, in the order ISR, IVA retention, IEPS
        /// rate, IEPS quota, discount, or a dash when none apply. Rates are stored as fractions, so
        /// they are shown ×100 (0.106667 → "rIVA 10.6667%").
        /// </summary>
        public string ExtrasTexto
        {
            get
            {
                var p = new List<string>();
                // The P format already multiplies by 100 and, depending on the current culture,
                // may put a space before the percent sign; the Replace drops that space so the
                // entry reads like the others.
                if (RetIsr > 0) p.Add($"ISR {RetIsr:P2}".Replace(" %", "%"));
                if (RetIva > 0) p.Add($"rIVA {RetIva * 100m:0.####}%");
                if (IepsTasa > 0) p.Add($"IEPS {IepsTasa * 100m:0.##}%");
                if (IepsCuota > 0) p.Add($"IEPS ${IepsCuota:0.##}/u");
                if (Descuento > 0) p.Add($"−${Descuento:0.##}");
                return p.Count > 0 ? string.Join(" ", p) : "—";
            }
        }

        /// <summary>
        /// Midpoint values round away from zero, so 2.345 becomes 2.35 rather than the 2.34 that
        /// Math.Round gives by default.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Bound as the grid's ItemsSource, so adding or removing lines updates the grid directly; the
    /// totals change only when ActualizarTotales is called.
    /// </summary>
    private readonly ObservableCollection<ConceptoLinea> _conceptos = [];
    /// <summary>
    /// One debounce timer per search box: each keystroke restarts it, so a search runs only after
    /// 320 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _debounceProdServ = new() { Interval = TimeSpan.FromMilliseconds(320) };
    private readonly DispatcherTimer _debounceUnidad = new() { Interval = TimeSpan.FromMilliseconds(320) };
    private readonly DispatcherTimer _debounceCliente = new() { Interval = TimeSpan.FromMilliseconds(320) };
    private readonly DispatcherTimer _debounceFrecuente = new() { Interval = TimeSpan.FromMilliseconds(320) };
    /// <summary>
    /// Set only after every catalogue has loaded, so a failed load is tried again on the next
    /// Loaded event.
    /// </summary>
    private bool _catalogosListos;
    /// <summary>
    /// Kept as lists so receptor keys coming from a client or a draft can be matched back to combo
    /// items by Clave.
    /// </summary>
    private List<CatalogoItem> _regimenes = [];
    private List<CatalogoItem> _usos = [];
    private List<CatalogoItem> _formasPago = [];
    private List<CatalogoItem> _monedas = [];
    /// <summary>
    /// Si no es null, el siguiente timbrado ES la sustitución (01) de esa factura.
    /// Lo fija "SUSTITUIR" en HISTORIAL tras cargar el borrador; se consume en el
    /// próximo EMITIR Y TIMBRAR y se limpia.
    /// </summary>
    private Guid? _sustituyeA;

    public EmitirView()
    {
        InitializeComponent();
        ConceptosGrid.ItemsSource = _conceptos;

        // Fires for every currency change, including those made in code; a null selection counts
        // as MXN.
        MonedaCombo.SelectionChanged += (_, _) =>
        {
            // TC solo se captura con moneda extranjera.
            var mxn = (MonedaCombo.SelectedItem as CatalogoItem)?.Clave is null or "MXN";
            TipoCambioBox.IsEnabled = !mxn;
            if (mxn) TipoCambioBox.Text = "";
        };

        _debounceProdServ.Tick += async (_, _) =>
        {
            // Stopping first makes the timer one-shot; without it the search would repeat every
            // 320 ms.
            _debounceProdServ.Stop();
            await BuscarProdServ();
        };
        _debounceUnidad.Tick += async (_, _) =>
        {
            _debounceUnidad.Stop();
            await BuscarUnidad();
        };
        _debounceCliente.Tick += async (_, _) =>
        {
            _debounceCliente.Stop();
            await BuscarCliente();
        };
        _debounceFrecuente.Tick += async (_, _) =>
        {
            _debounceFrecuente.Stop();
            await BuscarFrecuente();
        };

        // Loaded fires again each time the tab is shown: companies are read again, while the flag
        // checked inside the method keeps the catalogues from being fetched twice.
        Loaded += async (_, _) => await CargarCatalogosChicos();
    }

    private async Task CargarCatalogosChicos()
    {
        try
        {
            var api = ApiClient.Instancia;
            // Only active companies with a CSD are offered; if none qualify, nothing is selected
            // and ConstruirRequest blocks emission with a message.
            var empresas = (await api.ListarEmisoresAsync()).Where(x => x.Activa && x.TieneCsd).ToList();
            // The chosen company stays while it is still offered, otherwise the first one.
            var seleccionada = (EmpresaCombo.SelectedItem as EmisorResumen)?.Id;
            EmpresaCombo.ItemsSource = empresas;
            EmpresaCombo.SelectedItem = empresas.FirstOrDefault(x => x.Id == seleccionada) ?? empresas.FirstOrDefault();
            if (_catalogosListos) return;

            // Each small catalogue is requested with up to 300 entries in a single call.
            _regimenes = await api.BuscarCatalogoAsync("regimenes", top: 300);
            _usos = await api.BuscarCatalogoAsync("usos", top: 300);
            _formasPago = await api.BuscarCatalogoAsync("formaspago", top: 300);

            RegimenCombo.ItemsSource = _regimenes;
            // Defaults for a new invoice are régimen 601, uso G03 and forma de pago 03; if a key
            // is missing from its catalogue, that combo stays empty.
            RegimenCombo.SelectedItem = _regimenes.FirstOrDefault(x => x.Clave == "601");
            UsoCombo.ItemsSource = _usos;
            UsoCombo.SelectedItem = _usos.FirstOrDefault(x => x.Clave == "G03");
            FormaPagoCombo.ItemsSource = _formasPago;
            FormaPagoCombo.SelectedItem = _formasPago.FirstOrDefault(x => x.Clave == "03");

            var monedas = await api.BuscarCatalogoAsync("monedas", top: 300);
            // XXX is removed, and the rest are ordered MXN, USD, EUR first, then by key: CAD, EUR,
            // MXN, USD becomes MXN, USD, EUR, CAD.
            _monedas = monedas.Where(x => x.Clave != "XXX")
                .OrderBy(x => x.Clave switch { "MXN" => 0, "USD" => 1, "EUR" => 2, _ => 3 })
                .ThenBy(x => x.Clave).ToList();
            MonedaCombo.ItemsSource = _monedas;
            MonedaCombo.SelectedItem = _monedas.FirstOrDefault(x => x.Clave == "MXN");

            _catalogosListos = true;
        }
        catch (Exception ex)
        {
            // Any failure leaves the flag false; combos filled before the failing call keep their
            // items.
            ResultadoText.Text = "No se pudieron cargar los catálogos: " + ex.Message;
        }
    }

    private void OnClienteTextChanged(object sender, TextChangedEventArgs e)
    {
        // Under 2 characters no search is scheduled and the popup closes; otherwise the debounce
        // timer is restarted.
        if (ClienteBox.Text.Trim().Length < 2) { ClientePopup.IsOpen = false; return; }
        _debounceCliente.Stop();
        _debounceCliente.Start();
    }

    private async Task BuscarCliente()
    {
        try
        {
            // The box is read again at tick time, so the query is whatever has been typed by then,
            // capped at 15 results.
            var res = await ApiClient.Instancia.BuscarClientesAsync(ClienteBox.Text.Trim(), 15);
            ClienteLista.ItemsSource = res;
            // The popup opens only while the box still has focus, so results that arrive after the
            // user has moved on stay hidden.
            ClientePopup.IsOpen = res.Count > 0 && ClienteBox.IsKeyboardFocusWithin;
        }
        catch { ClientePopup.IsOpen = false; }
    }

    /// <summary>
    /// Al elegir un cliente: datos fiscales completos del receptor.
    /// </summary>
    private void OnClienteSeleccion(object sender, MouseButtonEventArgs e)
    {
        // Clicks that leave no client selected are ignored.
        if (ClienteLista.SelectedItem is not ClienteResumen c) return;
        RfcBox.Text = c.Rfc;
        NombreBox.Text = c.Nombre;
        CpBox.Text = c.CodigoPostal;
        // Client keys are matched against the loaded catalogues; a key that is not found clears
        // the combo, which ConstruirRequest then reports as incomplete.
        RegimenCombo.SelectedItem = _regimenes.FirstOrDefault(x => x.Clave == c.RegimenFiscal);
        UsoCombo.SelectedItem = _usos.FirstOrDefault(x => x.Clave == c.UsoCfdiDefault);
        // The handler is detached while the chosen client is shown, so this text change starts no
        // new search and does not reopen the popup.
        ClienteBox.TextChanged -= OnClienteTextChanged;
        ClienteBox.Text = c.ToString();
        ClienteBox.TextChanged += OnClienteTextChanged;
        ClientePopup.IsOpen = false;
    }

    private void OnFrecuenteTextChanged(object sender, TextChangedEventArgs e)
    {
        if (FrecuenteBox.Text.Trim().Length < 2) { FrecuentePopup.IsOpen = false; return; }
        _debounceFrecuente.Stop();
        _debounceFrecuente.Start();
    }

    private async Task BuscarFrecuente()
    {
        try
        {
            var res = await ApiClient.Instancia.BuscarConceptosAsync(FrecuenteBox.Text.Trim(), 15);
            FrecuenteLista.ItemsSource = res;
            FrecuentePopup.IsOpen = res.Count > 0 && FrecuenteBox.IsKeyboardFocusWithin;
        }
        catch { FrecuentePopup.IsOpen = false; }
    }

    /// <summary>
    /// Al elegir un concepto frecuente: PRECARGA clave SAT + unidad + descripción
    /// + IVA + retenciones + IEPS. El usuario solo pone la cantidad y AGREGAR.
    /// </summary>
    private void OnFrecuenteSeleccion(object sender, MouseButtonEventArgs e)
    {
        if (FrecuenteLista.SelectedItem is not ConceptoFrecuenteResumen c) return;
        // Both keys are written with their handlers detached, so the preset does not open the
        // product or unit search popups.
        ProdServBox.TextChanged -= OnProdServTextChanged;
        ProdServBox.Text = c.ClaveProdServ;
        ProdServBox.TextChanged += OnProdServTextChanged;
        UnidadBox.TextChanged -= OnUnidadTextChanged;
        UnidadBox.Text = c.ClaveUnidad;
        UnidadBox.TextChanged += OnUnidadTextChanged;
        DescripcionBox.Text = c.Descripcion;
        // Values are written back in es-MX form so OnAgregarConcepto can parse them again; up to
        // six decimals keep the unit price exact.
        ValorBox.Text = c.ValorUnitario.ToString("0.######", MX);
        // The index order must match the IvaCombo items (16%, 8%, 0%, Exento, No objeto) and the
        // reverse mapping in OnAgregarConcepto; any other key selects No objeto.
        IvaCombo.SelectedIndex = c.Iva switch
        {
            "16" => 0,
            "8" => 1,
            "0" => 2,
            "EX" => 3,
            _ => 4
        };
        // Stored fractions are shown as the percentages these boxes expect, e.g. 0.106667 →
        // "10.6667"; zero or missing leaves the box blank.
        RetIsrBox.Text = c.RetIsrTasa is > 0 ? (c.RetIsrTasa.Value * 100m).ToString("0.####", MX) : "";
        RetIvaBox.Text = c.RetIvaTasa is > 0 ? (c.RetIvaTasa.Value * 100m).ToString("0.####", MX) : "";
        IepsTasaBox.Text = c.IepsTasa is > 0 ? (c.IepsTasa.Value * 100m).ToString("0.####", MX) : "";
        IepsCuotaBox.Text = c.IepsCuota is > 0 ? c.IepsCuota.Value.ToString("0.######", MX) : "";

        FrecuenteBox.TextChanged -= OnFrecuenteTextChanged;
        FrecuenteBox.Text = "";
        FrecuenteBox.TextChanged += OnFrecuenteTextChanged;
        FrecuentePopup.IsOpen = false;
        // Focus moves to quantity, the one field the preset does not fill.
        CantidadBox.Focus();
    }

    private void OnProdServTextChanged(object sender, TextChangedEventArgs e)
    {
        // Product keys need 3 characters before a search runs, compared with 2 for clients, units
        // and frequent concepts.
        if (ProdServBox.Text.Trim().Length < 3) { ProdServPopup.IsOpen = false; return; }
        _debounceProdServ.Stop();
        _debounceProdServ.Start();
    }

    private async Task BuscarProdServ()
    {
        try
        {
            var res = await ApiClient.Instancia.BuscarCatalogoAsync("prodserv", ProdServBox.Text.Trim(), 20);
            ProdServLista.ItemsSource = res;
            ProdServPopup.IsOpen = res.Count > 0 && ProdServBox.IsKeyboardFocusWithin;
        }
        catch { ProdServPopup.IsOpen = false; }
    }

    private void OnProdServSeleccion(object sender, MouseButtonEventArgs e)
    {
        if (ProdServLista.SelectedItem is not CatalogoItem item) return;
        ProdServBox.TextChanged -= OnProdServTextChanged;
        ProdServBox.Text = item.Clave;
        ProdServBox.TextChanged += OnProdServTextChanged;
        // The catalogue description is only a default: text the user has already typed is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(DescripcionBox.Text))
            DescripcionBox.Text = item.Descripcion;
        ProdServPopup.IsOpen = false;
    }

    private void OnUnidadTextChanged(object sender, TextChangedEventArgs e)
    {
        if (UnidadBox.Text.Trim().Length < 2) { UnidadPopup.IsOpen = false; return; }
        _debounceUnidad.Stop();
        _debounceUnidad.Start();
    }

    private async Task BuscarUnidad()
    {
        try
        {
            var res = await ApiClient.Instancia.BuscarCatalogoAsync("unidades", UnidadBox.Text.Trim(), 20);
            UnidadLista.ItemsSource = res;
            UnidadPopup.IsOpen = res.Count > 0 && UnidadBox.IsKeyboardFocusWithin;
        }
        catch { UnidadPopup.IsOpen = false; }
    }

    private void OnUnidadSeleccion(object sender, MouseButtonEventArgs e)
    {
        if (UnidadLista.SelectedItem is not CatalogoItem item) return;
        UnidadBox.TextChanged -= OnUnidadTextChanged;
        UnidadBox.Text = item.Clave;
        UnidadBox.TextChanged += OnUnidadTextChanged;
        UnidadPopup.IsOpen = false;
    }

    private void OnAgregarConcepto(object sender, RoutedEventArgs e)
    {
        // The checks run in this order, and the first failure shows its message and adds nothing.
        // Quantity must be positive; the unit value may be zero but not negative, and it accepts
        // currency text such as "$1,200.50".
        if (!decimal.TryParse(CantidadBox.Text, NumberStyles.Number, MX, out var cantidad) || cantidad <= 0)
        {
            ResultadoText.Text = "Cantidad inválida."; return;
        }
        if (!decimal.TryParse(ValorBox.Text, NumberStyles.Currency, MX, out var valor) || valor < 0)
        {
            ResultadoText.Text = "Valor unitario inválido."; return;
        }
        // Only the length is checked here, so any 8-character text passes.
        if (ProdServBox.Text.Trim().Length != 8)
        {
            ResultadoText.Text = "La clave de producto/servicio del SAT es de 8 dígitos (usa el buscador)."; return;
        }
        if (string.IsNullOrWhiteSpace(DescripcionBox.Text))
        {
            ResultadoText.Text = "Falta la descripción del concepto."; return;
        }
        // Blank optional fields are valid and become null.
        if (!Porcentaje(RetIsrBox.Text, out var retIsr))
        { ResultadoText.Text = "Ret. ISR % inválido."; return; }
        if (!Porcentaje(RetIvaBox.Text, out var retIva))
        { ResultadoText.Text = "Ret. IVA % inválido."; return; }
        if (!Porcentaje(IepsTasaBox.Text, out var iepsTasa))
        { ResultadoText.Text = "IEPS % inválido."; return; }
        if (!Monto(IepsCuotaBox.Text, out var iepsCuota))
        { ResultadoText.Text = "IEPS cuota inválida."; return; }
        if (!Monto(DescuentoBox.Text, out var descuento))
        { ResultadoText.Text = "Descuento inválido."; return; }

        // Reverse of the mapping in OnFrecuenteSeleccion; index 4, or no selection, gives "NO".
        var iva = IvaCombo.SelectedIndex switch { 0 => "16", 1 => "8", 2 => "0", 3 => "EX", _ => "NO" };

        TerceroRequest? tercero = null;
        // The third-party block is read whenever its RFC box has text, whether or not TerceroCheck
        // is checked.
        if (!string.IsNullOrWhiteSpace(TerceroRfcBox.Text))
        {
            // Tercero completo o nada: RFC + nombre + régimen + C.P.
            if (TerceroRfcBox.Text.Trim().Length < 12 || string.IsNullOrWhiteSpace(TerceroNombreBox.Text)
                || TerceroRegimenBox.Text.Trim().Length != 3 || TerceroCpBox.Text.Trim().Length != 5)
            {
                ResultadoText.Text = "Para facturar por cuenta de tercero completa RFC, nombre, régimen (3) y C.P. (5)."; return;
            }
            tercero = new TerceroRequest(TerceroRfcBox.Text.Trim(), TerceroNombreBox.Text.Trim(),
                TerceroRegimenBox.Text.Trim(), TerceroCpBox.Text.Trim());
        }

        // The unit key is upper-cased. The product key and unit stay in their boxes afterwards, so
        // consecutive lines can reuse them.
        _conceptos.Add(new ConceptoLinea
        {
            ClaveProdServ = ProdServBox.Text.Trim(),
            Cantidad = cantidad,
            ClaveUnidad = UnidadBox.Text.Trim().ToUpperInvariant(),
            Descripcion = DescripcionBox.Text.Trim(),
            ValorUnitario = valor,
            Iva = iva,
            RetIsr = retIsr,
            RetIva = retIva,
            IepsTasa = iepsTasa,
            IepsCuota = iepsCuota,
            Descuento = descuento,
            CuentaPredial = string.IsNullOrWhiteSpace(PredialBox.Text) ? null : PredialBox.Text.Trim(),
            Tercero = tercero,
        });
        // Clears the per-line fields and resets quantity to 1, leaving the product key, unit and
        // IVA choice as they were.
        DescripcionBox.Text = ValorBox.Text = "";
        RetIsrBox.Text = RetIvaBox.Text = IepsTasaBox.Text = IepsCuotaBox.Text = PredialBox.Text = "";
        DescuentoBox.Text = "";
        TerceroRfcBox.Text = TerceroNombreBox.Text = TerceroRegimenBox.Text = TerceroCpBox.Text = "";
        CantidadBox.Text = "1";
        ResultadoText.Text = "";
        ActualizarTotales();
    }

    /// <summary>
    /// Converts a typed percentage into a fraction. Blank → true with null; "16" → 0.16; "10.6667"
    /// → 0.106667 (rounded to 6 decimals); "0" → null; negative, above 200 or unparsable → false.
    /// </summary>
    private static bool Porcentaje(string texto, out decimal? valor)
    {
        valor = null;
        if (string.IsNullOrWhiteSpace(texto)) return true;
        if (!decimal.TryParse(texto, NumberStyles.Number, MX, out var p) || p < 0 || p > 200) return false;
        valor = p == 0 ? null : Math.Round(p / 100m, 6); // el usuario captura 16 → 0.16
        return true;
    }

    /// <summary>
    /// Same contract for peso amounts, with no upper limit and no rounding: blank or "0" → null,
    /// "$12.50" → 12.50, negative → false.
    /// </summary>
    private static bool Monto(string texto, out decimal? valor)
    {
        valor = null;
        if (string.IsNullOrWhiteSpace(texto)) return true;
        if (!decimal.TryParse(texto, NumberStyles.Currency, MX, out var m) || m < 0) return false;
        valor = m == 0 ? null : m;
        return true;
    }

    private void OnQuitarConcepto(object sender, RoutedEventArgs e)
    {
        // Each row's ✕ button has that row's ConceptoLinea as its DataContext, which identifies
        // the line to remove.
        if ((sender as FrameworkElement)?.DataContext is ConceptoLinea c) _conceptos.Remove(c);
        ActualizarTotales();
    }

    private void ActualizarTotales()
    {
        // Worked with the line from ConceptoLinea's example: subtotal 30.02, discount 2, traslados
        // 4.84 IVA + 2.24 IEPS = 7.08, retentions 4.01, so TOTAL = 30.02 − 2 + 7.08 − 4.01 =
        // 31.09.
        var subtotal = _conceptos.Sum(c => c.Importe);
        var descuento = _conceptos.Sum(c => c.Descuento ?? 0);
        var traslados = _conceptos.Sum(c => c.IvaImporte + c.IepsImporte);
        var ret = _conceptos.Sum(c => c.Retenciones);
        SubtotalText.Text = "Subtotal: " + subtotal.ToString("C2", MX)
            + (descuento > 0 ? "  −Desc: " + descuento.ToString("C2", MX) : "");
        TrasladosText.Text = "Traslados: " + traslados.ToString("C2", MX)
            + (ret > 0 ? "  −Ret: " + ret.ToString("C2", MX) : "");
        TotalText.Text = "TOTAL: " + (subtotal - descuento + traslados - ret).ToString("C2", MX);
    }

    private void OnTerceroCambia(object sender, RoutedEventArgs e)
    {
        var on = TerceroCheck.IsChecked == true;
        TerceroPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Unchecking wipes the third-party boxes, because OnAgregarConcepto uses them whenever the
        // RFC box is not blank.
        if (on) TerceroRfcBox.Focus();
        else TerceroRfcBox.Text = TerceroNombreBox.Text = TerceroRegimenBox.Text = TerceroCpBox.Text = "";
    }

    private void OnExtranjeroCambia(object sender, RoutedEventArgs e)
    {
        var on = ExtranjeroCheck.IsChecked == true;
        ExtranjeroPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        NacionalPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        UsoPanel.Visibility = NacionalPanel.Visibility;
        // A foreign receptor gets the fixed generic RFC in a locked box and loses the C.P.,
        // régimen and uso panels; switching back to national clears the RFC instead of leaving the
        // generic one.
        RfcBox.IsEnabled = !on;
        RfcBox.Text = on ? "XEXX010101000" : "";
        if (on) PaisBox.Focus();
    }

    private void OnQuitarSustitucion(object sender, RoutedEventArgs e)
    {
        QuitarSustitucion();
    }

    /// <summary>Deshace lo que CargarBorrador fija para sustituir: el próximo timbrado es normal.</summary>
    private void QuitarSustitucion()
    {
        _sustituyeA = null;
        SustitucionText.Text = "";
        SustitucionBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>Datos comunes del CFDI con receptor extranjero. Devuelve null si falta algo.</summary>
    private EmitirFacturaRequest? ConstruirRequestExtranjero()
    {
        // On the foreign path the régimen and uso combos are ignored because fixed values go into
        // the receptor, so only forma de pago, name, a 3-letter country and the company are
        // required.
        if (FormaPagoCombo.SelectedItem is not CatalogoItem formaPago)
        { ResultadoText.Text = "Completa la forma de pago."; return null; }
        if (string.IsNullOrWhiteSpace(NombreBox.Text))
        { ResultadoText.Text = "Falta el nombre del receptor extranjero."; return null; }
        if (PaisBox.Text.Trim().Length != 3)
        { ResultadoText.Text = "Captura el país de residencia (clave de 3 letras: USA, CAN, ESP…)."; return null; }
        if (EmpresaCombo.SelectedItem is not EmisorResumen emisor)
        { ResultadoText.Text = "No hay empresa emisora con CSD; regístrala en EMPRESAS."; return null; }
        var moneda = (MonedaCombo.SelectedItem as CatalogoItem)?.Clave ?? "MXN";
        decimal? tipoCambio = null;
        // The exchange rate must be positive when the currency is not MXN; with MXN it is sent as
        // null.
        if (moneda != "MXN")
        {
            if (!decimal.TryParse(TipoCambioBox.Text, NumberStyles.Number, MX, out var tc) || tc <= 0)
            { ResultadoText.Text = "Captura el tipo de cambio de " + moneda + " a pesos."; return null; }
            tipoCambio = tc;
        }
        return new EmitirFacturaRequest(
            SerieBox.Text.Trim(),
            formaPago.Clave,
            MetodoCombo.SelectedIndex == 1 ? "PPD" : "PUE",
            // Extranjero: RFC genérico XEXX010101000, régimen 616, uso S01 y sin C.P. del receptor.
            new ReceptorRequest("XEXX010101000", NombreBox.Text.Trim(), "", "616", "S01",
                PaisBox.Text.Trim(), string.IsNullOrWhiteSpace(TaxIdBox.Text) ? null : TaxIdBox.Text.Trim()),
            _conceptos.Select(c => new ConceptoRequest(c.ClaveProdServ, c.Cantidad, c.ClaveUnidad, c.Descripcion,
                c.ValorUnitario, true, c.Iva, c.RetIsr, c.RetIva, c.IepsTasa, c.IepsCuota, null, c.Descuento,
                c.CuentaPredial, null, null, c.Tercero)).ToList(),
            emisor.Id, moneda, tipoCambio,
            string.IsNullOrWhiteSpace(CondicionesBox.Text) ? null : CondicionesBox.Text.Trim());
    }

    /// <summary>
    /// Returns null after writing the reason to ResultadoText, and callers simply stop. The
    /// empty-concepts check comes first, so it covers the foreign path too.
    /// </summary>
    private EmitirFacturaRequest? ConstruirRequest()
    {
        if (_conceptos.Count == 0)
        {
            ResultadoText.Text = "Agrega al menos un concepto."; return null;
        }
        if (ExtranjeroCheck.IsChecked == true) return ConstruirRequestExtranjero();
        if (RegimenCombo.SelectedItem is not CatalogoItem regimen
            || UsoCombo.SelectedItem is not CatalogoItem uso
            || FormaPagoCombo.SelectedItem is not CatalogoItem formaPago)
        {
            ResultadoText.Text = "Completa régimen, uso del CFDI y forma de pago."; return null;
        }
        if (EmpresaCombo.SelectedItem is not EmisorResumen emisor)
        {
            ResultadoText.Text = "No hay empresa emisora con CSD; regístrala en EMPRESAS."; return null;
        }
        var moneda = (MonedaCombo.SelectedItem as CatalogoItem)?.Clave ?? "MXN";
        decimal? tipoCambio = null;
        if (moneda != "MXN")
        {
            if (!decimal.TryParse(TipoCambioBox.Text, NumberStyles.Number, MX, out var tc) || tc <= 0)
            { ResultadoText.Text = "Captura el tipo de cambio de " + moneda + " a pesos."; return null; }
            tipoCambio = tc;
        }
        // The national receptor is sent with whatever RFC, name and C.P. are typed; only the
        // combos are checked here.
        return new EmitirFacturaRequest(
            SerieBox.Text.Trim(),
            formaPago.Clave,
            MetodoCombo.SelectedIndex == 1 ? "PPD" : "PUE",
            new ReceptorRequest(RfcBox.Text.Trim(), NombreBox.Text.Trim(), CpBox.Text.Trim(), regimen.Clave, uso.Clave),
            _conceptos.Select(c => new ConceptoRequest(
                c.ClaveProdServ, c.Cantidad, c.ClaveUnidad, c.Descripcion, c.ValorUnitario,
                true, c.Iva, c.RetIsr, c.RetIva, c.IepsTasa, c.IepsCuota, null, c.Descuento,
                c.CuentaPredial, null, null, c.Tercero)).ToList(),
            // La emisora ES el emisor elegido en el combo.
            emisor.Id,
            moneda, tipoCambio,
            string.IsNullOrWhiteSpace(CondicionesBox.Text) ? null : CondicionesBox.Text.Trim());
    }

    /// <summary>
    /// Sends the same request as emission but without EnviarCorreo or SustituyeA, so a quote never
    /// carries a pending substitution.
    /// </summary>
    private async void OnPrefactura(object sender, RoutedEventArgs e)
    {
        var req = ConstruirRequest();
        if (req is null) return;
        // The button stays disabled during the call and is re-enabled in finally, even after an
        // error or an early return.
        PrefacturaBtn.IsEnabled = false;
        ResultadoText.Text = "Creando prefactura…";
        try
        {
            var (prefactura, error) = await ApiClient.Instancia.CrearPrefacturaAsync(req);
            if (error is not null || prefactura is null)
            {
                ResultadoText.Text = "❌ " + error;
                return;
            }
            ResultadoText.Text = $"✔ Prefactura {prefactura.Folio} por {prefactura.Total.ToString("C2", MX)} creada. " +
                                 "Envíala al cliente desde la pestaña PREFACTURAS.";
            // On success only the concept lines are cleared; the receptor and header fields stay
            // for the next document.
            _conceptos.Clear();
            ActualizarTotales();
        }
        catch (Exception ex)
        {
            ResultadoText.Text = "❌ " + ex.Message;
        }
        finally
        {
            PrefacturaBtn.IsEnabled = true;
        }
    }

    private async void OnEmitir(object sender, RoutedEventArgs e)
    {
        var req = ConstruirRequest();
        if (req is null) return;
        // Email and substitution are added through a record copy; _sustituyeA is null for an
        // ordinary invoice.
        req = req with { EnviarCorreo = EnviarCheck.IsChecked == true, SustituyeA = _sustituyeA };
        EmitirBtn.IsEnabled = false;
        ResultadoText.Text = "Emitiendo…";
        try
        {
            var (resp, error) = await ApiClient.Instancia.EmitirAsync(req);
            // A response without a Factura counts as a failure even when no error text came back.
            if (error is not null || resp?.Factura is null)
            {
                ResultadoText.Text = "❌ " + (error ?? "Error desconocido");
                return;
            }
            var f = resp.Factura;
            // Server warnings are appended under the success message, one per line.
            var adv = resp.Advertencias.Count > 0 ? "\n" + string.Join("\n", resp.Advertencias.Select(a => "⚠ " + a)) : "";
            ResultadoText.Text = $"✔ Factura {f.Serie}-{f.Folio} {f.Estado} — Total {f.Total.ToString("C2", MX)}\n" +
                                 $"UUID {f.Uuid}{adv}";
            _conceptos.Clear();
            ActualizarTotales();
            // After a substitution the result is also shown in a dialog with the new folio, its
            // UUID and the warnings.
            if (_sustituyeA.HasValue)
            {
                QuitarSustitucion();
                AvisoDialog.Mostrar(Window.GetWindow(this), $"Sustitución — {f.Serie}-{f.Folio}",
                    $"Nueva factura {f.Serie}-{f.Folio} timbrada\nUUID {f.Uuid}\n\n" +
                    string.Join("\n", resp.Advertencias), false);
            }
        }
        catch (Exception ex)
        {
            ResultadoText.Text = "❌ " + ex.Message;
        }
        finally
        {
            EmitirBtn.IsEnabled = true;
        }
    }

    private void OnLimpiar(object sender, RoutedEventArgs e)
    {
        // Restores the XAML defaults: quantity 1, unit E48, serie A, IVA 16% and MXN.
        RfcBox.Text = NombreBox.Text = CpBox.Text = "";
        ProdServBox.Text = DescripcionBox.Text = ValorBox.Text = "";
        DescuentoBox.Text = RetIsrBox.Text = RetIvaBox.Text = IepsTasaBox.Text = IepsCuotaBox.Text = PredialBox.Text = "";
        CantidadBox.Text = "1";
        // Writing E48 runs OnUnidadTextChanged and schedules a unit search; its popup stays closed
        // unless the unit box has focus.
        UnidadBox.Text = "E48";
        SerieBox.Text = "A";
        IvaCombo.SelectedIndex = 0;
        TipoCambioBox.Text = CondicionesBox.Text = "";
        MonedaCombo.SelectedItem = _monedas.FirstOrDefault(x => x.Clave == "MXN");
        // If either box was checked, unchecking it runs its handler, which hides the panel and
        // clears the third-party or RFC fields.
        TerceroCheck.IsChecked = false;
        ExtranjeroCheck.IsChecked = false;
        _conceptos.Clear();
        ResultadoText.Text = "";
        QuitarSustitucion();   // "Limpiar y empezar de cero" también deja de sustituir
        ActualizarTotales();
    }

    /// <summary>
    /// Rellena la pestaña con una factura guardada. Sirve para REPETIR y para
    /// SUSTITUIR: con <paramref name="etiquetaSustituida"/> armamos el banner y el
    /// próximo timbrado sale como sustitución (01) de esa factura.
    /// </summary>
    public void CargarBorrador(EmitirFacturaRequest borrador, string? etiquetaSustituida = null)
    {
        // The company changes only when the companies are loaded and the draft names one that is
        // still listed; otherwise the current selection stays.
        if (EmpresaCombo.ItemsSource is IEnumerable<EmisorResumen> emisores
            && borrador.EmpresaId is int empresaId)
        {
            EmpresaCombo.SelectedItem = emisores.FirstOrDefault(x => x.Id == empresaId)
                ?? EmpresaCombo.SelectedItem;
        }

        // A foreign receptor is recognised only by the generic RFC.
        var extranjero = borrador.Receptor.Rfc == "XEXX010101000";
        // Setting the check runs OnExtranjeroCambia, which overwrites RfcBox, so the draft's RFC
        // is written right after and wins.
        ExtranjeroCheck.IsChecked = extranjero;
        RfcBox.Text = borrador.Receptor.Rfc;
        NombreBox.Text = borrador.Receptor.Nombre;
        if (extranjero)
        {
            PaisBox.Text = borrador.Receptor.ResidenciaFiscal ?? "";
            TaxIdBox.Text = borrador.Receptor.NumRegIdTrib ?? "";
        }
        CpBox.Text = borrador.Receptor.CodigoPostal;
        // These lookups need the catalogues already loaded; a key that is not found leaves the
        // combo empty.
        RegimenCombo.SelectedItem = _regimenes.FirstOrDefault(x => x.Clave == borrador.Receptor.RegimenFiscal);
        UsoCombo.SelectedItem = _usos.FirstOrDefault(x => x.Clave == borrador.Receptor.UsoCfdi);
        FormaPagoCombo.SelectedItem = _formasPago.FirstOrDefault(x => x.Clave == borrador.FormaPago);
        MetodoCombo.SelectedIndex = borrador.MetodoPago == "PPD" ? 1 : 0;
        SerieBox.Text = borrador.Serie ?? "A";
        // An unknown currency falls back to MXN. The rate is written after the currency because
        // the currency handler clears the rate box when MXN is chosen.
        MonedaCombo.SelectedItem = _monedas.FirstOrDefault(x => x.Clave == borrador.Moneda)
            ?? _monedas.FirstOrDefault(x => x.Clave == "MXN");
        TipoCambioBox.Text = borrador.TipoCambio?.ToString("0.####", MX) ?? "";
        CondicionesBox.Text = borrador.CondicionesDePago ?? "";

        // A draft without SustituyeA also replaces any pending substitution, so a repeated invoice
        // never inherits one.
        _sustituyeA = borrador.SustituyeA;
        SustitucionText.Text = etiquetaSustituida ?? "";
        SustitucionBanner.Visibility = _sustituyeA.HasValue ? Visibility.Visible : Visibility.Collapsed;
        ResultadoText.Text = _sustituyeA.HasValue
            ? "Corrige lo que estaba mal y pulsa EMITIR Y TIMBRAR: la factura anterior se cancela sola con motivo 01."
            : "";
        // Existing lines are replaced, not merged.
        _conceptos.Clear();
        foreach (var c in borrador.Conceptos)
        {
            // A concept without an Iva key falls back to "16" when AplicaIva is set and to "NO"
            // otherwise.
            _conceptos.Add(new ConceptoLinea
            {
                ClaveProdServ = c.ClaveProdServ,
                Cantidad = c.Cantidad,
                ClaveUnidad = c.ClaveUnidad,
                Descripcion = c.Descripcion,
                ValorUnitario = c.ValorUnitario,
                Iva = c.Iva ?? (c.AplicaIva ? "16" : "NO"),
                RetIsr = c.RetIsrTasa,
                RetIva = c.RetIvaTasa,
                IepsTasa = c.IepsTasa,
                IepsCuota = c.IepsCuota,
                Descuento = c.Descuento,
                CuentaPredial = c.CuentaPredial,
                Tercero = c.Tercero,
            });
        }
        // Totals are recomputed once, after the whole list has been rebuilt.
        ActualizarTotales();
    }
}
