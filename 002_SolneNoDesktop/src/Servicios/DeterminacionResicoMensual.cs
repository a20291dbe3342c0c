/*
 * Packs the monthly estimate as a positional record in which the last four amounts default to
 * zero, and derives display text for the month and rate from the stored values.
 */
namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Resultado de la determinación mensual del RESICO PF (borrador, solo lectura).
/// </summary>
public sealed record DeterminacionResicoMensual(
    int Anio,
    int Mes,
    decimal IngresoCobrado,
    decimal IvaCobrado,
    decimal RetencionIsr,
    decimal Tasa,
    decimal IsrCausado,
    decimal IsrACargo,
    decimal SaldoAFavorRetenciones,
    int Comprobantes,
    decimal IvaAcreditable,
    decimal IvaRetenidoClientes,
    decimal IvaACargo,
    decimal IvaAFavor,
    DateTime FechaLimite,
    bool Vencida,
    decimal Deducciones = 0,
    decimal BaseGravable = 0,
    decimal PagosPrevios = 0,
    decimal IngresoAcumulado = 0)
{
    /// <summary>
    /// Slot 0 is a placeholder so the month number indexes its name directly; for example, Mes 3
    /// reads Nombres[3], "Marzo".
    /// </summary>
    private static readonly string[] Nombres =
    {
        "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto",
        "Septiembre", "Octubre", "Noviembre", "Diciembre",
    };

    /// <summary>
    /// Months outside 1 to 12 fall back to their digits, so Mes 13 yields "13" instead of going
    /// past the array bound.
    /// </summary>
    public string MesNombre => Mes is >= 1 and <= 12 ? Nombres[Mes] : Mes.ToString();

    /// <summary>Tasa aplicada como porcentaje, p. ej. 1.0%.</summary>
    public string TasaPct => (Tasa * 100m).ToString("0.0") + "%";
}
