/*
 * Parte del stand-in del web API de facturación: cancelación, notas de crédito, complementos de pago, cobranza, anticipos y prefacturas.
 * Todo CFDI sale por el camino único de Emision (sellar, validar, timbrar y guardar).
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SolneNo.Core.Cfdi;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class OperacionesRutas
{
    /// <summary>Clave SAT de los conceptos de anticipo, de su aplicación y de las notas de crédito por monto.</summary>
    private const string ClaveServiciosFacturacion = "84111506";

    /// <summary>Las prefacturas guardan su EmitirFacturaRequest con los nombres que usa el escritorio.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapOperaciones(this WebApplication app)
    {
        var facturas = app.MapGroup("/api/facturas").ConSesion();

        facturas.MapPost("/{id:guid}/cancelar", async (Guid id, CancelarFacturaRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return FacturasRutas.NoEncontrada();
            if (f.Uuid is null || f.Estado == EstadoFactura.Cancelada) return Respuestas.Error($"{Emision.Etiqueta(f)} no está timbrada o ya está cancelada.");
            var folio = req.Motivo == "01" ? req.FolioSustitucion?.Trim() : null;
            if (req.Motivo == "01" && string.IsNullOrEmpty(folio)) return Respuestas.Error("El motivo 01 requiere el folio fiscal (UUID) del CFDI que la sustituye.");
            var r = await emision.CancelarAsync(f, req.Motivo, folio);
            // Si el PAC no la cancela, la cancelación queda rechazada y la factura sigue vigente.
            if (r.Estado != PacSimulado.Cancelada)
            {
                f.Estado = EstadoFactura.CancelacionRechazada;
                await db.SaveChangesAsync();
            }
            return Results.Ok(new CancelarFacturaResponse(f.Estado.ToString(), r.Acuse, r.Error,
                f.TimbradoSimulado ? "Cancelación simulada: sin validez fiscal." : null));
        }).SoloAdmin();

        facturas.MapPost("/{id:guid}/nota-credito", async (Guid id, NotaCreditoRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return FacturasRutas.NoEncontrada();
            if (f is not { Tipo: "I", Estado: EstadoFactura.Timbrada or EstadoFactura.CancelacionRechazada, Uuid: { } uuid })
                return Respuestas.Error($"{Emision.Etiqueta(f)} no es una factura de ingreso timbrada y vigente.");
            var original = CfdiXmlSerializer.Deserializar(f.Xml);
            // Las líneas dadas, o un concepto por el monto con el IVA de la factura.
            var conceptos = req.Conceptos is { Count: > 0 } ? req.Conceptos
                : req.Monto is > 0 ? [ConceptoConIva(req.Descripcion ?? $"Nota de crédito de {Emision.Etiqueta(f)}", req.Monto.Value, IvaDe(original))]
                : null;
            if (conceptos is null) return Respuestas.Error("Indica el monto o los conceptos de la nota de crédito.");
            var nota = new EmitirFacturaRequest("NC", req.FormaPago, "PUE", ReceptorDe(original, "G02"), conceptos,
                await EmpresaIdAsync(db, f), f.Moneda, req.TipoCambio);
            var (empresa, c, error) = await emision.ArmarAsync(nota, "E");
            if (c is null) return Respuestas.Error(error!);
            var saldo = await SaldoAsync(db, f);
            if (c.Total > saldo) return Respuestas.Error($"La nota de crédito ({c.Total:0.00}) excede el saldo de {Emision.Etiqueta(f)} ({saldo:0.00}).");
            Relacionar(c, "01", uuid);
            return emision.Responder(await emision.SellarTimbrarYGuardarAsync(empresa!, c, new FacturaEmitida { FacturaRelacionadaId = f.Id }));
        }).SoloAdmin();

        facturas.MapPost("/{id:guid}/pagos", async (Guid id, RegistrarPagoRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return FacturasRutas.NoEncontrada();
            if (f is not { Tipo: "I", MetodoPago: "PPD", Estado: EstadoFactura.Timbrada or EstadoFactura.CancelacionRechazada, Uuid: { } uuid })
                return Respuestas.Error($"{Emision.Etiqueta(f)} no es una factura PPD timbrada y vigente; solo esas llevan complemento de pago.");
            var saldo = await SaldoAsync(db, f);
            if (req.Monto <= 0 || req.Monto > saldo)
                return Respuestas.Error($"El pago ({req.Monto:0.00}) debe ser mayor a cero y no exceder el saldo de {Emision.Etiqueta(f)} ({saldo:0.00}).");
            var (empresa, error) = await emision.EmpresaParaEmitirAsync(await EmpresaIdAsync(db, f));
            if (empresa is null) return Respuestas.Error(error!);
            var parcialidad = await db.FacturasEmitidas.CountAsync(p => p.FacturaRelacionadaId == f.Id && p.Tipo == "P" && p.Estado != EstadoFactura.Cancelada) + 1;
            var original = CfdiXmlSerializer.Deserializar(f.Xml);
            // Los impuestos del documento son los de su propio CFDI; el REP los prorratea.
            var documento = new DocumentoPagado(uuid, f.Serie.Length > 0 ? f.Serie : null, f.Folio, saldo, req.Monto, parcialidad,
                Impuestos: ImpuestosDe(original), TotalDocumento: f.Total);
            Comprobante c;
            // El emisor y el folio los pone Emision.
            try { c = ComprobantePagoFactory.Crear(new Emisor(), original.Receptor, empresa.LugarExpedicion, req.FechaPago ?? DateTime.Now, req.FormaDePagoP, [documento], "P", null, f.Moneda, req.TipoCambio); }
            catch (InvalidOperationException ex) { return Respuestas.Error(ex.Message); }
            var r = await emision.SellarTimbrarYGuardarAsync(empresa, c, new FacturaEmitida { FacturaRelacionadaId = f.Id, MontoPago = req.Monto });
            return r.Factura is null ? Respuestas.Errores(r.Errores)
                : Results.Ok(new PagoResponse(emision.Resumen(r.Factura), r.Factura.Xml, r.Errores, r.Advertencias, saldo - req.Monto, parcialidad));
        }).SoloAdmin();

        facturas.MapPost("/{id:guid}/cobro", async (Guid id, MarcarCobroRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return FacturasRutas.NoEncontrada();
            f.FechaCobroUtc = req.Fecha ?? DateTime.UtcNow;
            f.FormaPagoCobro = req.FormaPago;
            f.ReferenciaCobro = req.Referencia;
            f.CobradaPor = db.UsuarioActual;
            await db.SaveChangesAsync();
            return Results.Ok(emision.Resumen(f));
        });

        var anticipos = app.MapGroup("/api/anticipos").ConSesion();

        anticipos.MapGet("", async (FacturaDbContext db, Emision emision) =>
        {
            var lista = await db.FacturasEmitidas.Where(f => f.EsAnticipo).OrderByDescending(f => f.FechaEmision).ToListAsync();
            var ids = lista.Select(f => f.Id).ToList();
            var aplicado = (await db.AplicacionesAnticipo.Where(a => ids.Contains(a.AnticipoFacturaId)).ToListAsync())
                .GroupBy(a => a.AnticipoFacturaId).ToDictionary(g => g.Key, g => g.Sum(a => a.Monto));
            return Results.Ok(lista.Zip(emision.Resumenes(lista), (f, resumen) =>
                new AnticipoResumen(resumen, f.Total, aplicado.GetValueOrDefault(f.Id), f.Total - aplicado.GetValueOrDefault(f.Id))));
        });

        // El anticipo: un ingreso por el monto recibido (IVA incluido) con el concepto del SAT para anticipos.
        anticipos.MapPost("", async (CrearAnticipoRequest req, Emision emision) =>
        {
            var anticipo = new EmitirFacturaRequest("ANT", req.FormaPago, "PUE", req.Receptor,
                [ConceptoConIva(req.Descripcion ?? "Anticipo del bien o servicio", req.Monto, req.Iva)], req.EmpresaId);
            var (empresa, c, error) = await emision.ArmarAsync(anticipo);
            return c is null ? Respuestas.Error(error!) : emision.Responder(await emision.SellarTimbrarYGuardarAsync(empresa!, c, new FacturaEmitida { EsAnticipo = true }));
        });

        // Aplicar: la venta relacionada 07 al anticipo y un egreso por lo aplicado relacionado 07 a la venta.
        anticipos.MapPost("/{id:guid}/aplicar", async (Guid id, AplicarAnticipoRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id && f.EsAnticipo) is not { } anticipo)
                return Respuestas.Error("Anticipo no encontrado.", 404);
            if (anticipo is not { Estado: EstadoFactura.Timbrada or EstadoFactura.CancelacionRechazada, Uuid: { } uuid })
                return Respuestas.Error($"El anticipo {Emision.Etiqueta(anticipo)} no está timbrado y vigente.");
            var saldo = anticipo.Total - (await db.AplicacionesAnticipo.Where(a => a.AnticipoFacturaId == id).Select(a => a.Monto).ToListAsync()).Sum();
            if (req.MontoAAplicar <= 0 || req.MontoAAplicar > saldo)
                return Respuestas.Error($"El monto a aplicar ({req.MontoAAplicar:0.00}) debe ser mayor a cero y no exceder el saldo del anticipo ({saldo:0.00}).");

            var cfdiAnticipo = CfdiXmlSerializer.Deserializar(anticipo.Xml);
            // La venta, sin receptor ni empresa, va al cliente y con la empresa del anticipo.
            var venta = req.Venta with
            {
                Receptor = req.Venta.Receptor ?? ReceptorDe(cfdiAnticipo, null),
                EmpresaId = req.Venta.EmpresaId ?? await EmpresaIdAsync(db, anticipo),
            };
            var (empresa, c, error) = await emision.ArmarAsync(venta);
            if (c is null) return Respuestas.Error(error!);
            Relacionar(c, "07", uuid);
            var ingreso = await emision.SellarTimbrarYGuardarAsync(empresa!, c, new FacturaEmitida { FacturaRelacionadaId = anticipo.Id });
            await emision.EnviarSiSePideAsync(ingreso, venta);
            if (ingreso.Factura is not { Uuid: { } uuidVenta } facturaVenta)
                return Respuestas.Errores(ingreso.Factura is null ? ingreso.Errores : ingreso.Advertencias);

            var aplicacion = new AplicacionAnticipo { AnticipoFacturaId = anticipo.Id, FacturaIngresoId = facturaVenta.Id, Monto = req.MontoAAplicar };
            db.AplicacionesAnticipo.Add(aplicacion);
            var (_, egreso, errorEgreso) = await emision.ArmarAsync(new EmitirFacturaRequest("NC", "30", "PUE", ReceptorDe(cfdiAnticipo, "G02"),
                [ConceptoConIva("Aplicación de anticipo", req.MontoAAplicar, IvaDe(cfdiAnticipo))], empresa!.Id, anticipo.Moneda, cfdiAnticipo.TipoCambio), "E");
            ResultadoEmision e;
            if (egreso is null) e = new(null, [errorEgreso!], []);
            else
            {
                // Lo aplicado es el total del egreso: el IVA por centavos puede no llegar al monto pedido.
                aplicacion.Monto = egreso.Total;
                Relacionar(egreso, "07", uuidVenta);
                e = await emision.SellarTimbrarYGuardarAsync(empresa, egreso, new FacturaEmitida { FacturaRelacionadaId = facturaVenta.Id });
            }
            aplicacion.FacturaEgresoId = e.Factura?.Id;
            await db.SaveChangesAsync();
            if (e.Factura is null)
                return Respuestas.Errores([$"La venta {Emision.Etiqueta(facturaVenta)} se emitió, pero el egreso del anticipo no:", .. e.Errores]);
            return Results.Ok(new AplicarAnticipoResponse(emision.Resumen(facturaVenta), emision.Resumen(e.Factura), saldo - aplicacion.Monto,
                [.. ingreso.Errores, .. e.Errores], [.. ingreso.Advertencias, .. e.Advertencias]));
        });

        var prefacturas = app.MapGroup("/api/prefacturas").ConSesion();

        prefacturas.MapGet("", async (FacturaDbContext db) =>
            Results.Ok((await db.Prefacturas.OrderByDescending(p => p.Folio).ToListAsync()).Select(Resumen)));

        // Sin sellar: se guarda la petición y los totales que da ConstructorComprobante.
        prefacturas.MapPost("", async (EmitirFacturaRequest req, FacturaDbContext db, Emision emision) =>
        {
            var (empresa, c, error) = await emision.ArmarAsync(req);
            if (c is null) return Respuestas.Error(error!);
            var p = new Prefactura
            {
                // Folio global, como la secuencia PrefacturaFolios del modelo.
                Folio = (await db.Prefacturas.IgnoreQueryFilters().MaxAsync(x => (long?)x.Folio) ?? 0) + 1,
                EmisorRfc = empresa!.Rfc,
                ReceptorRfc = c.Receptor.Rfc,
                ReceptorNombre = c.Receptor.Nombre,
                Total = c.Total,
                Moneda = c.Moneda,
                RequestJson = JsonSerializer.Serialize(req with { EmpresaId = empresa.Id }, Json),
                CreadaPor = db.UsuarioActual,
            };
            db.Prefacturas.Add(p);
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(p));
        });

        prefacturas.MapPost("/{id:guid}/enviar", async (Guid id, EnviarFacturaRequest req, FacturaDbContext db, Emision emision, Correo correo) =>
        {
            if (await db.Prefacturas.FirstOrDefaultAsync(p => p.Id == id) is not { } p) return PrefacturaNoEncontrada();
            var (para, error) = await emision.DestinoAsync(req.Email, p.CuentaId, p.ReceptorRfc);
            if (para is null) return Respuestas.Error(error!);
            correo.Enviar(para, $"Prefactura {Folio(p)} de {p.EmisorRfc}",
                $"Le enviamos para su revisión la prefactura {Folio(p)} por {p.Total:0.00} {p.Moneda}. No es un comprobante fiscal.",
                ($"Prefactura_{Folio(p)}.pdf", Pdf(p)));
            p.EmailEnviadoUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(new EnviarFacturaResponse(para, p.EmailEnviadoUtc.Value));
        });

        prefacturas.MapPost("/{id:guid}/facturar", async (Guid id, FacturarPrefacturaRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.Prefacturas.FirstOrDefaultAsync(p => p.Id == id) is not { } p) return PrefacturaNoEncontrada();
            if (p.Estado != EstadoPrefactura.Pendiente) return Respuestas.Error($"La prefactura {Folio(p)} está {p.Estado}; ya no se puede facturar.");
            var venta = JsonSerializer.Deserialize<EmitirFacturaRequest>(p.RequestJson, Json)! with { EnviarCorreo = req.EnviarCorreo, EmailEnvio = req.EmailEnvio };
            var (empresa, c, error) = await emision.ArmarAsync(venta);
            if (c is null) return Respuestas.Error(error!);
            var r = await emision.SellarTimbrarYGuardarAsync(empresa!, c, new FacturaEmitida());
            await emision.EnviarSiSePideAsync(r, venta);
            if (r.Factura is not null)
            {
                p.Estado = EstadoPrefactura.Facturada;
                p.FacturaId = r.Factura.Id;
                await db.SaveChangesAsync();
            }
            return emision.Responder(r);
        });

        prefacturas.MapPost("/{id:guid}/descartar", async (Guid id, FacturaDbContext db) =>
        {
            if (await db.Prefacturas.FirstOrDefaultAsync(p => p.Id == id) is not { } p) return PrefacturaNoEncontrada();
            p.Estado = EstadoPrefactura.Descartada;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(p));
        });

        prefacturas.MapGet("/{id:guid}/pdf", async (Guid id, FacturaDbContext db) =>
            await db.Prefacturas.FirstOrDefaultAsync(p => p.Id == id) is { } p
                ? Results.File(Pdf(p), "application/pdf", $"Prefactura_{Folio(p)}.pdf")
                : PrefacturaNoEncontrada());
    }

    private static IResult PrefacturaNoEncontrada() => Respuestas.Error("Prefactura no encontrada.", 404);

    private static void Relacionar(Comprobante c, string tipoRelacion, string uuid) =>
        c.CfdiRelacionados.Add(new CfdiRelacionados { TipoRelacion = tipoRelacion, Relacionados = [new CfdiRelacionado { Uuid = uuid }] });

    /// <summary>La empresa de la cuenta que emitió la factura (por su RFC).</summary>
    private static Task<int?> EmpresaIdAsync(FacturaDbContext db, FacturaEmitida f) =>
        db.EmpresasEmisoras.Where(e => e.Rfc == f.EmisorRfc).Select(e => (int?)e.Id).FirstOrDefaultAsync();

    /// <summary>Lo que queda de una factura: su total menos las notas de crédito y los pagos no cancelados que la relacionan.</summary>
    private static async Task<decimal> SaldoAsync(FacturaDbContext db, FacturaEmitida f) => f.Total -
        (await db.FacturasEmitidas.Where(x => x.FacturaRelacionadaId == f.Id && x.Estado != EstadoFactura.Cancelada && (x.Tipo == "E" || x.Tipo == "P"))
            .Select(x => x.Tipo == "P" ? x.MontoPago ?? 0 : x.Total).ToListAsync()).Sum();

    /// <summary>El receptor de un CFDI como petición, con otro uso (o el suyo con null).</summary>
    private static ReceptorRequest ReceptorDe(Comprobante c, string? usoCfdi) => new(c.Receptor.Rfc, c.Receptor.Nombre,
        c.Receptor.DomicilioFiscalReceptor, c.Receptor.RegimenFiscalReceptor, usoCfdi ?? c.Receptor.UsoCfdi, c.Receptor.ResidenciaFiscal, c.Receptor.NumRegIdTrib);

    /// <summary>Clave de IVA (16, 8, 0, EX o NO) del primer concepto de un CFDI, como la lleva ConceptoRequest.Iva.</summary>
    private static string IvaDe(Comprobante c) => c.Conceptos[0].Impuestos?.Traslados.FirstOrDefault(t => t.Impuesto == "002") switch
    {
        null => "NO",
        { TipoFactor: "Exento" } => "EX",
        var t => (t.TasaOCuota * 100m)?.ToString("0", CultureInfo.InvariantCulture) ?? "NO",
    };

    /// <summary>Un concepto por un monto con IVA incluido: valor unitario = monto ÷ (1 + tasa), a centavos.</summary>
    private static ConceptoRequest ConceptoConIva(string descripcion, decimal monto, string iva)
    {
        var tasa = decimal.TryParse(iva, CultureInfo.InvariantCulture, out var porcentaje) ? porcentaje / 100m : 0m;
        return new(ClaveServiciosFacturacion, 1, "ACT", descripcion, Math.Round(monto / (1 + tasa), 2, MidpointRounding.AwayFromZero), Iva: iva);
    }

    /// <summary>Traslados y retenciones de los conceptos de un CFDI, sumados por impuesto, tipo de factor y tasa.</summary>
    private static List<ImpuestoDocumento> ImpuestosDe(Comprobante c) => c.Conceptos.Where(x => x.Impuestos is not null)
        .SelectMany(x => x.Impuestos!.Traslados.Select(t => new ImpuestoDocumento(false, t.Impuesto, t.TipoFactor, t.TasaOCuota, t.Base, t.Importe))
            .Concat(x.Impuestos.Retenciones.Select(r => new ImpuestoDocumento(true, r.Impuesto, r.TipoFactor, r.TasaOCuota, r.Base, r.Importe))))
        .GroupBy(i => (i.EsRetencion, i.Impuesto, i.TipoFactor, i.TasaOCuota))
        .Select(g => new ImpuestoDocumento(g.Key.EsRetencion, g.Key.Impuesto, g.Key.TipoFactor, g.Key.TasaOCuota, g.Sum(i => i.Base),
            g.Key.TipoFactor == "Exento" ? null : g.Sum(i => i.Importe ?? 0)))
        .ToList();

    private static string Folio(Prefactura p) => $"PF-{p.Folio}";

    private static PrefacturaResumen Resumen(Prefactura p) => new(p.Id, Folio(p), p.EmisorRfc, p.ReceptorRfc, p.ReceptorNombre,
        p.Total, p.Moneda, p.Estado.ToString(), p.FacturaId, p.EmailEnviadoUtc, p.CreadaUtc);

    /// <summary>PDF de presentación de la prefactura: encabezado, conceptos de la petición y total; sin validez fiscal.</summary>
    private static byte[] Pdf(Prefactura p)
    {
        var req = JsonSerializer.Deserialize<EmitirFacturaRequest>(p.RequestJson, Json)!;
        var lineas = new List<string>
        {
            $"PREFACTURA {Folio(p)} - documento sin validez fiscal ({p.Estado})",
            $"Emisor RFC {p.EmisorRfc}",
            $"Receptor: {p.ReceptorNombre}  RFC {p.ReceptorRfc}",
            $"Creada {p.CreadaUtc:yyyy-MM-dd HH:mm} UTC  Forma de pago {req.FormaPago}  Método de pago {req.MetodoPago}",
            "",
            "Cantidad  Clave  Unidad  Descripción  Valor unitario",
        };
        lineas.AddRange(req.Conceptos.Select(c => $"{c.Cantidad:0.######}  {c.ClaveProdServ}  {c.ClaveUnidad}  {c.Descripcion}  {c.ValorUnitario:0.00####}"));
        lineas.Add("");
        lineas.Add($"Total {p.Total:0.00} {p.Moneda}");
        return PdfSimple.Crear(lineas);
    }
}
