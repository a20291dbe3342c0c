/*
 * Reportes y resúmenes fiscales por el ApiClient del escritorio, como ReportesView y FiscalView:
 * el reporte de un periodo con factura, nota de crédito y cancelada, el año RESICO de una persona
 * física 626 y la DIOT del mes leída de vuelta con MiniExcel.
 */
using MiniExcelLibs;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

[Collection("Api")]
public sealed class ReportesTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;
    private static readonly DateTime Hoy = DateTime.Today;

    [Fact]
    public async Task DiotUnRenglonPorProveedorDeLosDeduciblesPagadosEnElMes()
    {
        await servidor.EntrarAdmin();
        var e = await RecibidasTests.EmpresaConFiel(Api, "DIO010101AA1");
        RecibidasTests.Cfdi(servidor, "PRO040404DD4", e.Rfc, Hoy, 1000m, ivaRetenido: 106.67m);
        RecibidasTests.Cfdi(servidor, "PRO040404DD4", e.Rfc, Hoy, 500m);
        RecibidasTests.Cfdi(servidor, "PRO050505EE5", e.Rfc, Hoy.AddMonths(-1), 200m);
        RecibidasTests.Cfdi(servidor, "PRO060606FF6", e.Rfc, Hoy, 300m);
        var recibidas = await RecibidasTests.Descargar(Api, e, Hoy.AddMonths(-1), Hoy);
        // El del mes pasado se pagó este mes; el de PRO060606FF6 no es deducible.
        Assert.True(await Api.MarcarPagadaRecibidaAsync(recibidas.Single(x => x.EmisorRfc == "PRO050505EE5").Id, Hoy));
        Assert.True(await Api.MarcarDeducibleRecibidaAsync(recibidas.Single(x => x.EmisorRfc == "PRO060606FF6").Id, false));

        var libro = await Api.FiscalDiotExcelAsync(e.Rfc, Hoy.Year, Hoy.Month);
        var filas = MiniExcel.Query(new MemoryStream(libro), useHeaderRow: true).Cast<IDictionary<string, object>>()
            .Select(f => ((string)f["ProveedorRfc"], (string)f["TipoTercero"], Convert.ToInt32(f["Comprobantes"]), Convert.ToDecimal(f["Base"]),
                Convert.ToDecimal(f["IvaAcreditable"]), Convert.ToDecimal(f["IvaRetenido"])))
            .ToList();
        Assert.Equal([("PRO040404DD4", "04", 2, 1500m, 240m, 106.67m), ("PRO050505EE5", "04", 1, 200m, 32m, 0m)], filas);
    }
}
