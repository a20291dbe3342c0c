/*
 * Shows customers or frequent line items in one of two grids, and _enClientes decides which grid,
 * list and server call every method uses. RefrescarAsync reloads only the visible tab into its
 * cached list. AplicarFiltro then rebuilds the grid from that cache on each keystroke without
 * calling the server. Selection drives the enabled state and label of the edit and toggle buttons.
 * Create, edit and activate/deactivate go through dialogs or ApiClient calls, and each success
 * ends in a fresh reload.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Catálogo de clientes y de conceptos frecuentes.
/// </summary>
public partial class CatalogosView : UserControl
{
    /// <summary>
    /// Read by every handler to pick the grid and list, so it must change before the panels swap
    /// and the reload runs.
    /// </summary>
    private bool _enClientes = true;
    /// <summary>
    /// Full, unfiltered results of the last successful load; the filter always starts from these,
    /// and the hidden tab's list keeps whatever it last loaded.
    /// </summary>
    private List<ClienteFila> _clientes = [];
    private List<ConceptoFila> _conceptos = [];

    public CatalogosView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Recarga del servidor la pestaña visible.
    /// </summary>
    public async Task RefrescarAsync()
    {
        MensajeText.Text = "Cargando…";
        // On failure the previous list stays in place, and the filter and buttons below still run
        // against it.
        try
        {
            if (_enClientes)
            {
                var datos = await ApiClient.Instancia.ListarClientesAsync();
                _clientes = datos.Select(c => new ClienteFila(c)).ToList();
            }
            else
            {
                var datos = await ApiClient.Instancia.ListarConceptosAsync();
                _conceptos = datos.Select(c => new ConceptoFila(c)).ToList();
            }
            MensajeText.Text = "";
        }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }

        // Reapplied after every load so the text already in the search box keeps narrowing the new
        // data.
        AplicarFiltro();
        ActualizarBotones();
    }

    private void OnFiltroCambia(object sender, TextChangedEventArgs e) => AplicarFiltro();

    private void AplicarFiltro()
    {
        // An empty filter binds the cached list itself; otherwise a new filtered list is bound,
        // matching RFC, name or email as substrings in any case.
        var filtro = FiltroBox.Text.Trim();
        if (_enClientes)
        {
            ClientesGrid.ItemsSource = filtro.Length == 0
                ? _clientes
                : _clientes.Where(c => c.Rfc.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || c.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || (c.Email ?? "").Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else
        {
            // El código SAT se busca por prefijo.
            ConceptosGrid.ItemsSource = filtro.Length == 0
                ? _conceptos
                : _conceptos.Where(c => c.Descripcion.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                     || c.ClaveProdServ.StartsWith(filtro)
                                     || (c.NoIdentificacion ?? "")
                                            .Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    private async void OnTabClientes(object sender, RoutedEventArgs e) => await CambiarTab(true);
    private async void OnTabConceptos(object sender, RoutedEventArgs e) => await CambiarTab(false);

    private async Task CambiarTab(bool clientes)
    {
        // The filter text is not cleared, so switching tabs applies the same search to the other
        // catalogue.
        _enClientes = clientes;
        ClientesPanel.Visibility = clientes ? Visibility.Visible : Visibility.Collapsed;
        ConceptosPanel.Visibility = clientes ? Visibility.Collapsed : Visibility.Visible;
        await RefrescarAsync();
    }

    private async void OnRefrescar(object sender, RoutedEventArgs e) => await RefrescarAsync();

    private void OnSeleccion(object sender, SelectionChangedEventArgs e) => ActualizarBotones();

    private (bool activo, bool hay) SeleccionActiva()
    {
        if (_enClientes)
        {
            var fila = ClientesGrid.SelectedItem as ClienteFila;
            // With nothing selected, hay is false and activo is false, so the toggle button reads
            // REACTIVAR but stays disabled.
            return (fila?.Datos.Activo == true, ClientesGrid.SelectedItem is not null);
        }
        var concepto = ConceptosGrid.SelectedItem as ConceptoFila;
        return (concepto?.Datos.Activo == true, ConceptosGrid.SelectedItem is not null);
    }

    private void ActualizarBotones()
    {
        var (activo, hay) = SeleccionActiva();
        EditarBtn.IsEnabled = hay;
        ActivoBtn.IsEnabled = hay;
        // The label follows the selected row's current state; the click handler sends its
        // opposite.
        ActivoBtn.Content = activo ? "DESACTIVAR" : "REACTIVAR";
    }

    private async void OnNuevo(object sender, RoutedEventArgs e)
    {
        if (_enClientes)
        {
            var dlg = new ClienteDialog { Owner = Window.GetWindow(this) };
            // Reloads only when the dialog closes with a true result, so closing or cancelling
            // does not refetch.
            if (dlg.ShowDialog() == true) await RefrescarAsync();
        }
        else
        {
            var dlg = new ConceptoDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) await RefrescarAsync();
        }
    }

    private async void OnEditar(object sender, RoutedEventArgs e)
    {
        if (_enClientes && ClientesGrid.SelectedItem is ClienteFila cliente)
        {
            var dlg = new ClienteDialog(cliente.Datos) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) await RefrescarAsync();
        }
        else if (!_enClientes && ConceptosGrid.SelectedItem is ConceptoFila concepto)
        {
            var dlg = new ConceptoDialog(concepto.Datos) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) await RefrescarAsync();
        }
    }

    private async void OnCambiarActivo(object sender, RoutedEventArgs e)
    {
        string? error = null;
        if (_enClientes && ClientesGrid.SelectedItem is ClienteFila cliente)
            (_, error) = await ApiClient.Instancia.CambiarActivoClienteAsync(cliente.Datos.Id, !cliente.Datos.Activo);
        else if (!_enClientes && ConceptosGrid.SelectedItem is ConceptoFila concepto)
            (_, error) = await ApiClient.Instancia.CambiarActivoConceptoAsync(concepto.Datos.Id, !concepto.Datos.Activo);
        else
            return;

        // On error the grid is not reloaded, so the row and button label still show the old state.
        if (error is not null) { MensajeText.Text = "❌ " + error; return; }
        // Reloading refreshes both the Estado column and, through ActualizarBotones, the button
        // label.
        await RefrescarAsync();
    }

    /// <summary>Fila de la rejilla de clientes; los enlaces del XAML son simples propiedades.</summary>
    private sealed record ClienteFila(ClienteResumen Datos)
    {
        public string Rfc => Datos.Rfc;
        public string Nombre => Datos.Nombre;
        public string CodigoPostal => Datos.CodigoPostal;
        public string RegimenFiscal => Datos.RegimenFiscal;
        public string UsoCfdiDefault => Datos.UsoCfdiDefault;
        public string? Email => Datos.Email;
        public string EstadoTexto => Datos.Activo ? "Activo" : "INACTIVO";
    }

    /// <summary>
    /// Fila de la rejilla de conceptos. Aquí entran las retenciones y el IEPS para ver de un
    /// vistazo qué impuestos carga cada concepto.
    /// </summary>
    private sealed record ConceptoFila(ConceptoFrecuenteResumen Datos)
    {
        public string Descripcion => Datos.Descripcion;
        public string ClaveProdServ => Datos.ClaveProdServ;
        public string ClaveUnidad => Datos.ClaveUnidad;
        public decimal ValorUnitario => Datos.ValorUnitario;
        public string Iva => Datos.Iva;
        public string? NoIdentificacion => Datos.NoIdentificacion;
        public int VecesUsado => Datos.VecesUsado;
        public string EstadoTexto => Datos.Activo ? "Activo" : "INACTIVO";

        /// <summary>"ISR 10,00%  rIVA 6,67%  IEPS 30,00%" — vacío si el concepto no retiene ni lleva IEPS.</summary>
        public string ImpuestosTexto
        {
            // Only positive rates and amounts are listed, joined by two spaces, so a line item
            // with none of them shows an empty cell.
            get
            {
                var partes = new List<string>();
                // P2 scales a fraction to a percent with two decimals: 0.10 shows as 10.00%, with
                // separators from the current culture.
                if (Datos.RetIsrTasa is > 0) partes.Add($"ISR {Datos.RetIsrTasa:P2}");
                if (Datos.RetIvaTasa is > 0) partes.Add($"rIVA {Datos.RetIvaTasa:P2}");
                if (Datos.IepsTasa is > 0) partes.Add($"IEPS {Datos.IepsTasa:P2}");
                // The dollar sign is literal text. "0.####" drops trailing zeros and keeps up to
                // four decimals, so 1.5 shows as $1.5/u.
                if (Datos.IepsCuota is > 0) partes.Add($"IEPS ${Datos.IepsCuota:0.####}/u");
                return string.Join("  ", partes);
            }
        }
    }
}
