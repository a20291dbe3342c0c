/*
 * Collects a new issuing company's RFC, legal name, tax regime and postal code, plus an optional
 * owning account, and sets Resultado to a CrearEmisorRequest on confirmation.
 */
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

public partial class NuevaEmpresaDialog : DialogoBase
{
    /// <summary>Datos + cuenta elegida; null si se canceló.</summary>
    public CrearEmisorRequest? Resultado { get; private set; }

    public NuevaEmpresaDialog(List<CuentaResumen>? cuentas = null)
    {
        InitializeComponent();
        // The account picker appears only when a non-empty list is passed; the window grows by 64
        // to fit it, and the active account marked EsCasa is preselected, otherwise the first active.
        if (cuentas is { Count: > 0 })
        {
            var activas = cuentas.Where(c => c.Activa).ToList();
            CuentaCombo.ItemsSource = activas;
            CuentaCombo.SelectedItem = activas.FirstOrDefault(c => c.EsCasa) ?? activas.FirstOrDefault();
            CuentaPanel.Visibility = Visibility.Visible;
            Height += 64;
        }
        RfcBox.Focus();
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var rfc = RfcBox.Text.Trim();
        if (rfc.Length is < 12 or > 13) { Error("El RFC es de 12 o 13 caracteres."); return; }
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { Error("Falta la razón social."); return; }
        if (CpBox.Text.Trim().Length != 5) { Error("El C.P. es de 5 dígitos."); return; }

        // Expects a selected ComboBoxItem whose Content is a string; only the code before the
        // first space goes into the request.
        var regimen = ((System.Windows.Controls.ComboBoxItem)RegimenCombo.SelectedItem).Content as string;
        var regimenClave = regimen!.Split(' ')[0]; // "601 - General ..." → "601"

        // The account Id is null when the picker was hidden or nothing is selected.
        Resultado = new CrearEmisorRequest(rfc, NombreBox.Text.Trim(), regimenClave, CpBox.Text.Trim(),
            (CuentaCombo.SelectedItem as CuentaResumen)?.Id);
        DialogResult = true;
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
