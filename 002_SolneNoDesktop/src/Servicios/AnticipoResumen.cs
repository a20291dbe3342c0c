/*
 * Immutable records carry data between the client and its invoice services, and
 * ConceptoFrecuenteResumen's ToString formats the price with 0.##, so 12.50 shows as 12.5 and 3.00
 * as 3.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolneNo.Desktop.Servicios;

// --- Frecuentes ---
public sealed record ConceptoFrecuenteResumen(int Id, string ClaveProdServ, string ClaveUnidad, string Descripcion, decimal ValorUnitario, string? Iva, decimal? RetIsrTasa, decimal? RetIvaTasa, decimal? IepsTasa, decimal? IepsCuota, string? NoIdentificacion, string? Unidad, int VecesUsado, bool Activo) { public override string ToString() => $"{Descripcion} — ${ValorUnitario:0.##} ({ClaveProdServ})"; }

// --- Envío por correo ---
public sealed record EnviarFacturaRequest(string? Email = null);
/// <summary>
/// EnviarFacturaRequest's Email defaults to null, so this reply carries the destination address as
/// its own value.
/// </summary>
public sealed record EnviarFacturaResponse(string EmailDestino, DateTime EnviadoUtc);

// --- Anticipos ---
public sealed record AnticipoResumen(FacturaResumen Factura, decimal MontoOriginal, decimal MontoAplicado, decimal SaldoDisponible);
/// <summary>
/// Venta nests a complete sale request, so the amount to apply travels with it.
/// </summary>
public sealed record AplicarAnticipoRequest(decimal MontoAAplicar, EmitirFacturaRequest Venta);
/// <summary>
/// Errors and warnings come back as lists beside both invoice summaries and the remaining balance.
/// </summary>
public sealed record AplicarAnticipoResponse(FacturaResumen FacturaIngreso, FacturaResumen FacturaEgreso, decimal SaldoRestante, List<string> Errores, List<string> Advertencias);
