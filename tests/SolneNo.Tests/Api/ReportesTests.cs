/*
 * Reportes y resúmenes fiscales por el ApiClient del escritorio, como ReportesView y FiscalView:
 * el reporte de un periodo con factura, nota de crédito y cancelada, el año RESICO de una persona
 * física 626, la DIOT del mes leída de vuelta con MiniExcel y los importes en otra moneda contados en pesos.
 */
using MiniExcelLibs;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Shares the "Api" collection and server; each test uses its own RFC so its report covers only its
/// own invoices.
/// </summary>
[Collection("Api")]
public sealed class ReportesTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;
    /// <summary>
    /// Every report here uses today as both bounds, fixed once for the test run.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    [Fact]
    public async Task ReporteNetaLaNotaDeCreditoYApartaLaCancelada()
    {
        // An RFC containing '&', regime 601.
        var e = await EmpresaConCsd("R&P010101AA1", "601");
        // 1000 + 16 % VAT = 1160.
        var factura = await Emitir(e, 1000m);
        // A 116 credit note on it, which is 100 subtotal + 16 VAT.
        Assert.Null((await Api.NotaCreditoAsync(factura.Id, new NotaCreditoRequest(Monto: 116m))).Error);
        // A 300 invoice issued and canceled: it is counted in Canceladas and left out of every
        // amount.
        Assert.Null((await Api.CancelarAsync((await Emitir(e, 300m)).Id, new CancelarFacturaRequest("02"))).Error);

        var r = (await Api.ReporteResumenAsync(Hoy, Hoy, e.Rfc))!;
        // 1160 − 116 = 1044 net sales.
        Assert.Equal((1, 1, 1, 1000m, 160m, 1160m, 116m, 1044m),
            (r.FacturasIngreso, r.NotasCredito, r.Canceladas, r.SubTotal, r.ImpuestosTrasladados, r.TotalIngresos, r.TotalNotasCredito, r.VentasNetas));
        var cliente = Assert.Single((await Api.ReportePorClienteAsync(Hoy, Hoy, e.Rfc))!);
        // Per client the note is netted: subtotal 1000 − 100 = 900, total 1044.
        Assert.Equal(("CLI010101AA1 — CLIENTE", 1, 1, 900m, 1044m), (cliente.Concepto, cliente.Facturas, cliente.NotasCredito, cliente.SubTotal, cliente.Total));
        // One row for the current month, labeled yyyy-MM.
        Assert.Equal(Hoy.ToString("yyyy-MM"), Assert.Single((await Api.ReportePorMesAsync(Hoy, Hoy, e.Rfc))!).Concepto);
        Assert.Equal(["Resumen", "Por cliente", "Por mes"], MiniExcel.GetSheetNames(new MemoryStream(await Api.ReporteExcelAsync(Hoy, Hoy, e.Rfc))));
    }

    [Fact]
    public async Task AnioResicoConIngresoCobradoEnDosMeses()
    {
        // A 13-character RFC with regime 626.
        var e = await EmpresaConCsd("PEGJ800101AB1", "626");
        // PUE, counted as collected today, in the current year.
        await Emitir(e, 20000m);
        // PPD: cuenta cuando se cobra, con los pagos de marzo y julio del año pasado.
        var ppd = await Emitir(e, 40000m, "PPD");
        var anio = Hoy.Year - 1;
        // 34800 = 30000 + 4800 VAT, in March of last year.
        Assert.Null((await Api.RegistrarPagoAsync(ppd.Id, new RegistrarPagoRequest(34800m, FechaPago: new DateTime(anio, 3, 10)))).Error);
        // 11600 = 10000 + 1600 VAT, in July of last year.
        Assert.Null((await Api.RegistrarPagoAsync(ppd.Id, new RegistrarPagoRequest(11600m, FechaPago: new DateTime(anio, 7, 10)))).Error);

        var a = (await Api.FiscalResicoAnualAsync(e.Rfc, anio))!;
        // Income 30000 + 10000 = 40000; ISR 330 + 100 = 430; VAT 16 % of 40000 = 6400; both months
        // with tax due are overdue.
        Assert.Equal((true, "ResicoPersonaFisica", 40000m, 430m, 6400m, 6400m, 40000m, 2),
            (a.EsResico, a.MetodoIsr, a.IngresoAcumulado, a.IsrACargoAcumulado, a.IvaCobradoAcumulado, a.IvaACargoAcumulado, a.IngresoProyectadoAnual, a.MesesConCargoVencido));
        Assert.Equal(12, a.Meses.Count);
        // Index 2 is March.
        var marzo = a.Meses[2];
        // 30000 × 0.011 = 330, due on the 17th of the following month.
        Assert.Equal((30000m, 0.011m, 330m, new DateTime(anio, 4, 17), true), (marzo.IngresoCobrado, marzo.Tasa, marzo.IsrACargo, marzo.FechaLimite, marzo.Vencida));
        // July: 10000 at 1 % gives 100.
        Assert.Equal((10000m, 100m), (a.Meses[6].IngresoCobrado, a.Meses[6].IsrACargo));
        // Este año solo cuenta la PUE, cobrada al emitirla.
        Assert.Equal(20000m, (await Api.FiscalPorEmisorAsync(Hoy.Year))!.Single(x => x.EmisorRfc == e.Rfc).IngresoAcumulado);
        var papel = await Api.FiscalPapelTrabajoAsync(e.Rfc, anio);
        // The "Meses" sheet has one row per month.
        Assert.Equal(12, MiniExcel.Query(new MemoryStream(papel), useHeaderRow: true, sheetName: "Meses").Count());
    }

    [Fact]
    public async Task DiotUnRenglonPorProveedorDeLosDeduciblesPagadosEnElMes()
    {
        await servidor.EntrarAdmin();
        // An RFC containing '&'; the company gets an e.firma so received CFDIs can be downloaded.
        var e = await RecibidasTests.EmpresaConFiel(Api, "D&O010101AA1");
        // 1000 with 160 VAT and 106.67 VAT withheld.
        RecibidasTests.Cfdi(servidor, "PRO040404DD4", e.Rfc, Hoy, 1000m, ivaRetenido: 106.67m);
        // Same supplier, 500 with 80 VAT; the two are merged into one row.
        RecibidasTests.Cfdi(servidor, "PRO040404DD4", e.Rfc, Hoy, 500m);
        // Issued last month; the download period below reaches back to include it.
        RecibidasTests.Cfdi(servidor, "PRO050505EE5", e.Rfc, Hoy.AddMonths(-1), 200m);
        RecibidasTests.Cfdi(servidor, "PRO060606FF6", e.Rfc, Hoy, 300m);
        // One download covers last month through today.
        var recibidas = await RecibidasTests.Descargar(Api, e, Hoy.AddMonths(-1), Hoy);
        // El del mes pasado se pagó este mes; el de PRO060606FF6 no es deducible.
        Assert.True(await Api.MarcarPagadaRecibidaAsync(recibidas.Single(x => x.EmisorRfc == "PRO050505EE5").Id, Hoy));
        // Once marked non-deductible, this supplier drops out of the DIOT.
        Assert.True(await Api.MarcarDeducibleRecibidaAsync(recibidas.Single(x => x.EmisorRfc == "PRO060606FF6").Id, false));

        var libro = await Api.FiscalDiotExcelAsync(e.Rfc, Hoy.Year, Hoy.Month);
        var filas = MiniExcel.Query(new MemoryStream(libro), useHeaderRow: true).Cast<IDictionary<string, object>>()
            .Select(f => ((string)f["ProveedorRfc"], (string)f["TipoTercero"], Convert.ToInt32(f["Comprobantes"]), Convert.ToDecimal(f["Base"]),
                Convert.ToDecimal(f["IvaAcreditable"]), Convert.ToDecimal(f["IvaRetenido"])))
            .ToList();
        // 1000 + 500 = 1500 base, 160 + 80 = 240 VAT and 106.67 withheld; the last-month invoice,
        // paid this month, gives 200 base and 32 VAT.
        Assert.Equal([("PRO040404DD4", "04", 2, 1500m, 240m, 106.67m), ("PRO050505EE5", "04", 1, 200m, 32m, 0m)], filas);
    }

    [Fact]
    public async Task ReporteDiotYDeduccionesCuentanOtraMonedaEnPesos()
    {
        var e = await EmpresaConCsd("USD010101AA1", "601");
        // 10000 MXN with 1600 VAT.
        await Emitir(e, 10000m);
        // 1000 USD at 17.50 is 17500 MXN with 2800 VAT.
        await Emitir(e, 1000m, tipoCambioUsd: 17.50m);
        var r = (await Api.ReporteResumenAsync(Hoy, Hoy, e.Rfc))!;
        // 10000 + 17500 = 27500; 1600 + 2800 = 4400; 31900 total.
        Assert.Equal((27500m, 4400m, 31900m), (r.SubTotal, r.ImpuestosTrasladados, r.TotalIngresos));
        Assert.Equal(31900m, Assert.Single((await Api.ReportePorClienteAsync(Hoy, Hoy, e.Rfc))!).Total);

        // Del lado recibido: 100 + 16 USD a 17.50 son 1,750 + 280 pesos.
        var g = await RecibidasTests.EmpresaConFiel(Api, "PEUS800101AB1", "612");
        RecibidasTests.Cfdi(servidor, "PRO070707GG7", g.Rfc, Hoy, 100m, moneda: "USD", tipoCambio: 17.50m);
        // Downloads today's received CFDIs so the DIOT and the annual summary can read them.
        await RecibidasTests.Descargar(Api, g, Hoy, Hoy);
        var diot = Assert.Single(MiniExcel.Query(new MemoryStream(await Api.FiscalDiotExcelAsync(g.Rfc, Hoy.Year, Hoy.Month)), useHeaderRow: true)
            .Cast<IDictionary<string, object>>());
        // Base and VAT are converted to pesos at the CFDI's exchange rate.
        Assert.Equal((1750m, 280m), (Convert.ToDecimal(diot["Base"]), Convert.ToDecimal(diot["IvaAcreditable"])));
        var a = (await Api.FiscalResicoAnualAsync(g.Rfc, Hoy.Year))!;
        // The annual deductions and creditable VAT use the same converted amounts.
        Assert.Equal((1750m, 280m), (a.DeduccionesAcumuladas, a.IvaAcreditableAcumulado));
    }

    /// <summary>
    /// Like servidor.EmpresaConCsd, but with the regime chosen and only the emitter summary kept.
    /// </summary>
    private async Task<EmisorResumen> EmpresaConCsd(string rfc, string regimen) => (await servidor.EmpresaConCsd(rfc, regimen)).Empresa;

    /// <summary>
    /// One untaxed-argument line that the server still issues with 16 % VAT (the reports above see
    /// 160 on 1000); PUE uses payment form "03", any other method "99"; a given exchange rate
    /// switches the currency to USD.
    /// </summary>
    private async Task<FacturaResumen> Emitir(EmisorResumen e, decimal valor, string metodo = "PUE", decimal? tipoCambioUsd = null)
    {
        var (r, error) = await Api.EmitirAsync(new EmitirFacturaRequest("A", metodo == "PUE" ? "03" : "99", metodo,
            new ReceptorRequest("CLI010101AA1", "CLIENTE", "01000", "601", "G03"), [new ConceptoRequest("80101500", 1, "E48", "Asesoría", valor)], e.Id,
            tipoCambioUsd is null ? "MXN" : "USD", tipoCambioUsd));
        Assert.Null(error);
        return r!.Factura;
    }
}
