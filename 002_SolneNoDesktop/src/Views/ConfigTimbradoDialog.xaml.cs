/*
 * Shows and edits the connection to the stamping provider and switches between the test and
 * production profiles. On Loaded, CargarAsync fetches the configuration and Pinta copies it into
 * the controls. Every successful save or switch repaints with the configuration the server
 * returns. Pinta also stores the target environment in AlternarBtn.Tag, which OnAlternarAmbiente
 * later reads. The password is never shown again after loading. Two controls hold it: the masked
 * PasswordBox and the plain PasswordVisibleBox. Only one is visible at a time, and PasswordActual
 * always reads the visible one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views;

/// <summary>Configuración de la conexión al proveedor de timbrado del SAT.
/// La contraseña nunca se muestra de vuelta: el campo queda vacío y el ojo revela
/// lo que se esté escribiendo en ese momento.</summary>
public partial class ConfigTimbradoDialog : DialogoBase
{
    public ConfigTimbradoDialog()
    {
        InitializeComponent();
        // Loading waits for Loaded, so the window is already shown when the request starts.
        // CargarAsync catches its own errors, which keeps this async handler from throwing.
        Loaded += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            Pinta(await ApiClient.Instancia.ObtenerConfigTimbradoAsync());
        }
        catch (Exception ex)
        {
            Error("No se pudo cargar la configuración: " + ex.Message);
        }
    }

    private void Pinta(ConfigTimbradoResponse config)
    {
        ProveedorCombo.ItemsSource = config.ProveedoresConocidos;
        // The item is matched by value among the known providers. If the active provider is not in
        // that list, nothing is selected, and saving then asks for a provider.
        ProveedorCombo.SelectedItem = config.ProveedorActivo;
        SandboxCheck.IsChecked = config.Sandbox;
        UrlBox.Text = config.UrlBase;
        UsuarioBox.Text = config.Usuario;
        // La contraseña ni se expone ni se rellena: vacía = conservar la guardada.
        PasswordBox.Password = "";
        PasswordVisibleBox.Text = "";
        PonerOculta();

        PasswordHint.Text = config.TienePassword
            ? "Hay una contraseña guardada. Déjala vacía para conservarla o escribe otra para cambiarla."
            : "Aún no hay contraseña guardada.";

        AmbienteText.Text = config.AmbienteActivo == "Pruebas"
            ? "PRUEBAS (sandbox, sin validez fiscal)"
            : "PRODUCCIÓN (timbrado real)";
        AmbienteText.Foreground = (System.Windows.Media.Brush)FindResource(
            config.AmbienteActivo == "Pruebas" ? "AccentAmberBrush" : "AccentGreenBrush");

        // Any environment other than "Pruebas" is treated as production. For example, with
        // "Pruebas" active and a production profile available, the button reads CAMBIAR A
        // PRODUCCIÓN and carries the tag "Produccion". It is hidden when the other profile does
        // not exist.
        var enPruebas = config.AmbienteActivo == "Pruebas";
        var haySegundo = enPruebas ? config.TienePerfilProduccion : config.TienePerfilPruebas;
        AlternarBtn.Content = enPruebas ? "CAMBIAR A PRODUCCIÓN" : "CAMBIAR A PRUEBAS";
        AlternarBtn.Tag = enPruebas ? "Produccion" : "Pruebas";
        AlternarBtn.Visibility = haySegundo ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnAlternarAmbiente(object sender, RoutedEventArgs e)
    {
        // The Tag is set only by Pinta, so before the first paint it is null and the click does
        // nothing.
        if (AlternarBtn.Tag is not string hacia)
        {
            return;
        }

        AlternarBtn.IsEnabled = false;
        try
        {
            var (config, error) = await ApiClient.Instancia.CambiarAmbienteTimbradoAsync(hacia);
            if (error is not null || config is null)
            {
                Error(error ?? "No se pudo cambiar de ambiente.");
                return;
            }
            // Repainting with the returned configuration also flips the button's label and target,
            // ready for switching back.
            Pinta(config);
            AvisoDialog.Mostrar(Window.GetWindow(this), "Ambiente cambiado",
                $"Ahora el timbrado usa el ambiente de {(config.Sandbox ? "PRUEBAS" : "PRODUCCIÓN")} " +
                $"({config.Usuario}).", false);
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            AlternarBtn.IsEnabled = true;
        }
    }

    private bool PasswordVisible => PasswordVisibleBox.Visibility == Visibility.Visible;

    private string PasswordActual => PasswordVisible ? PasswordVisibleBox.Text : PasswordBox.Password;

    /// <summary>
    /// Text typed while the password was revealed is copied into PasswordBox before the plain box
    /// is hidden, so the edit survives the toggle.
    /// </summary>
    private void PonerOculta()
    {
        PasswordBox.Password = PasswordActual;
        PasswordVisibleBox.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
        if (OjoSlash() is { } slash)
        {
            slash.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The slash line lives inside the button's template and is looked up by name. It is null if
    /// the template lacks that line or has not been applied yet, so callers check for null.
    /// </summary>
    private Line? OjoSlash() => OjoBtn.Template.FindName("OjoSlash", OjoBtn) as Line;

    private void OnVerPassword(object sender, RoutedEventArgs e)
    {
        if (!PasswordVisible)
        {
            // Revealing copies the masked password into the plain box, so both hold the same text
            // at the moment of the switch.
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;
            if (OjoSlash() is { } slash)
            {
                slash.Visibility = Visibility.Visible;
            }
        }
        else
        {
            PonerOculta();
        }
    }

    private async void OnGuardar(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (ProveedorCombo.SelectedItem is not string proveedor)
        {
            Error("Selecciona el proveedor.");
            return;
        }

        GuardarBtn.IsEnabled = false;
        try
        {
            var request = new ConfigTimbradoRequest(proveedor, UrlBox.Text.Trim(),
                UsuarioBox.Text.Trim(), string.IsNullOrEmpty(PasswordActual) ? null : PasswordActual,
                SandboxCheck.IsChecked == true);
            var (config, error) = await ApiClient.Instancia.GuardarConfigTimbradoAsync(request);
            if (error is not null)
            {
                Error(error);
                return;
            }
            // Pinta clears the password fields and resets the hint. The saved message must be
            // written after it, or Pinta would overwrite it.
            Pinta(config!);
            PasswordHint.Text = "✔ Guardado. Presiona el ojo para verificar la contraseña.";
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            GuardarBtn.IsEnabled = true;
        }
    }

    private void Error(string mensaje)
    {
        ErrorText.Text = mensaje;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes without setting DialogResult.
    /// </summary>
    private void OnCerrar(object sender, RoutedEventArgs e) => Close();
}
