/*
 * Parte del stand-in del web API de facturación: reportes de ventas, Excel y resúmenes fiscales (RESICO, papel de trabajo, DIOT).
 * Los reportes salen de los CFDI emitidos del periodo (las canceladas se cuentan aparte y no
 * suman). El resumen fiscal toma el ingreso como cobrado (PUE al emitir, PPD por sus pagos o su
 * cobro), el IVA acreditable de los recibidos deducibles en su mes de pago, y el ISR del motor de
 * SolneNo.Core que corresponde al régimen de la empresa (CalculadoraIsr.Metodo).
 */
using Microsoft.EntityFrameworkCore;
using MiniExcelLibs;
using SolneNo.Core.Cfdi;
using SolneNo.Core.Fiscal;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class ReportesRutas
{
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public static void MapReportes(this WebApplication app)
    {
        var r = app.MapGroup("/api/reportes").ConSesion();

        r.MapGet("/resumen", async (DateTime desde, DateTime hasta, string? emisorRfc, FacturaDbContext db) =>
            Resumen(await DelPeriodo(db, desde, hasta, emisorRfc), desde, hasta));

        r.MapGet("/por-cliente", async (DateTime desde, DateTime hasta, string? emisorRfc, FacturaDbContext db) =>
            PorCliente(await DelPeriodo(db, desde, hasta, emisorRfc)));

        r.MapGet("/por-mes", async (DateTime desde, DateTime hasta, string? emisorRfc, FacturaDbContext db) =>
            PorMes(await DelPeriodo(db, desde, hasta, emisorRfc)));

        r.MapGet("/excel", async (DateTime desde, DateTime hasta, string? emisorRfc, FacturaDbContext db) =>
        {
            var lista = await DelPeriodo(db, desde, hasta, emisorRfc);
            return Excel($"Reporte_{desde:yyyyMMdd}_{hasta:yyyyMMdd}.xlsx", new Dictionary<string, object>
            {
                ["Resumen"] = new[] { Resumen(lista, desde, hasta) },
                ["Por cliente"] = PorCliente(lista),
                ["Por mes"] = PorMes(lista),
            });
        });

        var f = app.MapGroup("/api/fiscal").ConSesion();

        f.MapGet("/emisores", async (int anio, FacturaDbContext db) =>
        {
            var lista = new List<ResumenFiscalEmisor>();
            foreach (var e in await db.EmpresasEmisoras.OrderBy(x => x.Rfc).ToListAsync())
            {
                var a = await Anual(db, e, anio);
                lista.Add(new ResumenFiscalEmisor(a.EmisorRfc, a.EmisorNombre, a.RegimenFiscal, a.EsResico, anio, a.IngresoAcumulado,
                    a.IsrACargoAcumulado, a.IvaACargoAcumulado, a.PorcentajeLimite, a.LimiteExcedido, a.AlertaProyeccionLimite,
                    a.MesesConCargoVencido, a.MetodoIsr, a.IsrSoportado));
            }
            return lista;
        });

        f.MapGet("/anual", async (string emisorRfc, int anio, FacturaDbContext db) =>
            await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Rfc == emisorRfc) is { } e
                ? Results.Ok(await Anual(db, e, anio))
                : Respuestas.Error("Empresa no encontrada.", 404));

        f.MapGet("/resico/papel-trabajo", async (string emisorRfc, int anio, FacturaDbContext db) =>
        {
            if (await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Rfc == emisorRfc) is not { } e)
                return Respuestas.Error("Empresa no encontrada.", 404);
            var a = await Anual(db, e, anio);
            var resumen = new (string Concepto, object Valor)[]
            {
                ("Emisor", $"{a.EmisorRfc} {a.EmisorNombre}"), ("Régimen", a.RegimenFiscal), ("Método", a.MetodoDescripcion),
                ("Ingreso acumulado", a.IngresoAcumulado), ("Deducciones", a.DeduccionesAcumuladas),
                ("ISR determinado", a.IsrCausadoAcumulado), ("Retención ISR", a.RetencionIsrAcumulada), ("ISR a cargo", a.IsrACargoAcumulado),
                ("IVA cobrado", a.IvaCobradoAcumulado), ("IVA acreditable", a.IvaAcreditableAcumulado), ("IVA a cargo", a.IvaACargoAcumulado),
                ("Límite anual", a.LimiteAnual), ("Proyección anual", a.IngresoProyectadoAnual),
            };
            return Excel($"PapelTrabajo_ISR_{a.EmisorRfc}_{anio}.xlsx", new Dictionary<string, object>
            {
                ["Resumen"] = resumen.Select(x => new { x.Concepto, x.Valor }).ToList(),
                ["Meses"] = a.Meses,
            });
        });

        f.MapGet("/diot/excel", async (string emisorRfc, int anio, int mes, FacturaDbContext db) =>
        {
            var gastos = Gastos(await db.FacturasRecibidas.Where(x => x.ReceptorRfc == emisorRfc && x.Deducible).ToListAsync(), anio, mes);
            // Un renglón por proveedor; el RFC genérico extranjero es tercero extranjero (05), los demás nacionales (04).
            var renglones = gastos.GroupBy(x => x.EmisorRfc).Select(g => new DiotRenglon(g.Key, g.First().EmisorNombre,
                g.Key == "XEXX010101000" ? "05" : "04", "85", g.Count(), g.Sum(x => Pesos(x.SubTotal, x.TipoCambio)),
                g.Sum(x => Pesos(x.IvaTrasladado, x.TipoCambio)), g.Sum(x => Pesos(x.IvaRetenido, x.TipoCambio)))).OrderBy(x => x.ProveedorRfc).ToList();
            return Excel($"DIOT_{emisorRfc}_{anio}-{mes:00}.xlsx", new Dictionary<string, object> { ["DIOT"] = renglones });
        });
    }

    private static IResult Excel(string nombre, Dictionary<string, object> hojas)
    {
        using var memoria = new MemoryStream();
        memoria.SaveAs(hojas);
        return Results.File(memoria.ToArray(), Xlsx, nombre);
    }

    /// <summary>Ingresos y notas de crédito emitidos entre desde y hasta (días completos).</summary>
    private static Task<List<FacturaEmitida>> DelPeriodo(FacturaDbContext db, DateTime desde, DateTime hasta, string? emisorRfc)
    {
        var inicio = desde.Date;
        var fin = hasta.Date.AddDays(1);
        return db.FacturasEmitidas.Where(x => (x.Tipo == "I" || x.Tipo == "E") && x.FechaEmision >= inicio && x.FechaEmision < fin
            && (string.IsNullOrEmpty(emisorRfc) || x.EmisorRfc == emisorRfc)).ToListAsync();
    }

    private static ReporteResumen Resumen(List<FacturaEmitida> lista, DateTime desde, DateTime hasta)
    {
        var ingresos = lista.Where(x => x.Tipo == "I" && x.Estado != EstadoFactura.Cancelada).ToList();
        var notas = lista.Where(x => x.Tipo == "E" && x.Estado != EstadoFactura.Cancelada).ToList();
        decimal Suma(List<FacturaEmitida> l, Func<FacturaEmitida, decimal> importe) => l.Sum(x => Pesos(importe(x), x.TipoCambio));
        return new ReporteResumen(desde.Date, hasta.Date, ingresos.Count, notas.Count, lista.Count(x => x.Estado == EstadoFactura.Cancelada),
            Suma(ingresos, x => x.SubTotal), Suma(ingresos, x => x.Descuento), Suma(ingresos, x => x.ImpuestosTrasladados),
            Suma(ingresos, x => x.ImpuestosRetenidos), Suma(ingresos, x => x.Total), Suma(notas, x => x.Total),
            Suma(ingresos, x => x.Total) - Suma(notas, x => x.Total));
    }

    private static List<ReporteRenglon> PorCliente(List<FacturaEmitida> lista) =>
        Renglones(lista, x => x.ReceptorRfc, g => $"{g.Key} — {g.First().ReceptorNombre}");

    private static List<ReporteRenglon> PorMes(List<FacturaEmitida> lista) =>
        Renglones(lista, x => x.FechaEmision.ToString("yyyy-MM"), g => g.Key);

    /// <summary>Renglones netos: las notas de crédito restan; las canceladas no entran.</summary>
    private static List<ReporteRenglon> Renglones(List<FacturaEmitida> lista, Func<FacturaEmitida, string> clave,
        Func<IGrouping<string, FacturaEmitida>, string> concepto) =>
        lista.Where(x => x.Estado != EstadoFactura.Cancelada).GroupBy(clave).OrderBy(g => g.Key).Select(g => new ReporteRenglon(concepto(g),
            g.Count(x => x.Tipo == "I"), g.Count(x => x.Tipo == "E"), g.Sum(x => Signo(x, x.SubTotal)),
            g.Sum(x => Signo(x, x.ImpuestosTrasladados)), g.Sum(x => Signo(x, x.ImpuestosRetenidos)), g.Sum(x => Signo(x, x.Total)))).ToList();

    /// <summary>Un importe del CFDI en pesos: las notas de crédito en negativo.</summary>
    private static decimal Signo(FacturaEmitida x, decimal importe) => (x.Tipo == "E" ? -1m : 1m) * Pesos(importe, x.TipoCambio);

    /// <summary>Un importe en pesos por el TipoCambio de su CFDI (sin él, MXN), a centavos.</summary>
    private static decimal Pesos(decimal importe, decimal? tipoCambio) => Math.Round(importe * (tipoCambio ?? 1m), 2, MidpointRounding.AwayFromZero);

    /// <summary>Recibidos deducibles del mes: cuentan en su mes de pago, o de emisión si no tienen fecha de pago.</summary>
    private static List<FacturaRecibida> Gastos(List<FacturaRecibida> recibidas, int anio, int mes) =>
        recibidas.Where(x => x.Tipo == "I" && x.EstadoSat != "Cancelado" && (x.FechaPagoUtc?.ToLocalTime() ?? x.Fecha) is var d
                             && d.Year == anio && d.Month == mes).ToList();

    /// <summary>Un CFDI (o la parte cobrada de él) en la fecha en que cuenta como ingreso; las notas de crédito restan.</summary>
    private sealed record Movimiento(DateTime Fecha, FacturaEmitida Factura, decimal Fraccion);

    /// <summary>Año fiscal de la empresa mes por mes, con el motor de ISR de su régimen.</summary>
    private static async Task<ResumenFiscalResicoAnual> Anual(FacturaDbContext db, EmpresaEmisora e, int anio)
    {
        var emitidas = await db.FacturasEmitidas.Where(x => x.EmisorRfc == e.Rfc && x.Estado != EstadoFactura.Cancelada).ToListAsync();
        var recibidas = await db.FacturasRecibidas.Where(x => x.ReceptorRfc == e.Rfc && x.Deducible).ToListAsync();
        var metodo = CalculadoraIsr.Metodo(e.RegimenFiscal, personaFisica: e.Rfc.Length == 13);
        // Los motores que trabajan sobre lo acumulado del año reciben ingresos, deducciones y retenciones acumulados.
        var acumulativo = metodo is MetodoIsr.PersonaFisicaActividad or MetodoIsr.PersonaMoralGeneral or MetodoIsr.ResicoPersonaMoral;

        var movimientos = new List<Movimiento>();
        foreach (var f in emitidas.Where(x => x.Tipo is "I" or "E"))
        {
            if (f.Tipo == "E" || f.MetodoPago != "PPD" || !CalculadoraIsr.EsFlujoDeEfectivo(metodo))
                movimientos.Add(new Movimiento(f.FechaEmision, f, f.Tipo == "E" ? -1m : 1m));
            else
            {
                // PPD: cada pago por la parte que cubre; sin pagos, el cobro marcado.
                var pagos = emitidas.Where(p => p.Tipo == "P" && p.FacturaRelacionadaId == f.Id).ToList();
                movimientos.AddRange(pagos.Select(p => new Movimiento(FechaPago(p), f, f.Total == 0 ? 0 : (p.MontoPago ?? 0m) / f.Total)));
                if (pagos.Count == 0 && f.FechaCobroUtc is { } cobro) movimientos.Add(new Movimiento(cobro.ToLocalTime(), f, 1m));
            }
        }
        var delAnio = movimientos.Where(m => m.Fecha.Year == anio).ToList();
        var otraMoneda = delAnio.Where(m => m.Factura.Moneda != "MXN").Select(m => m.Factura.Id).Distinct().Count();
        delAnio = delAnio.Where(m => m.Factura.Moneda == "MXN").ToList();

        var hoy = DateTime.Today;
        var meses = anio < hoy.Year ? 12 : anio == hoy.Year ? hoy.Month : 0;
        var lista = new List<DeterminacionResicoMensual>();
        decimal ingresoAcumulado = 0, deduccionesAcumuladas = 0, retencionAcumulada = 0, pagosPrevios = 0;
        for (var mes = 1; mes <= meses; mes++)
        {
            var delMes = delAnio.Where(m => m.Fecha.Month == mes).ToList();
            decimal Suma(Func<FacturaEmitida, decimal> importe) => Math.Round(delMes.Sum(m => m.Fraccion * importe(m.Factura)), 2);
            var ingreso = Suma(x => x.SubTotal - x.Descuento);
            var retencionIsr = Suma(x => x.RetenidoIsr);
            var gastos = Gastos(recibidas, anio, mes);
            var deducciones = gastos.Sum(x => Pesos(x.SubTotal, x.TipoCambio));
            ingresoAcumulado += ingreso;
            deduccionesAcumuladas += deducciones;
            retencionAcumulada += retencionIsr;

            var pago = metodo switch
            {
                MetodoIsr.ResicoPersonaFisica => CalculadoraIsr.ResicoPersonaFisica(ingreso, retencionIsr),
                MetodoIsr.PersonaFisicaActividad => CalculadoraIsr.PersonaFisicaActividad(ingresoAcumulado, deduccionesAcumuladas,
                    e.PtuPagada, e.PerdidasFiscalesPendientes, pagosPrevios, retencionAcumulada, mes),
                MetodoIsr.PersonaFisicaArrendamiento => CalculadoraIsr.PersonaFisicaArrendamiento(ingreso, deducciones, e.DeduccionCiega,
                    Math.Round(e.PredialAnual / 12m, 2), retencionIsr),
                MetodoIsr.PersonaMoralGeneral => CalculadoraIsr.PersonaMoralGeneral(ingresoAcumulado, e.CoeficienteUtilidad ?? 0m,
                    e.PerdidasFiscalesPendientes, pagosPrevios, retencionAcumulada),
                MetodoIsr.ResicoPersonaMoral => CalculadoraIsr.ResicoPersonaMoral(ingresoAcumulado, deduccionesAcumuladas,
                    e.PtuPagada, e.PerdidasFiscalesPendientes, pagosPrevios, retencionAcumulada),
                // 603 no causa ISR; un régimen no modelado tampoco lo calcula.
                _ => new PagoProvisional(ingreso, 0, 0, 0, 0, retencionIsr, 0, 0),
            };
            var tasa = metodo == MetodoIsr.ResicoPersonaFisica
                ? (ingreso > 0 ? CalculadoraResico.TasaMensual(ingreso) : 0m)
                : pago.BaseGravable > 0 ? Math.Round(pago.IsrDeterminado / pago.BaseGravable, 4) : 0m;

            var ivaCobrado = Suma(x => x.ImpuestosTrasladados);
            var ivaRetenido = Suma(x => x.RetenidoIva);
            var ivaAcreditable = gastos.Sum(x => Pesos(x.IvaTrasladado, x.TipoCambio));
            var iva = ivaCobrado - ivaRetenido - ivaAcreditable;
            // El pago del mes vence el día 17 del mes siguiente.
            var limite = new DateTime(anio, mes, 17).AddMonths(1);
            var ivaACargo = Math.Max(0, iva);
            lista.Add(new DeterminacionResicoMensual(anio, mes, ingreso, ivaCobrado, retencionIsr, tasa, pago.IsrDeterminado, pago.ACargo,
                pago.AFavor, delMes.Count, ivaAcreditable, ivaRetenido, ivaACargo, Math.Max(0, -iva), limite,
                pago.ACargo + ivaACargo > 0 && hoy > limite, pago.Deducciones, pago.BaseGravable, pago.PagosPrevios, ingresoAcumulado));
            pagosPrevios += pago.ACargo;
        }

        var esResico = metodo == MetodoIsr.ResicoPersonaFisica;
        var excedido = esResico && ingresoAcumulado > CalculadoraResico.LimiteAnual;
        var proyeccion = CalculadoraResico.ProyeccionAnual(ingresoAcumulado, meses);
        decimal Total(Func<DeterminacionResicoMensual, decimal> importe) =>
            acumulativo ? (lista.Count > 0 ? importe(lista[^1]) : 0m) : lista.Sum(importe);
        return new ResumenFiscalResicoAnual(e.Rfc, e.Nombre, e.RegimenFiscal, esResico, anio, ingresoAcumulado, CalculadoraResico.LimiteAnual,
            Math.Round(ingresoAcumulado / CalculadoraResico.LimiteAnual, 4), excedido, Total(m => m.IsrCausado), lista.Sum(m => m.IsrACargo),
            lista.Sum(m => m.RetencionIsr), delAnio.Any(m => m.Factura.TimbradoSimulado), otraMoneda, lista.Sum(m => m.IvaCobrado),
            lista.Sum(m => m.IvaAcreditable), lista.Sum(m => m.IvaACargo), proyeccion,
            esResico && !excedido && proyeccion > CalculadoraResico.LimiteAnual, lista.Count(m => m.Vencida), lista,
            metodo.ToString(), CalculadoraIsr.Descripcion(metodo), metodo != MetodoIsr.NoSoportado, Total(m => m.Deducciones),
            e.FielCer is not null, []);
    }

    /// <summary>Fecha del pago que trae el complemento del recibo; sin ella, la de emisión del recibo.</summary>
    private static DateTime FechaPago(FacturaEmitida p) =>
        CfdiXmlSerializer.Deserializar(p.Xml).Complemento?.Pagos?.ListaPagos.FirstOrDefault()?.FechaPago ?? p.FechaEmision;
}
