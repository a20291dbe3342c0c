/*
 * One tax line of a paid document's original CFDI, which the payment receipt prorates by the share
 * paid. Importe is null on Exento lines, and so is TasaOCuota.
 */
namespace SolneNo.Core.Cfdi;

/// <summary>Traslado o retención del CFDI original de un documento pagado.</summary>
public sealed record ImpuestoDocumento(
    bool EsRetencion,
    string Impuesto,
    string TipoFactor,
    decimal? TasaOCuota,
    decimal Base,
    decimal? Importe);
