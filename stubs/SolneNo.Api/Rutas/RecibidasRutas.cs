/*
 * Parte del stand-in del web API de facturación: CFDI recibidos: solicitudes de descarga, verificación automática, deducibles, pagos y estado SAT.
 * La descarga y el estado SAT los da DescargaSatSimulada; verificar guarda cada CFDI nuevo (un UUID
 * una sola vez) leído con SolneNo.Core. VerificadorRecibidas verifica solo las solicitudes
 * pendientes al intervalo configurado mientras la verificación automática está encendida.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class RecibidasRutas
{
    internal const string Terminada = "Terminada";

    public static void Servicios(IServiceCollection servicios, IConfiguration cfg)
    {
        servicios.AddSingleton(new DescargaSatSimulada(cfg["Recibidas:Carpeta"] ?? "recibidas"));
        servicios.AddHostedService<VerificadorRecibidas>();
    }

    public static void MapRecibidas(this WebApplication app)
    {
        var g = app.MapGroup("/api/recibidas").ConSesion();

        g.MapPost("/solicitudes", async (SolicitudDescargaRequest req, FacturaDbContext db) =>
        {
            var e = await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Id == req.EmpresaId);
            if (e is null) return Respuestas.Error("Empresa no encontrada.", 404);
            // El SAT exige la e.firma vigente de quien pide la descarga.
            if (e.FielCer is null || e.FielVigenteHasta is not { } vigencia || vigencia < DateTime.Now)
                return Respuestas.Error($"{e.Rfc} no tiene e.firma vigente; súbela para descargar sus CFDI.");
            if (req.Hasta < req.Desde) return Respuestas.Error("Revisa el rango de fechas.");
            var s = new SolicitudDescargaSat
            {
                CuentaId = e.CuentaId, IdSolicitudSat = Guid.NewGuid().ToString(), RfcSolicitante = e.Rfc,
                Desde = req.Desde.Date, Hasta = req.Hasta.Date, Estado = "Aceptada",
            };
            db.SolicitudesDescargaSat.Add(s);
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(s));
        });

        g.MapGet("/solicitudes", async (FacturaDbContext db) =>
            (await db.SolicitudesDescargaSat.OrderByDescending(s => s.CreadaUtc).ToListAsync()).Select(Resumen));

        g.MapPost("/solicitudes/{id:guid}/verificar", async (Guid id, FacturaDbContext db, DescargaSatSimulada sat) =>
        {
            var s = await db.SolicitudesDescargaSat.FirstOrDefaultAsync(x => x.Id == id);
            if (s is null) return Respuestas.Error("Solicitud no encontrada.", 404);
            await Verificar(s, db, sat);
            return Results.Ok(Resumen(s));
        });

        g.MapGet("/configuracion", async (FacturaDbContext db) => Resumen(await Configuracion(db)));

        g.MapPut("/configuracion", async (ConfigRecibidasRequest req, FacturaDbContext db) =>
        {
            if (req.IntervaloMinutos is < 1 or > 1440) return Respuestas.Error("El intervalo va de 1 a 1440 minutos.");
            var c = await Configuracion(db);
            c.VerificacionAutomatica = req.VerificacionAutomatica;
            c.IntervaloMinutos = req.IntervaloMinutos;
            c.ActualizadoUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(c));
        }).SoloAdmin();

        g.MapGet("", async (FacturaDbContext db, int? cuantas, string? q, string? receptorRfc) =>
        {
            var consulta = db.FacturasRecibidas.AsQueryable();
            if (!string.IsNullOrEmpty(receptorRfc)) consulta = consulta.Where(f => f.ReceptorRfc == receptorRfc);
            if (!string.IsNullOrEmpty(q))
                consulta = consulta.Where(f => EF.Functions.Like(f.EmisorRfc, $"%{q}%") || EF.Functions.Like(f.EmisorNombre, $"%{q}%")
                    || EF.Functions.Like(f.Uuid, $"%{q}%") || EF.Functions.Like(f.PrimerConcepto, $"%{q}%"));
            return (await consulta.OrderByDescending(f => f.Fecha).Take(cuantas ?? 200).ToListAsync()).Select(Resumen);
        });

        g.MapGet("/{id:guid}/xml", async (Guid id, FacturaDbContext db) =>
            await db.FacturasRecibidas.FirstOrDefaultAsync(x => x.Id == id) is { } f
                ? Results.File(Encoding.UTF8.GetBytes(f.Xml), "application/xml", f.Uuid + ".xml")
                : Respuestas.Error("CFDI no encontrado.", 404));

        g.MapPost("/{id:guid}/deducible", (Guid id, bool deducible, FacturaDbContext db) =>
            Cambiar(id, db, f => f.Deducible = deducible));

        // Sin fecha el gasto cuenta en su mes de emisión.
        g.MapPost("/{id:guid}/pago", (Guid id, PagoRecibidaRequest req, FacturaDbContext db) =>
            Cambiar(id, db, f => f.FechaPagoUtc = req.Fecha?.ToUniversalTime()));

        g.MapPost("/{id:guid}/verificar-sat", async (Guid id, FacturaDbContext db, DescargaSatSimulada sat) =>
        {
            var f = await db.FacturasRecibidas.FirstOrDefaultAsync(x => x.Id == id);
            if (f is null) return Respuestas.Error("CFDI no encontrado.", 404);
            f.EstadoSat = sat.Estado(f.Uuid);
            f.UltimaConsultaSatUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(new EstadoSatResultado(f.EstadoSat, "", "", f.UltimaConsultaSatUtc.Value));
        });
    }

    /// <summary>Cuerpo de CrearSolicitudDescargaAsync: new { desde, hasta, empresaId }.</summary>
    public sealed record SolicitudDescargaRequest(DateTime Desde, DateTime Hasta, int? EmpresaId);

    public sealed record PagoRecibidaRequest(DateTime? Fecha);

    public sealed record ConfigRecibidasRequest(bool VerificacionAutomatica, int IntervaloMinutos);

    /// <summary>
    /// Pregunta al SAT por la solicitud: la primera vez que termina descarga sus CFDI y guarda los
    /// que aún no están (por UUID, en cualquier cuenta); una ya terminada queda como está.
    /// </summary>
    public static async Task Verificar(SolicitudDescargaSat s, FacturaDbContext db, DescargaSatSimulada sat)
    {
        s.UltimaVerificacionUtc = DateTime.UtcNow;
        if (s.Estado != Terminada)
        {
            try
            {
                var cfdis = sat.Descargar(s.RfcSolicitante, s.Desde, s.Hasta);
                var uuids = cfdis.Select(c => c.Timbre.Uuid).ToList();
                var guardados = await db.FacturasRecibidas.IgnoreQueryFilters().Where(f => uuids.Contains(f.Uuid)).Select(f => f.Uuid).ToListAsync();
                var nuevos = cfdis.Where(c => !guardados.Contains(c.Timbre.Uuid)).DistinctBy(c => c.Timbre.Uuid).ToList();
                db.FacturasRecibidas.AddRange(nuevos.Select(c => Recibida(c, s.CuentaId)));
                s.Estado = Terminada;
                s.MensajeError = null;
                s.Paquetes = cfdis.Count > 0 ? 1 : 0;
                s.FacturasEncontradas = cfdis.Count;
                s.FacturasGuardadas = nuevos.Count;
                s.DescargadaUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // Un XML ilegible deja la solicitud pendiente con el motivo.
                s.MensajeError = ex.Message;
            }
        }
        await db.SaveChangesAsync();
    }

    private static FacturaRecibida Recibida(DescargaSatSimulada.CfdiDescargado c, int cuentaId)
    {
        var x = c.Comprobante;
        return new FacturaRecibida
        {
            CuentaId = cuentaId, Uuid = c.Timbre.Uuid,
            EmisorRfc = x.Emisor.Rfc, EmisorNombre = x.Emisor.Nombre, ReceptorRfc = x.Receptor.Rfc,
            Tipo = x.TipoDeComprobante, Version = x.Version, Fecha = x.Fecha,
            SubTotal = x.SubTotal, Total = x.Total,
            IvaTrasladado = x.Impuestos?.Traslados.Where(t => t.Impuesto == "002").Sum(t => t.Importe ?? 0m) ?? 0m,
            IvaRetenido = x.Impuestos?.Retenciones.Where(r => r.Impuesto == "002").Sum(r => r.Importe) ?? 0m,
            Moneda = x.Moneda, TipoCambio = x.TipoCambio, MetodoPago = x.MetodoPago ?? "", FormaPago = x.FormaPago, UsoCfdi = x.Receptor.UsoCfdi,
            PrimerConcepto = x.Conceptos.FirstOrDefault()?.Descripcion ?? "",
            EstadoSat = "Vigente", Xml = c.Xml,
        };
    }

    private static async Task<IResult> Cambiar(Guid id, FacturaDbContext db, Action<FacturaRecibida> cambio)
    {
        var f = await db.FacturasRecibidas.FirstOrDefaultAsync(x => x.Id == id);
        if (f is null) return Respuestas.Error("CFDI no encontrado.", 404);
        cambio(f);
        await db.SaveChangesAsync();
        return Results.Ok(Resumen(f));
    }

    /// <summary>La única fila de configuración; se crea con sus valores por omisión.</summary>
    private static async Task<ConfiguracionRecibidas> Configuracion(FacturaDbContext db)
    {
        if (await db.ConfiguracionesRecibidas.FirstOrDefaultAsync() is { } c) return c;
        c = new ConfiguracionRecibidas();
        db.ConfiguracionesRecibidas.Add(c);
        await db.SaveChangesAsync();
        return c;
    }

    private static SolicitudDescargaResumen Resumen(SolicitudDescargaSat s) =>
        new(s.Id, s.IdSolicitudSat, s.Desde, s.Hasta, s.Estado, s.MensajeError, s.Paquetes, s.FacturasEncontradas,
            s.FacturasGuardadas, s.CreadaUtc, s.UltimaVerificacionUtc, s.DescargadaUtc, s.RfcSolicitante);

    private static ConfigRecibidasResponse Resumen(ConfiguracionRecibidas c) =>
        new(c.VerificacionAutomatica, c.IntervaloMinutos, c.ActualizadoUtc);

    private static FacturaRecibidaResumen Resumen(FacturaRecibida f) =>
        new(f.Id, f.Uuid, f.EmisorRfc, f.EmisorNombre, f.Tipo, f.Version, f.Fecha, f.SubTotal, f.Total, f.Moneda,
            f.MetodoPago, f.UsoCfdi, f.PrimerConcepto, f.EstadoSat, f.UltimaConsultaSatUtc, f.DescargadaUtc,
            f.ReceptorRfc, f.Deducible, f.FechaPagoUtc);
}

/// <summary>
/// Verificación automática: mientras está encendida, cada intervalo verifica las solicitudes
/// pendientes de todas las cuentas (sin petición el contexto no filtra por cuenta).
/// </summary>
public sealed class VerificadorRecibidas(IServiceScopeFactory scopes, DescargaSatSimulada sat) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var ultima = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            using (var scope = scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<FacturaDbContext>();
                var c = await db.ConfiguracionesRecibidas.AsNoTracking().FirstOrDefaultAsync(ct);
                if (c is { VerificacionAutomatica: true } && DateTime.UtcNow - ultima >= TimeSpan.FromMinutes(c.IntervaloMinutos))
                {
                    ultima = DateTime.UtcNow;
                    foreach (var s in await db.SolicitudesDescargaSat.Where(s => s.Estado != RecibidasRutas.Terminada).ToListAsync(ct))
                        await RecibidasRutas.Verificar(s, db, sat);
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }
}
