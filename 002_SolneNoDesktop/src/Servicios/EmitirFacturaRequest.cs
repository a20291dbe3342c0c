using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolneNo.Desktop.Servicios;

/// <summary>Item de concepto para emitir factura.</summary>
public sealed record ConceptoRequest(
    string ClaveProdServ,
    decimal Cantidad,
    string ClaveUnidad,
    string Descripcion,
    decimal ValorUnitario,
    bool AplicaIva = true,
    string? Iva = null,
    decimal? RetIsrTasa = null,
    decimal? RetIvaTasa = null,
    decimal? IepsTasa = null,
    decimal? IepsCuota = null,
    decimal? RetIepsTasa = null,
    decimal? Descuento = null,
    string? CuentaPredial = null,
    string? NoIdentificacion = null,
    string? Unidad = null,
    TerceroRequest? Tercero = null);

/// <summary>Tercero a cuenta de terceros.</summary>
public sealed record TerceroRequest(
    string Rfc,
    string Nombre,
    string RegimenFiscal,
    string CodigoPostal);

/// <summary>Body para emitir factura.</summary>
public sealed record EmitirFacturaRequest(
    string Serie,
    string FormaPago,
    string MetodoPago,
    ReceptorRequest Receptor,
    List<ConceptoRequest> Conceptos,
    int? EmpresaId = null,
    string Moneda = "MXN",
    decimal? TipoCambio = null,
    string? CondicionesDePago = null,
    bool EnviarCorreo = false,
    string? EmailEnvio = null,
    Guid? SustituyeA = null);
