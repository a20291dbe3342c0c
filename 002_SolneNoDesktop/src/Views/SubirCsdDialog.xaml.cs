/*
 * Lets the user pick a .cer and a .key file and type the key password, checks that both files
 * exist and the password is not empty, then reads both files whole, encodes them as Base64 and
 * puts them with the password in Resultado for the caller.
 */
using System.IO;
using System.Windows;
using SolneNo.Desktop.Servicios;
using Microsoft.Win32;


namespace SolneNo.Desktop.Views;


/// <summary>Sube el CSD de un emisor: lee el .cer y el .key y los convierte a Base64.</summary>
public partial class SubirCsdDialog : DialogoBase
{
    /// <summary>Datos del CSD a subir; null si se canceló.</summary>
    public SubirCsdRequest? Resultado { get; private set; }

    /// <summary>
    /// The RFC only labels the title; it is not stored or sent in Resultado.
    /// </summary>
    public SubirCsdDialog(string rfc)
    {
        InitializeComponent();
        TituloText.Text = $"SUBIR CSD DE {rfc}";
    }

    private void OnBuscarCer(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "Certificado (*.cer)|*.cer" };
        if (d.ShowDialog() == true) CerBox.Text = d.FileName;
    }

    private void OnBuscarKey(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "Llave privada (*.key)|*.key" };
        if (d.ShowDialog() == true) KeyBox.Text = d.FileName;
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Checks stop at the first failure, so only one message shows; an empty path fails
        // File.Exists just like a missing file.
        if (!File.Exists(CerBox.Text)) { Error("Selecciona el archivo .cer."); return; }
        if (!File.Exists(KeyBox.Text)) { Error("Selecciona el archivo .key."); return; }
        if (PasswordBox.Password.Length == 0) { Error("Captura la contraseña de la llave."); return; }

        // Resultado is filled before DialogResult is set, so a true result always comes with data;
        // on cancel it stays null.
        Resultado = new SubirCsdRequest(
            Convert.ToBase64String(File.ReadAllBytes(CerBox.Text)),
            Convert.ToBase64String(File.ReadAllBytes(KeyBox.Text)),
            PasswordBox.Password);
        DialogResult = true;
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
