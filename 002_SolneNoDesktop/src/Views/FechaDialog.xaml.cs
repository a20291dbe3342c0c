/*
 * Asks for one date, preset to the day of the given value. ACEPTAR returns the picked date, SIN
 * FECHA returns null, and both set DialogResult true. CANCELAR sets it false, so callers tell
 * removal from cancellation by DialogResult.
 */
using System;
using System.Windows;

namespace SolneNo.Desktop.Views;

/// <summary>
/// Diálogo reutilizable para programar un recordatorio o un envío de factura
/// a una fecha dada. Devuelve la fecha elegida o null para quitar la alarma.
/// </summary>
public partial class FechaDialog : DialogoBase
{
    /// <summary>La fecha elegida; null si se pidió quitar la alarma.</summary>
    public DateTime? Fecha { get; private set; }

    public FechaDialog(string titulo, string detalle, DateTime inicial)
    {
        InitializeComponent();
        Title = titulo;
        TituloText.Text = titulo;
        DetalleText.Text = detalle;
        FechaPicker.SelectedDate = inicial.Date;
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // The picker can be cleared, so accepting may also yield null.
        Fecha = FechaPicker.SelectedDate;
        DialogResult = true;
    }

    private void OnSinFecha(object sender, RoutedEventArgs e)
    {
        Fecha = null;
        DialogResult = true;
    }

    private void OnCerrar(object sender, RoutedEventArgs e) => DialogResult = false;
}
