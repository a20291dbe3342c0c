/*
 * Immutable records that carry received-invoice summaries, tax-settings and payment requests, and
 * the result of issuing an invoice.
 */
namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Trailing parameters are optional: when omitted, ReceptorRfc is empty, Deducible is true and
/// FechaPagoUtc is null.
/// </summary>
public sealed record FacturaRecibidaResumen(
    Guid Id,
    string Uuid,
    string EmisorRfc,
    string EmisorNombre,
    string Tipo,
    string Version,
    DateTime Fecha,
    decimal SubTotal,
    decimal Total,
    string Moneda,
    string MetodoPago,
    string UsoCfdi,
    string PrimerConcepto,
    string EstadoSat,
    DateTime? UltimaConsultaSatUtc,
    DateTime DescargadaUtc,
    string ReceptorRfc = "",
    bool Deducible = true,
    DateTime? FechaPagoUtc = null);

/// <summary>
/// Only CoeficienteUtilidad may be null; the other amounts and the flag always hold a value.
/// </summary>
public sealed record ConfigFiscalEmisorRequest(
    decimal? CoeficienteUtilidad,
    decimal PerdidasFiscalesPendientes,
    decimal PtuPagada,
    bool DeduccionCiega,
    decimal PredialAnual);

/// <summary>
/// Calling new MarcarCobroRequest() yields a null date, FormaPago "03" and a null reference.
/// </summary>
public sealed record MarcarCobroRequest(
    DateTime? Fecha = null,
    string FormaPago = "03",
    string? Referencia = null);

/// <summary>
/// The error and warning lists stay mutable even though the record's properties are init-only.
/// </summary>
public sealed record EmitirFacturaResponse(
    FacturaResumen Factura,
    string Xml,
    List<string> Errores,
    List<string> Advertencias);
