/*
 * Uploads a company's .cer, .key and key password to the API. The upload is tied to the company id
 * given at construction. Both files must exist and a password must be typed. Both files are then
 * read, Base64-encoded and sent in one call. Success closes with DialogResult true. Validation,
 * read or API errors appear in the error text, and the dialog stays open.
 */
using System;
using System.IO;
using System.Windows;
using SolneNo.Desktop.Servicios;
using Microsoft.Win32;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Pantalla de e.firma (FIEL) para la descarga masiva SAT: el gerente elige un
/// par .cer/.key + contraseña de la llave. El .key y la contraseña se guardan
/// encriptados en el API; aquí solo viajan por HTTPS y una vez.
/// </summary>
public partial class FielDialog : DialogoBase
{
    private readonly int _empresaId;

    public FielDialog(int empresaId, string rfc)
    {
        InitializeComponent();
        _empresaId = empresaId;
        Title = $"e.firma de {rfc}";
        TituloText.Text = $"E.FIRMA (FIEL) DE {rfc} PARA LA DESCARGA MASIVA";
    }

    private void OnElegirCer(object sender, RoutedEventArgs e) => Elegir(CerBox, "Certificado (*.cer)|*.cer");
    private void OnElegirKey(object sender, RoutedEventArgs e) => Elegir(KeyBox, "Llave privada (*.key)|*.key");

    /// <summary>
    /// Cancelling the file dialog leaves the box's previous text.
    /// </summary>
    private static void Elegir(System.Windows.Controls.TextBox destino, string filtro)
    {
        var dlg = new OpenFileDialog { Filter = filtro };
        if (dlg.ShowDialog() == true) destino.Text = dlg.FileName;
    }

    private async void OnGuardar(object sender, RoutedEventArgs e)
    {
        // File.Exists is false for empty or invalid paths, so blank boxes also stop here.
        if (!File.Exists(CerBox.Text)) { Error("Elige el archivo .cer."); return; }
        if (!File.Exists(KeyBox.Text)) { Error("Elige el archivo .key."); return; }
        if (PasswordBox.Password.Length == 0) { Error("Captura la contraseña de la llave."); return; }

        // Re-enabled in finally, so a failed upload can be retried.
        GuardarFielBtn.IsEnabled = false;
        try
        {
            var cer = Convert.ToBase64String(await File.ReadAllBytesAsync(CerBox.Text));
            var key = Convert.ToBase64String(await File.ReadAllBytesAsync(KeyBox.Text));
            var (fiel, error) = await ApiClient.Instancia.SubirFielAsync(_empresaId, cer, key, PasswordBox.Password);
            // An error string or a missing result both count as failure; nothing is closed.
            if (error != null || fiel == null)
            { Error(error ?? "Error desconocido"); return; }
            DialogResult = true;
        }
        catch (Exception ex) { Error(ex.Message); }
        finally { GuardarFielBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Nothing in this dialog hides the message again, so it stays visible and is overwritten by
    /// later errors.
    /// </summary>
    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
