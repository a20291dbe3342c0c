/*
 * Declares three immutable positional records with value equality and no behavior of their own, so
 * consumers only read or compare their properties.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolneNo.Desktop.Servicios;

/// <summary>
/// The last six parameters default to null, so a constructor call passing only the first twenty
/// arguments still compiles.
/// </summary>
public sealed record FacturaResumen(
    Guid Id,
    string Tipo,
    string Serie,
    string Folio,
    string ReceptorRfc,
    string ReceptorNombre,
    decimal SubTotal,
    decimal Total,
    string Estado,
    string Uuid,
    DateTime FechaEmision,
    bool TimbradoSimulado,
    string? MotivoCancelacion,
    DateTime? FechaCancelacionUtc,
    decimal? MontoPago,
    Guid? FacturaRelacionadaId,
    string? MetodoPago,
    string EstadoCobranza,
    bool AlertaCobranza,
    string Moneda,
    string? EstadoSat = null,
    DateTime? UltimaConsultaSatUtc = null,
    string? FolioSustitucion = null,
    string? CreadaPor = null,
    string? CanceladaPor = null,
    string? CobradaPor = null);

/// <summary>
/// EsCancelable and EstatusCancelacion are plain strings rather than booleans or enums, so any
/// value is kept as given.
/// </summary>
public sealed record EstadoSatResultado(
    string Estado,
    string EsCancelable,
    string EstatusCancelacion,
    DateTime ConsultadoUtc);

/// <summary>
/// Id is an int, unlike the Guid identifier of FacturaResumen.
/// </summary>
public sealed record MovimientoTimbresResumen(
    int Id,
    string Tipo,
    int Cantidad,
    string Nota,
    DateTime CreadoUtc);
