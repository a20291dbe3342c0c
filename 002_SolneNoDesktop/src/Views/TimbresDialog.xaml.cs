/*
 * Loads the stamp balance once the window appears and repaints it after each change. The initial
 * load, a recorded purchase or adjustment, and a saved threshold all pass their summary to Pinta,
 * which refreshes counters, the movements grid and the card colours. Admin controls show only when
 * the client reports an admin session, and failures go to the message line.
 */
using System.Windows;
using SolneNo.Desktop.Servicios;


namespace SolneNo.Desktop.Views;


/// <summary>
/// Saldo de timbres y, si el usuario es admin, registrar compras. El indicador de saldo
/// cambia de color cuando se alcanza el umbral de alerta.
/// </summary>
public partial class TimbresDialog : DialogoBase
{
    public TimbresDialog()
    {
        InitializeComponent();
        AdminPanel.Visibility = ApiClient.Instancia.EsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Loading starts on Loaded, and a failed request only shows its message.
        Loaded += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try { Pinta(await ApiClient.Instancia.ObtenerTimbresAsync()); }
        catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; }
    }

    private void Pinta(TimbresResumen t)
    {
        SaldoText.Text = t.Saldo.ToString("N0");
        CompradosText.Text = t.Comprados.ToString("N0");
        ConsumidosText.Text = t.Consumidos.ToString("N0");
        UmbralBox.Text = t.Umbral.ToString();
        MovimientosGrid.ItemsSource = t.Movimientos;

        // The alert comes from the server's Alerta flag, not from comparing Saldo with Umbral
        // here; both branches set background and foreground, so leaving the alert turns the card
        // green again.
        if (t.Alerta)
        {
            SaldoCard.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3A1411"));
            SaldoText.Foreground = (System.Windows.Media.Brush)FindResource("AccentRedBrush");
            MensajeText.Text = $"⚠ Saldo en el umbral de alerta ({t.Umbral}): compra más timbres y regístralos aquí.";
        }
        else
        {
            SaldoCard.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0E2418"));
            SaldoText.Foreground = (System.Windows.Media.Brush)FindResource("AccentGreenBrush");
        }
    }

    private async void OnRegistrar(object sender, RoutedEventArgs e)
    {
        // Zero and non-numbers are refused; negatives pass, so -5 is sent as a downward adjustment
        // of five.
        if (!int.TryParse(CantidadBox.Text, out var cantidad) || cantidad == 0)
        {
            MensajeText.Text = "Captura la cantidad comprada (o negativa para ajustar).";
            return;
        }
        // Disabled during the call to block a second submission, and re-enabled in finally even if
        // the call throws.
        RegistrarBtn.IsEnabled = false;
        try
        {
            var (nuevo, error) = await ApiClient.Instancia.RegistrarTimbresAsync(
                cantidad, string.IsNullOrWhiteSpace(NotaBox.Text) ? null : NotaBox.Text.Trim());
            if (error is not null || nuevo is null) { MensajeText.Text = "❌ " + error; return; }
            CantidadBox.Text = NotaBox.Text = "";
            MensajeText.Text = $"✔ Registrado; saldo actual {nuevo.Saldo:N0}";
            Pinta(nuevo);
        }
        finally { RegistrarBtn.IsEnabled = true; }
    }

    private async void OnGuardarUmbral(object sender, RoutedEventArgs e)
    {
        // Zero is a valid threshold; only negatives and non-numbers are refused.
        if (!int.TryParse(UmbralBox.Text, out var umbral) || umbral < 0)
        {
            MensajeText.Text = "Umbral inválido.";
            return;
        }
        var (nuevo, error) = await ApiClient.Instancia.GuardarUmbralTimbresAsync(umbral);
        if (error is not null || nuevo is null) { MensajeText.Text = "❌ " + error; return; }
        MensajeText.Text = $"✔ Se avisará cuando queden {nuevo.Umbral} timbres o menos.";
        Pinta(nuevo);
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
