/*
 * What a stamping provider is asked and answers: the stamp of a sealed CFDI and the cancellation
 * of a stamped one.
 */
namespace SolneNo.Core.Timbrado;

/// <summary>Respuesta del PAC al timbrar: el XML timbrado y su UUID, o los errores.</summary>
public sealed record ResultadoTimbrado(bool Exitoso, string? XmlTimbrado, string? Uuid, IReadOnlyList<string> Errores);

/// <summary>Cancelación de un CFDI: motivo "01" a "04"; el 01 lleva el folio (UUID) que lo sustituye.</summary>
public sealed record SolicitudCancelacion(
    string Uuid, string RfcEmisor, string RfcReceptor, decimal Total, string Motivo, string? FolioSustitucion = null);

/// <summary>Respuesta de cancelación: estado final, acuse y, si falló, el error.</summary>
public sealed record ResultadoCancelacion(string Estado, string? Acuse, string? Error);
