/*
 * Collects the sale concept and the amount of the advance to apply, checking each field in order.
 * It wraps them in an AplicarAnticipoRequest whose sale invoice has a single concept and otherwise
 * fixed values. The balance passed in is used only for the header text and is not stored. The
 * caller reads Resultado after ShowDialog returns true.
 */
using System.Globalization;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Datos del concepto de la venta a la que se aplica el anticipo. El monto del
/// anticipo aplicado se captura aquí también (parcial permitido).
/// </summary>
public partial class AplicarAnticipoDialog : DialogoBase
{
    private static readonly CultureInfo MX = new("es-MX");

    public AplicarAnticipoRequest? Resultado { get; private set; }

    public AplicarAnticipoDialog(string folioAnticipo, decimal saldo)
    {
        InitializeComponent();
        // The balance is formatted with es-MX so it reads in pesos: 1500 becomes "$1,500.00".
        SaldoText.Text = $"Anticipo {folioAnticipo} — saldo disponible: {saldo.ToString("C2", MX)}";
        ValorBox.Focus();
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // Quantity is parsed with NumberStyles.Number, so a currency sign is rejected here, while
        // the unit price and applied amount accept one.
        if (!decimal.TryParse(CantidadBox.Text, NumberStyles.Number, MX, out var cantidad) || cantidad <= 0)
        { Error("Cantidad inválida."); return; }
        if (!decimal.TryParse(ValorBox.Text, NumberStyles.Currency, MX, out var valor) || valor <= 0)
        { Error("Captura el valor unitario de la venta (sin IVA)."); return; }
        if (!decimal.TryParse(MontoBox.Text, NumberStyles.Currency, MX, out var monto) || monto <= 0)
        { Error("Captura el monto del anticipo a aplicar."); return; }
        if (ClaveBox.Text.Trim().Length != 8) { Error("La clave SAT es de 8 dígitos."); return; }
        if (string.IsNullOrWhiteSpace(DescripcionBox.Text)) { Error("Falta la descripción de la venta."); return; }

        // Series, payment codes and currency are fixed, and the unit is upper-cased while the
        // other text is trimmed. The true after the unit price and the run of nulls are passed as
        // they stand.
        Resultado = new AplicarAnticipoRequest(
            monto,
            new EmitirFacturaRequest(
                "A",
                "30",
                "PUE",
                null,
                [new ConceptoRequest(
                    ClaveBox.Text.Trim(),
                    cantidad,
                    UnidadBox.Text.Trim().ToUpperInvariant(),
                    DescripcionBox.Text.Trim(),
                    valor,
                    true,
                    null,
                    null, null, null, null, null, null,
                    null, null, null,
                    null)],
                null,
                "MXN",
                null,
                null,
                false,
                null,
                null));
        DialogResult = true;
    }

    private void Error(string mensaje) { ErrorText.Text = mensaje; ErrorText.Visibility = Visibility.Visible; }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
