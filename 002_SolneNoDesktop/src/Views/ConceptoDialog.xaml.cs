/*
 * Creates or edits a frequently billed item. In edit mode the constructor copies the
 * ConceptoFrecuenteResumen into the boxes, showing stored fractional rates as percentages.
 * OnGuardar parses price, percentages and the IEPS per-unit amount with es-MX rules and builds a
 * GuardarConceptoRequest. It closes with DialogResult true only when the server returns a concept
 * and no error.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>Crear o editar un concepto frecuente de la biblioteca.</summary>
public partial class ConceptoDialog : DialogoBase
{
    private readonly ConceptoFrecuenteResumen? _original;
    /// <summary>
    /// Formatting and parsing share es-MX, where "." is the decimal separator and "," groups
    /// thousands, so values shown in edit mode parse back unchanged.
    /// </summary>
    private static readonly CultureInfo MX = new("es-MX");

    public ConceptoDialog(ConceptoFrecuenteResumen? original = null)
    {
        InitializeComponent();
        _original = original;

        if (original != null)
        {
            TituloText.Text = "EDITAR CONCEPTO";
            DescripcionBox.Text = original.Descripcion;
            ClaveBox.Text = original.ClaveProdServ;
            UnidadClaveBox.Text = original.ClaveUnidad;
            // "0.####" keeps up to four decimals and drops trailing zeros, e.g. 1250.50 shows as
            // "1250.5".
            PrecioBox.Text = original.ValorUnitario.ToString("0.####", MX);

            SeleccionaIva(original.Iva);
            // Rates are stored as fractions and shown as percentages: 0.106667 becomes "10.6667".
            // Null or zero rates leave the box empty, which Porcentaje reads back as null.
            if (original.RetIsrTasa is > 0) RetIsrBox.Text = (original.RetIsrTasa.Value * 100).ToString("0.####", MX);
            if (original.RetIvaTasa is > 0) RetIvaBox.Text = (original.RetIvaTasa.Value * 100).ToString("0.####", MX);
            if (original.IepsTasa is > 0) IepsTasaBox.Text = (original.IepsTasa.Value * 100).ToString("0.####", MX);
            // The IEPS cuota is an amount per unit, so it is shown without scaling.
            if (original.IepsCuota is > 0) IepsCuotaBox.Text = original.IepsCuota.Value.ToString("0.####", MX);
            SkuBox.Text = original.NoIdentificacion ?? "";
            UnidadLibreBox.Text = original.Unidad ?? "";
        }
        DescripcionBox.Focus();
    }

    private void SeleccionaIva(string iva)
    {
        foreach (var item in IvaCombo.Items)
        {
            // Compares the first word of each item's text, so "16 %" matches "16" and "EX Exento"
            // matches "EX"; with no match the XAML default "16 %" stays selected.
            if (item is ComboBoxItem cbi && (cbi.Content as string)!.Split(' ')[0] == iva)
            {
                IvaCombo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>"10" → 0.10; vacío → null; no numérico → valor inválido.</summary>
    private static (decimal? Valor, bool Valido) Porcentaje(TextBox box)
    {
        if (string.IsNullOrWhiteSpace(box.Text))
            return (null, true);
        // Only values above 0 and up to 100 pass, e.g. "12.5" returns (0.125, true), while "0",
        // "150" or text return (null, false).
        if (!decimal.TryParse(box.Text, NumberStyles.Number, MX, out var v) || v <= 0 || v > 100)
            return (null, false);
        return (v / 100m, true);
    }

    private async void OnGuardar(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DescripcionBox.Text)) { Error("Falta la descripción."); return; }
        if (string.IsNullOrWhiteSpace(ClaveBox.Text)) { Error("Falta la clave de producto/servicio."); return; }
        if (string.IsNullOrWhiteSpace(UnidadClaveBox.Text)) { Error("Falta la clave de unidad."); return; }
        // Currency style accepts a leading "$" and thousands groups, so "$1,234.50" parses to
        // 1234.50; a price of zero is allowed.
        if (!decimal.TryParse(PrecioBox.Text, NumberStyles.Currency, MX, out var precio) || precio < 0)
        {
            Error("Precio inválido.");
            return;
        }

        var (retIsr, okIsr) = Porcentaje(RetIsrBox);
        var (retIva, okIva) = Porcentaje(RetIvaBox);
        var (iepsTasa, okIepsTasa) = Porcentaje(IepsTasaBox);
        // All three boxes are parsed first, so a single message covers any invalid percentage.
        if (!okIsr || !okIva || !okIepsTasa)
        {
            Error("Los porcentajes van de 0 a 100 (10 = 10%).");
            return;
        }

        decimal? iepsCuota = null;
        // An empty box leaves the cuota null; otherwise it must parse to an amount above zero,
        // with no upper bound.
        if (!string.IsNullOrWhiteSpace(IepsCuotaBox.Text))
        {
            if (!decimal.TryParse(IepsCuotaBox.Text, NumberStyles.Number, MX, out var cuota) || cuota <= 0)
            {
                Error("La cuota de IEPS debe ser un importe por unidad mayor a cero.");
                return;
            }
            iepsCuota = cuota;
        }

        // Disabled during the request to prevent a duplicate save; re-enabled in finally.
        GuardarConceptoBtn.IsEnabled = false;
        try
        {
            // Takes the same first word that SeleccionaIva matches, so the request carries "16",
            // "8", "0" or "EX" (the key EmitirView reads).
            var iva = ((IvaCombo.SelectedItem as ComboBoxItem)?.Content as string)!.Split(' ')[0];

            // Id 0 marks a new concept, while edit mode sends the original Id; blank optional
            // texts go as null.
            var req = new GuardarConceptoRequest(
                _original?.Id ?? 0,
                ClaveBox.Text.Trim(), UnidadClaveBox.Text.Trim(), DescripcionBox.Text.Trim(),
                precio, iva, retIsr, retIva, iepsTasa, iepsCuota,
                string.IsNullOrWhiteSpace(SkuBox.Text) ? null : SkuBox.Text.Trim(),
                string.IsNullOrWhiteSpace(UnidadLibreBox.Text) ? null : UnidadLibreBox.Text.Trim());

            var (concepto, error) = await ApiClient.Instancia.GuardarConceptoAsync(req);
            if (error != null || concepto == null) { Error(error ?? "Error desconocido"); return; }
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            GuardarConceptoBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each call replaces the previous message; it stays visible until the dialog closes.
    /// </summary>
    private void Error(string mensaje) { ErrorText.Text = mensaje; ErrorText.Visibility = Visibility.Visible; }
    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
