/*
 * Collects a new client account and its administrator, prefilling an editable random temporary
 * password, and sets Resultado to a CrearCuentaRequest only when every check passes.
 */
using System.Security.Cryptography;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

public partial class NuevaCuentaDialog : DialogoBase
{
    /// <summary>Datos de la cuenta a crear; null si se canceló.</summary>
    public CrearCuentaRequest? Resultado { get; private set; }

    public NuevaCuentaDialog()
    {
        InitializeComponent();
        PasswordTemporalBox.Text = GenerarTemporal();
        NombreBox.Focus();
    }

    /// <summary>
    /// Builds 12 characters, each picked by RandomNumberGenerator.GetInt32 from a 54-symbol
    /// alphabet that leaves out I, L, O, i, l, o, 0 and 1, so the password is easy to read and
    /// copy.
    /// </summary>
    private static string GenerarTemporal()
    {
        const string alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 12).Select(_ => alfabeto[RandomNumberGenerator.GetInt32(alfabeto.Length)]).ToArray());
    }

    /// <summary>
    /// Checks run in order and stop at the first failure; values are trimmed both for checking and
    /// in the request, and Resultado stays null if the dialog is closed instead.
    /// </summary>
    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (NombreBox.Text.Trim().Length < 2) { Error("Falta el nombre de la cuenta."); return; }
        var email = EmailBox.Text.Trim();
        if (email.Length < 5 || !email.Contains('@')) { Error("Email del administrador inválido."); return; }
        if (string.IsNullOrWhiteSpace(AdminNombreBox.Text)) { Error("Falta el nombre del administrador."); return; }
        if (PasswordTemporalBox.Text.Trim().Length < 8) { Error("La contraseña temporal necesita al menos 8 caracteres."); return; }

        Resultado = new CrearCuentaRequest(
            NombreBox.Text.Trim(), email, AdminNombreBox.Text.Trim(), PasswordTemporalBox.Text.Trim());
        DialogResult = true;
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
