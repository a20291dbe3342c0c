/*
 * Collects a customer's RFC, name, fiscal postal code, tax regime, CFDI use and optional email,
 * and saves them through ApiClient.Instancia.GuardarClienteAsync. Once the window loads,
 * CargarAsync fills both combos from the "regimenes" and "usos" catalogs, at most 50 entries each.
 * It then either preselects defaults for a new customer or copies the ClienteResumen being edited
 * and locks its RFC. OnGuardar validates locally and closes with DialogResult true only when the
 * server returns a customer and no error; every failure is shown in ErrorText and leaves the
 * dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>Crear o editar un cliente en el catálogo.</summary>
public partial class ClienteDialog : DialogoBase
{
    private readonly ClienteResumen? _original;

    /// <summary>
    /// A null original means create mode; a non-null one makes CargarAsync fill the fields for
    /// editing.
    /// </summary>
    public ClienteDialog(ClienteResumen? original = null)
    {
        InitializeComponent();
        _original = original;

        // Until this load finishes, both combos are empty and OnGuardar refuses to save.
        Loaded += async (_, _) => await CargarAsync();
        RfcBox.Focus();
    }

    private async Task CargarAsync()
    {
        try
        {
            var api = ApiClient.Instancia;
            RegimenCombo.ItemsSource = await api.BuscarCatalogoAsync("regimenes", null, 50);
            UsoCombo.ItemsSource = await api.BuscarCatalogoAsync("usos", null, 50);

            // Selection must come after ItemsSource is set, because Selecciona scans combo.Items.
            if (_original == null)
            {
                Selecciona(RegimenCombo, "601");      // General de Ley PM — el más común
                Selecciona(UsoCombo, "G03");          // Gastos en general
            }
            else
            {
                TituloText.Text = "EDITAR CLIENTE";
                RfcBox.Text = _original.Rfc;
                RfcBox.IsEnabled = false;             // el RFC identifica al cliente: no se cambia
                NombreBox.Text = _original.Nombre;
                CpBox.Text = _original.CodigoPostal;
                EmailBox.Text = _original.Email ?? "";
                Selecciona(RegimenCombo, _original.RegimenFiscal);
                Selecciona(UsoCombo, _original.UsoCfdiDefault);
            }
        }
        catch (Exception ex)
        {
            // If either request throws, the combos may stay empty, so the combo check in OnGuardar
            // blocks saving.
            Error("No se pudieron cargar los catálogos: " + ex.Message);
        }
    }

    /// <summary>Pre-selecciona el item cuya Clave coincide (si existe en la lista cargada).</summary>
    private static void Selecciona(ComboBox combo, string clave)
    {
        // Matches on Clave only; if the key is not among the loaded items, the current selection
        // is left unchanged.
        foreach (var item in combo.Items)
        {
            if (item is CatalogoItem ci && ci.Clave == clave)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    private async void OnGuardar(object sender, RoutedEventArgs e)
    {
        // Checks stop at the first failure, so one message shows at a time; length is the only
        // test on RFC (12 or more trimmed characters) and postal code (exactly 5).
        if (RfcBox.Text.Trim().Length < 12) { Error("RFC inválido."); return; }
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { Error("Falta el nombre."); return; }
        if (CpBox.Text.Trim().Length != 5) { Error("El C.P. fiscal es de 5 dígitos."); return; }
        if (RegimenCombo.SelectedItem is not CatalogoItem regimen
            || UsoCombo.SelectedItem is not CatalogoItem uso)
        {
            Error("Elige régimen y uso de CFDI.");
            return;
        }

        // Disabled while the request runs so a second click cannot send a duplicate save; the
        // finally block re-enables it on every path.
        GuardarClienteBtn.IsEnabled = false;
        try
        {
            var (cliente, error) = await ApiClient.Instancia.GuardarClienteAsync(new GuardarClienteRequest(
                RfcBox.Text.Trim(),
                NombreBox.Text.Trim(),
                CpBox.Text.Trim(),
                regimen.Clave,
                uso.Clave,
                string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim()));

            if (error != null || cliente == null)
            {
                Error(error ?? "Error desconocido");
                return;
            }
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            GuardarClienteBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each call replaces the previous message; nothing here hides it again.
    /// </summary>
    private void Error(string mensaje) { ErrorText.Text = mensaje; ErrorText.Visibility = Visibility.Visible; }
    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
