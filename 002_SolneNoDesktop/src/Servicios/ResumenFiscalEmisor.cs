namespace SolneNo.Desktop.Servicios;

// ── DTOs de gobierno ──

/// <summary>
/// Resumen fiscal del emisor para el contador: tope acumulado RESICO, ISR e IVA
/// a cargo, y meses con cargo vencido.
/// </summary>
public sealed record ResumenFiscalEmisor(
    string EmisorRfc,
    string? EmisorNombre,
    string? RegimenFiscal,
    bool EsResico,
    int Anio,
    decimal IngresoAcumulado,
    decimal IsrACargoAcumulado,
    decimal IvaACargoAcumulado,
    decimal PorcentajeLimite,
    bool LimiteExcedido,
    bool AlertaProyeccionLimite,
    int MesesConCargoVencido,
    string MetodoIsr = "",
    bool IsrSoportado = true)
{
    /// <summary>
    /// Porcentaje del tope de ingreso RESICO ya alcanzado (como cadena formateada).
    /// </summary>
    public string PorcentajePct => $"{(PorcentajeLimite * 100):0.0}%";
}

/// <summary>
/// Renglón de la DIOT (Operaciones con Terceros Mexicanos) agrupado por proveedor.
/// </summary>
public sealed record DiotRenglon(
    string ProveedorRfc,
    string? ProveedorNombre,
    string TipoTercero,
    string TipoOperacion,
    int Comprobantes,
    decimal Base,
    decimal IvaAcreditable,
    decimal IvaRetenido);
