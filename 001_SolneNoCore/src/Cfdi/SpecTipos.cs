using System.Collections.Generic;

namespace SolneNo.Core.Cfdi;

/// <summary>Especificación de un impuesto (traslado o retención) a nivel concepto.</summary>
public sealed record ImpuestoSpec(bool EsRetencion, string Impuesto, string TipoFactor, decimal? TasaOCuota);

/// <summary>
/// Tercero por concepto (terceros a cuenta de terceros).
/// </summary>
public sealed record TerceroSpec(string Rfc, string Nombre, string RegimenFiscal, string CodigoPostal);

/// <summary>Especificación de un concepto (línea) de la factura.</summary>
public sealed record ConceptoSpec(
    string ClaveProdServ, decimal Cantidad, string ClaveUnidad, string Descripcion,
    decimal ValorUnitario, decimal? Descuento, string? CuentaPredial,
    IReadOnlyList<ImpuestoSpec> Impuestos, string? ObjetoImp = null,
    string? NoIdentificacion = null, string? Unidad = null, TerceroSpec? Tercero = null);
