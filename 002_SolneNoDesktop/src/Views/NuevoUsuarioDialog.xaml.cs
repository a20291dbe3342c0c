/*
 * Collects a new user's email, name and role plus an optional owning account, prefilling an
 * editable random temporary password, and sets Resultado to a CrearUsuarioRequest only after
 * validation passes.
 */
using System.Security.Cryptography;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

public partial class NuevoUsuarioDialog : DialogoBase
{
    /// <summary>Datos del usuario; null si se canceló.</summary>
    public CrearUsuarioRequest? Resultado { get; private set; }

    public NuevoUsuarioDialog(List<CuentaResumen>? cuentas = null)
    {
        InitializeComponent();
        PasswordTemporalBox.Text = GenerarTemporal();
        // The account picker appears only for a non-empty list, growing the window by 64 and
        // preselecting the active EsCasa account or else the first active one.
        if (cuentas is { Count: > 0 })
        {
            var activas = cuentas.Where(c => c.Activa).ToList();
            CuentaCombo.ItemsSource = activas;
            CuentaCombo.SelectedItem = activas.FirstOrDefault(c => c.EsCasa) ?? activas.FirstOrDefault();
            CuentaPanel.Visibility = Visibility.Visible;
            Height += 64;
        }
        EmailBox.Focus();
    }

    /// <summary>
    /// Generates 12 characters, each chosen with RandomNumberGenerator.GetInt32 from 54 symbols
    /// that omit I, L, O, i, l, o, 0 and 1.
    /// </summary>
    private static string GenerarTemporal()
    {
        const string alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 12).Select(_ => alfabeto[RandomNumberGenerator.GetInt32(alfabeto.Length)]).ToArray());
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var email = EmailBox.Text.Trim();
        if (email.Length < 5 || !email.Contains('@')) { Error("Email inválido."); return; }
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { Error("Falta el nombre."); return; }
        if (PasswordTemporalBox.Text.Trim().Length < 8) { Error("La contraseña temporal necesita al menos 8 caracteres."); return; }

        // With no role selected, or an item whose Content is not a string, the role falls back to
        // "Operador".
        var rol = (RolCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "Operador";
        // The account Id is null when the picker was hidden or left empty.
        Resultado = new CrearUsuarioRequest(email, NombreBox.Text.Trim(), rol, PasswordTemporalBox.Text.Trim(),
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
