/*
 * Asks for the collection date, payment method and optional reference, and exposes them as Fecha,
 * FormaPago and Referencia. Callers should read them only after DialogResult true, since Cancelar
 * leaves the defaults.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolneNo.Desktop.Views;

/// <summary>Fecha de cobro + forma de pago (y referencia) para el REP / el cobro efectivo.</summary>
public partial class CobroDialog : DialogoBase
{
    public DateTime? Fecha { get; private set; }
    public string FormaPago { get; private set; } = "03";
    public string? Referencia { get; private set; }

    public CobroDialog(string detalle)
    {
        InitializeComponent();
        DetalleText.Text = detalle;
        FechaPicker.SelectedDate = DateTime.Today;
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        Fecha = FechaPicker.SelectedDate;
        // El contenido del item es "03 · Transferencia electrónica de fondos".
        FormaPago = (FormaCombo.SelectedItem as ComboBoxItem)?.Content is string s ? s[..2] : "03";
        Referencia = string.IsNullOrWhiteSpace(ReferenciaBox.Text) ? null : ReferenciaBox.Text.Trim();
        DialogResult = true;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
