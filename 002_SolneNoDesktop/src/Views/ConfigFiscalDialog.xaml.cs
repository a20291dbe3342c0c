/*
 * Edits one issuing company's tax parameters and saves them through ApiClient. The constructor
 * explains the tax method for the company's regime and shows the coefficient panel only for regime
 * 601 and the rental panel only for 606. It loads the current values into the boxes using es-MX
 * formatting. OnGuardar parses the same boxes with that culture and rejects the first invalid
 * field with a message. It then sends everything in one request and closes the dialog with
 * DialogResult true only when the server returns the saved company.
 */
using System.Globalization;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>Edición de los parámetros fiscales de una empresa emisora. Alimentan el
/// cálculo del resumen fiscal: el coeficiente de utilidad (régimen 601), pérdidas,
/// PTU y los datos de arrendamiento (régimen 606).</summary>
public partial class ConfigFiscalDialog : DialogoBase
{
    /// <summary>
    /// Both display and parsing use this culture, so a value written into a box parses back to the
    /// same number.
    /// </summary>
    private static readonly CultureInfo MX = new("es-MX");
    private readonly EmisorResumen _empresa;

    public ConfigFiscalDialog(EmisorResumen empresa)
    {
        InitializeComponent();
        _empresa = empresa;
        Title = "Datos fiscales de " + empresa.Rfc;

        TituloText.Text = "DATOS FISCALES DE " + empresa.Rfc + " — RÉGIMEN " + empresa.RegimenFiscal;
        // A 13-character RFC gets the natural-person (persona física) text; any other length gets
        // the legal-entity text.
        var personaFisica = empresa.Rfc.Length == 13;
        MetodoText.Text = empresa.RegimenFiscal switch
        {
            "626" => personaFisica
                ? "RESICO persona física: tasa plana sobre lo cobrado; aquí no se usa nada más que la info (no hay deducciones)."
                : "RESICO persona moral: (cobrado − deducciones pagadas − PTU − pérdidas) × 30 %.",
            "612" => "Actividad empresarial y profesional: utilidad acumulada con tarifa elevada al periodo; usa pérdidas y PTU.",
            "606" => "Arrendamiento: deducción real o 35 % + predial, tarifa mensual.",
            "601" => "Persona moral régimen general: coeficiente de utilidad × ingresos nominales, 30 %; usa pérdidas.",
            _ => "Régimen no modelado por el sistema: estos datos no afectan el cálculo.",
        };

        CoeficientePanel.Visibility = empresa.RegimenFiscal == "601" ? Visibility.Visible : Visibility.Collapsed;
        ArrendamientoPanel.Visibility = empresa.RegimenFiscal == "606" ? Visibility.Visible : Visibility.Collapsed;
        // The coefficient is stored as a fraction and shown as a percent: 0.1234 is shown as
        // "12.34". A missing coefficient leaves the box empty.
        CoeficienteBox.Text = empresa.CoeficienteUtilidad is { } c ? (c * 100m).ToString("0.####", MX) : "";
        PerdidasBox.Text = empresa.PerdidasFiscalesPendientes.ToString("0.##", MX);
        PtuBox.Text = empresa.PtuPagada.ToString("0.##", MX);
        CiegaCheck.IsChecked = empresa.DeduccionCiega;
        PredialBox.Text = empresa.PredialAnual.ToString("0.##", MX);
    }

    /// <summary>
    /// A blank box counts as zero and is accepted. Currency style allows a symbol and thousands
    /// separators, so "$1,500.50" gives 1500.50. Negative amounts fail.
    /// </summary>
    private static bool Monto(string texto, out decimal valor)
    {
        valor = 0m;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return true;
        }
        return decimal.TryParse(texto, NumberStyles.Currency, MX, out valor) && valor >= 0m;
    }

    private async void OnGuardar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        decimal? coeficiente = null;
        if (!string.IsNullOrWhiteSpace(CoeficienteBox.Text))
        {
            if (!decimal.TryParse(CoeficienteBox.Text, NumberStyles.Number, MX, out var porciento) ||
                porciento < 0m || porciento > 100m)
            {
                Error("El coeficiente va de 0 a 100 % (p. ej. 12.34).");
                return;
            }
            // The percent goes back to a fraction: 12.34 becomes 0.1234. Rounding to 6 decimals
            // keeps the 4 percent decimals that the box displays.
            coeficiente = Math.Round(porciento / 100m, 6);
        }

        if (!Monto(PerdidasBox.Text, out var perdidas))
        {
            Error("Pérdidas inválidas.");
            return;
        }
        if (!Monto(PtuBox.Text, out var ptu))
        {
            Error("PTU inválida.");
            return;
        }
        if (!Monto(PredialBox.Text, out var predial))
        {
            Error("Predial inválido.");
            return;
        }

        // The button is disabled while the request runs, so repeated clicks cannot send duplicate
        // saves. The finally block turns it back on.
        GuardarBtn.IsEnabled = false;
        try
        {
            var (emisor, error) = await ApiClient.Instancia.GuardarFiscalEmisorAsync(_empresa.Id,
                new ConfigFiscalEmisorRequest(coeficiente, perdidas, ptu,
                    CiegaCheck.IsChecked == true, predial));
            // A missing company counts as a failure even when no error text came back.
            if (error is not null || emisor is null)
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
            GuardarBtn.IsEnabled = true;
        }
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
