/*
 * Parte del stand-in del web API de facturación: emisión de facturas (y factura global), consulta, XML, PDF, correo, reintento de timbrado y estado SAT.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SolneNo.Core.Cfdi;
using SolneNo.Core.Timbrado;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class FacturasRutas
{
    public static void Servicios(IServiceCollection servicios, IConfiguration cfg)
    {
        servicios.AddSingleton<PacSimulado>();
        servicios.AddSingleton<ITimbradoProvider>(sp => sp.GetRequiredService<PacSimulado>());
        servicios.AddScoped<Emision>();
    }

    public static void MapFacturas(this WebApplication app)
    {
        var facturas = app.MapGroup("/api/facturas").ConSesion();

        facturas.MapGet("", async (FacturaDbContext db, Emision emision, int cuantas = 100, string? q = null, string? tipo = null,
            string? estado = null, DateTime? desde = null, DateTime? hasta = null) =>
        {
            var consulta = db.FacturasEmitidas.AsQueryable();
            if (!string.IsNullOrWhiteSpace(q))
            {
                var patron = $"%{q.Trim()}%";
                consulta = consulta.Where(f => EF.Functions.Like(f.ReceptorRfc, patron) || EF.Functions.Like(f.ReceptorNombre, patron)
                    || EF.Functions.Like(f.Serie + "-" + f.Folio, patron) || EF.Functions.Like(f.Uuid!, patron));
            }
            if (!string.IsNullOrEmpty(tipo)) consulta = consulta.Where(f => f.Tipo == tipo);
            if (!string.IsNullOrEmpty(estado))
            {
                if (!Enum.TryParse<EstadoFactura>(estado, out var e)) return Respuestas.Error($"Estado desconocido '{estado}'.");
                consulta = consulta.Where(f => f.Estado == e);
            }
            if (desde is { } d) consulta = consulta.Where(f => f.FechaEmision >= d.Date);
            if (hasta is { } h) consulta = consulta.Where(f => f.FechaEmision < h.Date.AddDays(1));
            var lista = await consulta.OrderByDescending(f => f.FechaEmision).Take(cuantas).ToListAsync();
            return Results.Ok(emision.Resumenes(lista));
        });

        facturas.MapPost("", async (EmitirFacturaRequest req, FacturaDbContext db, Emision emision) =>
        {
            var (empresa, comprobante, error) = await emision.ArmarAsync(req);
            if (comprobante is null) return Respuestas.Error(error!);
            FacturaEmitida? sustituida = null;
            if (req.SustituyeA is Guid idSustituida)
            {
                sustituida = await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == idSustituida);
                if (sustituida?.Uuid is null) return Respuestas.Error("La factura a sustituir no existe o no está timbrada.");
            }
            // La sustitución relaciona el CFDI anterior con el tipo 04; la de una factura global conserva su InformacionGlobal.
            if (sustituida is not null)
            {
                comprobante.CfdiRelacionados.Add(new CfdiRelacionados { TipoRelacion = "04", Relacionados = [new CfdiRelacionado { Uuid = sustituida.Uuid! }] });
                comprobante.InformacionGlobal = CfdiXmlSerializer.Deserializar(sustituida.Xml).InformacionGlobal;
            }

            // Al timbrarse, Emision cancela la anterior (motivo 01).
            var r = await emision.SellarTimbrarYGuardarAsync(empresa!, comprobante, new FacturaEmitida { FacturaRelacionadaId = sustituida?.Id });
            if (r.Factura is { Uuid: not null } factura)
            {
                // Los conceptos frecuentes usados suben en la lista.
                var descripciones = req.Conceptos.Select(c => c.Descripcion.Trim()).ToList();
                foreach (var frecuente in await db.ConceptosFrecuentes.Where(c => c.CuentaId == factura.CuentaId && descripciones.Contains(c.Descripcion)).ToListAsync())
                    frecuente.VecesUsado++;
                await db.SaveChangesAsync();
                await emision.EnviarSiSePideAsync(r, req);
            }
            return emision.Responder(r);
        });

        facturas.MapPost("/global", async (EmitirFacturaGlobalRequest req, Emision emision) =>
        {
            var (empresa, error) = await emision.EmpresaParaEmitirAsync(req.EmpresaId);
            if (empresa is null) return Respuestas.Error(error!);
            if (req.Tickets is not { Count: > 0 }) return Respuestas.Error("Agrega al menos un ticket.");
            Comprobante comprobante;
            try
            {
                // Un concepto por ticket contra el público en general, pagada en una exhibición.
                comprobante = new Comprobante
                {
                    Serie = req.Serie,
                    FormaPago = req.FormaPago,
                    MetodoPago = "PUE",
                    InformacionGlobal = FacturaGlobal.Crear(req.Periodicidad, req.Meses, req.Anio, empresa.RegimenFiscal),
                    Receptor = FacturaGlobal.CrearReceptor(empresa.LugarExpedicion),
                };
                ConstructorComprobante.AgregarConceptos(comprobante, req.Tickets.Select(t => FacturaGlobal.ConceptoDeTicket(t.Folio, t.Total, t.Iva)));
            }
            catch (InvalidOperationException ex) { return Respuestas.Error(ex.Message); }
            return emision.Responder(await emision.SellarTimbrarYGuardarAsync(empresa, comprobante, new FacturaEmitida()));
        });

        facturas.MapPost("/{id:guid}/timbrar", async (Guid id, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return NoEncontrada();
            if (f.Estado != EstadoFactura.Sellada) return Respuestas.Error($"{Emision.Etiqueta(f)} ya está timbrada.");
            var advertencias = await emision.TimbrarAsync(f);
            return Results.Ok(new EmitirFacturaResponse(emision.Resumen(f), f.Xml, [], advertencias));
        });

        facturas.MapGet("/{id:guid}/xml", async (Guid id, FacturaDbContext db) =>
            await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is { } f
                ? Results.File(Encoding.UTF8.GetBytes(f.Xml), "application/xml", Emision.Etiqueta(f) + ".xml")
                : NoEncontrada());

        facturas.MapGet("/{id:guid}/pdf", async (Guid id, FacturaDbContext db) =>
            await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is { } f
                ? Results.File(Emision.Pdf(f), "application/pdf", Emision.Etiqueta(f) + ".pdf")
                : NoEncontrada());

        facturas.MapGet("/{id:guid}/borrador", async (Guid id, FacturaDbContext db) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return NoEncontrada();
            var empresa = await db.EmpresasEmisoras.FirstOrDefaultAsync(e => e.Rfc == f.EmisorRfc);
            return Results.Ok(Borrador(f, empresa?.Id));
        });

        facturas.MapPost("/{id:guid}/verificar-sat", async (Guid id, FacturaDbContext db, PacSimulado pac) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return NoEncontrada();
            if (f.Uuid is null) return Respuestas.Error($"{Emision.Etiqueta(f)} no está timbrada: el SAT no la conoce.");
            var estado = await pac.ConsultarEstadoAsync(f.Uuid);
            f.EstadoSat = estado.Estado;
            f.UltimaConsultaSatUtc = estado.ConsultadoUtc;
            await db.SaveChangesAsync();
            return Results.Ok(estado);
        });

        facturas.MapPost("/{id:guid}/enviar", async (Guid id, EnviarFacturaRequest req, FacturaDbContext db, Emision emision) =>
        {
            if (await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Id == id) is not { } f) return NoEncontrada();
            var (enviado, error) = await emision.EnviarAsync(f, req.Email);
            return error is null ? Results.Ok(enviado) : Respuestas.Error(error);
        });
    }

    internal static IResult NoEncontrada() => Respuestas.Error("Factura no encontrada.", 404);

    /// <summary>
    /// El CFDI guardado leído de vuelta como petición de emisión que lo sustituye: receptor,
    /// encabezado y conceptos con sus claves de IVA, retenciones, IEPS, descuento, predial y tercero.
    /// </summary>
    private static EmitirFacturaRequest Borrador(FacturaEmitida f, int? empresaId)
    {
        var c = CfdiXmlSerializer.Deserializar(f.Xml);
        var r = c.Receptor;
        var extranjero = r.ResidenciaFiscal is not null;
        var receptor = new ReceptorRequest(r.Rfc, r.Nombre, extranjero ? "" : r.DomicilioFiscalReceptor, r.RegimenFiscalReceptor, r.UsoCfdi,
            r.ResidenciaFiscal, r.NumRegIdTrib);
        var conceptos = c.Conceptos.Select(x =>
        {
            var traslados = x.Impuestos?.Traslados ?? [];
            var retenciones = x.Impuestos?.Retenciones ?? [];
            var iva = traslados.FirstOrDefault(t => t.Impuesto == "002");
            decimal? Retencion(string impuesto) => retenciones.FirstOrDefault(t => t.Impuesto == impuesto)?.TasaOCuota;
            return new ConceptoRequest(x.ClaveProdServ, x.Cantidad, x.ClaveUnidad, x.Descripcion, x.ValorUnitario,
                iva is not null,
                iva is null ? "NO" : iva.TipoFactor == "Exento" ? "EX" : (iva.TasaOCuota * 100m)?.ToString("0"),
                Retencion("001"), Retencion("002"),
                traslados.FirstOrDefault(t => t.Impuesto == "003" && t.TipoFactor == "Tasa")?.TasaOCuota,
                traslados.FirstOrDefault(t => t.Impuesto == "003" && t.TipoFactor == "Cuota")?.TasaOCuota,
                Retencion("003"), x.Descuento, x.CuentaPredial?.Numero, x.NoIdentificacion, x.Unidad,
                x.ACuentaTerceros is { } t ? new TerceroRequest(t.RfcACuentaTercero, t.NombreACuentaTercero, t.RegimenFiscalACuentaTercero, t.DomicilioFiscalACuentaTercero) : null);
        }).ToList();
        return new EmitirFacturaRequest(f.Serie, c.FormaPago ?? "", c.MetodoPago ?? "PUE", receptor, conceptos, empresaId,
            c.Moneda, c.TipoCambio, c.CondicionesDePago, SustituyeA: f.Id);
    }
}
