/*
 * Shows a modal notice whose title, icon and colour depend on esError, with a copy button only for
 * errors. Mostrar builds the notice and shows it in one call, blocking until it closes.
 */
using System.Windows;
using System.Windows.Media;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Aviso del desktop — sustituye al <c>MessageBox.Show</c> al estilo del sistema.
/// Sólo informa (éxito o error); no pregunta nada.
/// </summary>
public partial class AvisoDialog : DialogoBase
{
    /// <summary>
    /// The message is kept in its own field so the copy button copies exactly the text that was
    /// passed in.
    /// </summary>
    private readonly string _mensaje;

    public AvisoDialog(string titulo, string mensaje, bool esError)
    {
        InitializeComponent();
        _mensaje = mensaje;

        Title = esError ? "Error" : "Listo";
        IconoText.Text = esError ? "⚠" : "✔";
        // FindResource throws if the named brush cannot be found in the resource lookup chain.
        IconoText.Foreground = (Brush)FindResource(esError ? "AccentRedBrush" : "AccentGreenBrush");
        TituloText.Text = titulo;
        MensajeText.Text = mensaje;
        // Copiar sólo en errores — los avisos de éxito no llevan botón.
        CopiarBtn.Visibility = esError ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Muestra el aviso sobre <paramref name="owner"/>.</summary>
    public static void Mostrar(Window? owner, string titulo, string mensaje, bool esError)
    {
        var dialog = new AvisoDialog(titulo, mensaje, esError) { Owner = owner };
        dialog.ShowDialog();
    }

    private void OnCopiar(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(_mensaje); } catch { /* portapapeles ocupado */ }
    }

    /// <summary>
    /// Closing always sets DialogResult to true, and Mostrar does not read the result.
    /// </summary>
    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = true;
}
