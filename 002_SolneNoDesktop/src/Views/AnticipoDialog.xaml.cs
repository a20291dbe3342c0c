/*
 * Collects the customer, amount, payment form and issuing company for an advance payment. It
 * validates these fields in order and, when the user confirms, exposes a CrearAnticipoRequest
 * through Resultado. The issuer list loads asynchronously after the window appears, offers only
 * active issuers that have a CSD, and preselects the first one. The caller should read Resultado
 * only after ShowDialog returns true.
 */
using System.Globalization;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Registro del anticipo: un ingreso timbrado por el monto recibido. Ese anticipo
/// se aplica después a una venta con AplicarAnticipoDialog.
/// </summary>
public partial class AnticipoDialog : DialogoBase
{
    /// <summary>
    /// A fixed es-MX culture makes amount parsing independent of the machine's culture, so
    /// "$1,500.50" parses to 1500.50.
    /// </summary>
    private static readonly CultureInfo MX = new("es-MX");

    public CrearAnticipoRequest? Resultado { get; private set; }

    public AnticipoDialog()
    {
        InitializeComponent();

        // This runs on Loaded, so the window is already visible while issuers load. If no issuer
        // qualifies, SelectedIndex is -1 and OnConfirmar then refuses to confirm.
        Loaded += async (_, _) =>
        {
            try
            {
                var emisores = (await ApiClient.Instancia.ListarEmisoresAsync()).Where(x => x.Activa && x.TieneCsd).ToList();
                EmpresaCombo.ItemsSource = emisores;
                EmpresaCombo.SelectedIndex = emisores.Count > 0 ? 0 : -1;
            }
            catch (Exception ex) { Error("❌ " + ex.Message); }
        };
        RfcBox.Focus();
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // Checks stop at the first failure, so only one message shows at a time, and Resultado
        // stays null until every check passes.
        if (!decimal.TryParse(MontoBox.Text, NumberStyles.Currency, MX, out var monto) || monto <= 0)
        { Error("Captura el monto recibido (mayor a cero)."); return; }
        if (RfcBox.Text.Trim().Length < 12) { Error("RFC inválido."); return; }
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { Error("Falta el nombre del cliente."); return; }
        if (CpBox.Text.Trim().Length != 5) { Error("El C.P. fiscal es de 5 dígitos."); return; }
        if (EmpresaCombo.SelectedItem is not EmisorResumen empresa)
        { Error("No hay empresa emisora con CSD disponible."); return; }

        // RFC, name and postal code are trimmed. The usage code "G03" and the final "16" are fixed
        // for every advance.
        Resultado = new CrearAnticipoRequest(
            new ReceptorRequest(RfcBox.Text.Trim(), NombreBox.Text.Trim(), CpBox.Text.Trim(), Clave(RegimenCombo), "G03", null, null),
            monto,
            Clave(FormaCombo),
            string.IsNullOrWhiteSpace(DescripcionBox.Text) ? null : DescripcionBox.Text.Trim(),
            empresa.Id,
            "16");
        DialogResult = true;
    }

    /// <summary>"01 - Efectivo" → "01".</summary>
    private static string Clave(System.Windows.Controls.ComboBox combo)
        => (((System.Windows.Controls.ComboBoxItem)combo.SelectedItem).Content as string)!.Split(' ')[0];

    /// <summary>
    /// Errors appear in the inline text rather than a popup, so the dialog stays open for
    /// correction.
    /// </summary>
    private void Error(string mensaje) { ErrorText.Text = mensaje; ErrorText.Visibility = Visibility.Visible; }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
