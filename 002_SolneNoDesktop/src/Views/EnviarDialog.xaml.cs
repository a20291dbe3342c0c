/*
 * Prefills the dialog's e-mail box from the receiver's RFC and hands back the address. Once the
 * window loads, it asks the API for at most one client by RFC and copies that client's e-mail.
 * Confirming exposes the trimmed text through Email with DialogResult true. Cancelling returns
 * false.
 */
using System.Linq;
using System.Windows;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Diálogo para enviar la factura por correo. Trae el correo del cliente
/// (Gestión de Clientes) y deja editarlo antes de enviar.
/// </summary>
public partial class EnviarDialog : DialogoBase
{
    public string? Email { get; private set; }

    public EnviarDialog(string folio, string receptorRfc)
    {
        InitializeComponent();
        TituloText.Text = $"ENVIAR {folio}";
        Loaded += async (_, _) =>
        {
            try
            {
                // An empty result yields a null client. An empty address in that client also
                // leaves the box untouched.
                var cliente = (await ApiClient.Instancia.BuscarClientesAsync(receptorRfc, 1)).FirstOrDefault();
                if (!string.IsNullOrEmpty(cliente?.Email)) EmailBox.Text = cliente.Email;
            }
            catch { /* si el API no responde, queda vacío para capturar */ }
            EmailBox.Focus();
        };
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only box gives null, not an empty string, so a confirmed dialog
        // can still carry no address.
        Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();
        DialogResult = true;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
