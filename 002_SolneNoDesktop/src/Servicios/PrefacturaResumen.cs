/*
 * Carries an immutable pre-invoice summary: parties, total, currency, status, optional linked
 * invoice and email-sent time.
 */
namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Folio, RFCs, currency, linked invoice and email time are nullable; status and creation time are
/// not.
/// </summary>
public sealed record PrefacturaResumen(
    Guid Id,
    string? Folio,
    string? EmisorRfc,
    string? ReceptorRfc,
    string? ReceptorNombre,
    decimal Total,
    string? Moneda,
    string Estado,
    Guid? FacturaId,
    DateTime? EmailEnviadoUtc,
    DateTime CreadaUtc);
