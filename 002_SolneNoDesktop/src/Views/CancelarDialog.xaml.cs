/*
 * Lets the user pick one of the four cancellation reasons and, for reason 01 only, the folio of
 * the replacing invoice. Both values are exposed through Motivo and FolioSustitucion after
 * confirming. A non-blank folio passed in preselects 01 and fills the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Dialogo de cancelación ante el SAT: motivo de los 4 del catálogo y, solo para 01, el folio del
/// CFDI que lo sustituye. El llamador pasa el folio fiscal si quiere precargarlo.
/// </summary>
public partial class CancelarDialog
{
    /// <summary>Clave del motivo, "01" a "04".</summary>
    public string Motivo { get; private set; } = "02";

    /// <summary>Folio del CFDI que sustituye; solo con el motivo 01.</summary>
    public string? FolioSustitucion { get; private set; }

    public CancelarDialog(string? folioSustitucion = null)
    {
        InitializeComponent();
        if (string.IsNullOrWhiteSpace(folioSustitucion)) return;

        // Selecting index 0 fires OnMotivoCambia, which shows the label and box that start
        // collapsed.
        MotivoCombo.SelectedIndex = 0;
        SustitucionBox.Text = folioSustitucion;
        PrecargaText.Visibility = Visibility.Visible;
    }

    private void OnMotivoCambia(object sender, RoutedEventArgs e)
    {
        var es01 = MotivoCombo.SelectedIndex == 0;
        // The XAML sets SelectedIndex before the label and box exist, so this handler first runs
        // inside InitializeComponent while these fields are still null.
        if (SustitucionLabel is null) return;
        SustitucionLabel.Visibility = SustitucionBox.Visibility = es01 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // Index plus one, zero-padded: index 0 gives "01", index 3 gives "04".
        Motivo = (MotivoCombo.SelectedIndex + 1).ToString("00");
        // Trimmed, so an empty box yields an empty string rather than null.
        FolioSustitucion = MotivoCombo.SelectedIndex == 0 ? SustitucionBox.Text.Trim() : null;
        DialogResult = true;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
