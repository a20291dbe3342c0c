using System;
using System.Collections.Generic;

namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Request de cancelación.
/// </summary>
public sealed record CancelarFacturaRequest(
    string Motivo,
    string? FolioSustitucion = null);

/// <summary>
/// Respuesta de cancelación: estado final e identificador del acuse.
/// </summary>
public sealed record CancelarFacturaResponse(
    string Estado,
    string? Acuse,
    string? Error,
    string? Aviso = null);

/// <summary>
/// Request de nota de crédito.
/// </summary>
public sealed record NotaCreditoRequest(
    List<ConceptoRequest>? Conceptos = null,
    decimal? Monto = null,
    string? Descripcion = null,
    string FormaPago = "03",
    decimal? TipoCambio = null);

/// <summary>
/// Request de pago.
/// </summary>
public sealed record RegistrarPagoRequest(
    decimal Monto,
    string FormaDePagoP = "03",
    DateTime? FechaPago = null,
    decimal? TipoCambio = null);

/// <summary>Respuesta de pago que trae el resumen y errores.</summary>
public sealed record PagoResponse(
    FacturaResumen Pago,
    string Xml,
    List<string> Errores,
    List<string> Advertencias,
    decimal SaldoInsoluto,
    int NumParcialidad);

/// <summary>Request para crear anticipo.</summary>
public sealed record CrearAnticipoRequest(
    ReceptorRequest Receptor,
    decimal Monto,
    string FormaPago = "03",
    string? Descripcion = null,
    int? EmpresaId = null,
    string Iva = "16");
