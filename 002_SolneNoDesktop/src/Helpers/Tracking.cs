/*
 * Swaps the caption of a button's TextBlock when a dialog moves to its next step (RegistroDialog,
 * RecuperarDialog).
 */
using System.Windows.Controls;

namespace SolneNo.Desktop.Helpers;

public static class Tracking
{
    /// <summary>Pone <paramref name="texto"/> en el bloque.</summary>
    public static void SetText(TextBlock bloque, string texto) => bloque.Text = texto;
}
