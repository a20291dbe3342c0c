namespace SolneNo.Core.Cfdi;

/// <summary>
/// Documento (CFDI I) que se liquida, total o parcialmente, con un pago.
/// <paramref name="ImpSaldoAnterior"/> es cuánto se debe todavía antes de este pago y
/// <paramref name="MontoPagado"/> cuánto se le aplica ahora.
///
/// <para>
/// Si se indican <paramref name="Impuestos"/> (los del CFDI original del documento), el REP proyecta los impuestos de dicho documento
/// sin tocar su UUID, prorrateando las bases e importes en proporción a
/// <c>MontoPagado / TotalDocumento</c>.
/// Se requiere entonces <paramref name="TotalDocumento"/> (el Total del CFDI original).
/// </para>
///
/// <para>
/// Si no se indican impuestos y el documento no tiene IVA al 16 %, indique
/// <c>AplicaIva16 = false</c>: el documento se relaciona sin impuestos (<c>objetoImpDR="01"</c>).
/// </para>
/// </summary>
public sealed record DocumentoPagado(
    string Uuid,
    string? Serie,
    string? Folio,
    decimal ImpSaldoAnterior,
    decimal MontoPagado,
    int NumParcialidad,
    bool AplicaIva16 = true,
    IReadOnlyList<ImpuestoDocumento>? Impuestos = null,
    decimal? TotalDocumento = null);
