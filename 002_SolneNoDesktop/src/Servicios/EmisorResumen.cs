/*
 * Records for the bodies sent to invoice a pre-invoice, create an issuer and upload its
 * certificate and key as base64, plus the issuer summary read back.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Created with no arguments, this asks for e-mail delivery and leaves EmailEnvio null.
/// </summary>
public sealed record FacturarPrefacturaRequest(bool EnviarCorreo = true, string? EmailEnvio = null);
public sealed record CrearEmisorRequest(string Rfc, string Nombre, string RegimenFiscal, string LugarExpedicion, int? CuentaId = null);
public sealed record SubirCsdRequest(string CerBase64, string KeyBase64, string Password);

/// <summary>
/// Parameters after CsdPorVencer are optional and default to false, zero or null, except
/// DeduccionCiega, which defaults to true.
/// </summary>
public sealed record EmisorResumen(
    int Id, string Rfc, string Nombre, string RegimenFiscal, string LugarExpedicion,
    bool Activa, bool TieneCsd, string? CsdNoCertificado,
    DateTime? CsdVigenteHasta, bool CsdVencido, bool CsdPorVencer,
    bool TieneFiel = false, DateTime? FielVigenteHasta = null, bool FielVencida = false, bool FielPorVencer = false,
    decimal? CoeficienteUtilidad = null, decimal PerdidasFiscalesPendientes = 0m, decimal PtuPagada = 0m,
    bool DeduccionCiega = true, decimal PredialAnual = 0m,
    int CuentaId = 0, string? CuentaNombre = null)
{
    /// <summary>
    /// Display text puts the RFC in parentheses after the name, so Nombre "Tienda" and Rfc "ABC"
    /// give "Tienda (ABC)".
    /// </summary>
    public override string ToString() => $"{Nombre} ({Rfc})";
}
