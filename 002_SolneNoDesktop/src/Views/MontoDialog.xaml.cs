/*
 * Modal dialog that asks for a positive money amount under a caller-supplied title and help text,
 * parses it with Mexican formatting and exposes it through Monto on confirmation.
 */
using System.Globalization;
using System.Windows;

namespace SolneNo.Desktop.Views;

public partial class MontoDialog : DialogoBase
{
    private static readonly CultureInfo MX = new CultureInfo("es-MX");

    /// <summary>Monto capturado.</summary>
    public decimal Monto { get; private set; }

    /// <param name="titulo">Título de la acción (ej. "Pagar periodo", "Registrar anticipo").</param>
    /// <param name="detalle">Texto de ayuda (ej. "Saldo del periodo: $2,521.71").</param>
    public MontoDialog(string titulo, string detalle)
    {
        InitializeComponent();
        TituloText.Text = titulo;
        DetalleText.Text = detalle;
        MontoBox.Focus();
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // es-MX with NumberStyles.Currency accepts a currency sign and group separators, so
        // "$2,521.71" becomes 2521.71; zero, negative or unparseable input keeps the dialog open
        // and leaves Monto unchanged.
        if (!decimal.TryParse(MontoBox.Text, NumberStyles.Currency, MX, out var monto) || monto <= 0)
        {
            ErrorText.Text = "Captura un monto válido mayor a cero.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Monto = monto;
        DialogResult = true;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
