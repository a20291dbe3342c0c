/*
 * Payment receipt (REP), factura global, foreign receiver and generic addenda.
 */
using SolneNo.Core.Cfdi;

namespace SolneNo.Tests.Core;

public class PagosYFacturaGlobalTests
{
    private static readonly Emisor Emisor = new() { Rfc = "EKU9003173C9", Nombre = "ESCUELA KEMPER URGATE", RegimenFiscal = "601" };
    private static readonly Receptor Receptor = new() { Rfc = "URE180429TM6", Nombre = "UNIVERSIDAD ROBOTICA ESPAÑOLA", DomicilioFiscalReceptor = "86991", RegimenFiscalReceptor = "601", UsoCfdi = "G03" };

    /// <summary>
    /// The emisor, receptor, postal code, payment date and form 03 are fixed, so each test varies
    /// only the currency, the exchange rate and the documents paid.
    /// </summary>
    private static Comprobante Pagar(string moneda, decimal? tipoCambio, params DocumentoPagado[] documentos) =>
        ComprobantePagoFactory.Crear(Emisor, Receptor, "01000", new DateTime(2026, 2, 10, 12, 0, 0), "03", documentos, moneda: moneda, tipoCambio: tipoCambio);

    [Fact]
    public void ReciboDePagoProrrateaLosImpuestosDelDocumento()
    {
        // Documento: 2000 al 16 % (320), 500 exento, ISR retenido 200; total 2620. Se paga la mitad.
        ImpuestoDocumento[] impuestos =
        [
            new(false, "002", "Tasa", 0.16m, 2000m, 320m),
            new(false, "002", "Exento", null, 500m, null),
            new(true, "001", "Tasa", 0.10m, 2000m, 200m),
        ];
        // 1310 paid on a 2620 document is a factor of 0.5. Bases and amounts halve to 1000/160 for
        // IVA, 250 for exempt and 100 for ISR. The remaining balance is 2620 − 1310 = 1310.
        var c = Pagar("MXN", null, new DocumentoPagado("UUID-1", "A", "7", 2620m, 1310m, 1, Impuestos: impuestos, TotalDocumento: 2620m));

        // A payment receipt is type P with currency XXX, and UsoCfdi becomes CP01 even though the
        // receptor was built with G03.
        Assert.Equal(("P", "XXX", "CP01"), (c.TipoDeComprobante, c.Moneda, c.Receptor.UsoCfdi));
        var pago = Assert.Single(c.Complemento!.Pagos!.ListaPagos);
        Assert.Equal((1310m, 1m), (pago.Monto, pago.TipoCambioP));
        var dr = Assert.Single(pago.DoctosRelacionados);
        Assert.Equal(("02", 1310m), (dr.ObjetoImpDR, dr.ImpSaldoInsoluto));
        Assert.Equal([(1000m, (decimal?)160m), (250m, null)], dr.Impuestos!.Traslados.Select(t => (t.BaseDR, t.ImporteDR)));
        Assert.Equal(100m, Assert.Single(dr.Impuestos.Retenciones).ImporteDR);
        // At the payment level the exempt group comes before the Tasa group.
        Assert.Equal([("Exento", 250m, (decimal?)null), ("Tasa", 1000m, 160m)], pago.Impuestos!.Traslados.Select(t => (t.TipoFactorP, t.BaseP, t.ImporteP)));
        var totales = c.Complemento.Pagos.Totales;
        Assert.Equal((1000m, 160m, 250m, 100m, 1310m), (totales.TotalTrasladosBaseIVA16, totales.TotalTrasladosImpuestoIVA16,
            totales.TotalTrasladosBaseIVAExento, totales.TotalRetencionesISR, totales.MontoTotalPagos));
        // With no IVA retention in the document, that total stays null.
        Assert.Null(totales.TotalRetencionesIVA);

        var xml = CfdiXmlSerializer.Serializar(c);
        // The single concept always has these fixed values, with zero amounts.
        Assert.Contains("Cantidad=\"1\" ClaveUnidad=\"ACT\" Descripcion=\"Pago\" ValorUnitario=\"0\" Importe=\"0\" ObjetoImp=\"01\"", xml);
        Assert.Contains("<cfdi:Complemento><pago20:Pagos Version=\"2.0\"><pago20:Totales ", xml);
        Assert.Contains("<pago20:Pago FechaPago=\"2026-02-10T12:00:00\" FormaDePagoP=\"03\" MonedaP=\"MXN\" TipoCambioP=\"1\" Monto=\"1310.00\">", xml);
        Assert.Equal(160m, CfdiXmlSerializer.Deserializar(xml).Complemento!.Pagos!.ListaPagos[0].Impuestos!.Traslados[1].ImporteP);

        // Passing the document's Impuestos without TotalDocumento throws, since the proration has
        // no total to divide by.
        Assert.Throws<InvalidOperationException>(() => Pagar("MXN", null, new DocumentoPagado("UUID-1", null, null, 2620m, 1310m, 1, Impuestos: impuestos)));
    }

    [Fact]
    public void PagoEnDolaresConvierteLosTotalesYExigeTipoDeCambio()
    {
        // 116 USD con IVA incluido: base 100, IVA 16; a 17.50 son 1750 y 280 pesos.
        var documento = new DocumentoPagado("UUID-2", null, null, 116m, 116m, 1);
        // With no Impuestos list the document is treated as IVA-inclusive: 116 / 1.16 = 100 base
        // and 16 IVA. At 17.5 that is 1750 and 280, and the payment total is 116 × 17.5 = 2030.
        var totales = Pagar("USD", 17.5m, documento).Complemento!.Pagos!.Totales;

        Assert.Equal((1750m, 280m, 2030m), (totales.TotalTrasladosBaseIVA16, totales.TotalTrasladosImpuestoIVA16, totales.MontoTotalPagos));
        // A foreign currency with no exchange rate throws.
        Assert.Throws<InvalidOperationException>(() => Pagar("USD", null, documento));
    }

    [Fact]
    public void DocumentoSinImpuestosVaConObjetoImpDR01()
    {
        // 1000 − 400 leaves 600. With AplicaIva16 false, no tax nodes or IVA totals are produced
        // at any level.
        var c = Pagar("MXN", null, new DocumentoPagado("UUID-3", null, null, 1000m, 400m, 2, AplicaIva16: false));

        var pago = c.Complemento!.Pagos!.ListaPagos[0];
        Assert.Equal(("01", 600m), (pago.DoctosRelacionados[0].ObjetoImpDR, pago.DoctosRelacionados[0].ImpSaldoInsoluto));
        Assert.Null(pago.DoctosRelacionados[0].Impuestos);
        Assert.Null(pago.Impuestos);
        Assert.Null(c.Complemento.Pagos.Totales.TotalTrasladosBaseIVA16);
    }

    [Fact]
    public void FacturaGlobalDeTickets()
    {
        // " 4" is trimmed and padded to "04", and "3" becomes "03".
        var global = FacturaGlobal.Crear(" 4", "3", 2026, "601", new DateTime(2026, 4, 2));
        var c = new Comprobante { InformacionGlobal = global, Receptor = FacturaGlobal.CrearReceptor("01000") };
        ConstructorComprobante.AgregarConceptos(c, [FacturaGlobal.ConceptoDeTicket("T-1", 100m, "16"), FacturaGlobal.ConceptoDeTicket("T-2", 50m, "ex")]);

        Assert.Equal(("04", "03", 2026), (global.Periodicidad, global.Meses, global.Anio));
        Assert.Equal(("XAXX010101000", "S01", "616"), (c.Receptor.Rfc, c.Receptor.UsoCfdi, c.Receptor.RegimenFiscalReceptor));
        // 100 con IVA: 86.21 + 13.79.
        Assert.Equal((86.21m, "T-1"), (c.Conceptos[0].ValorUnitario, c.Conceptos[0].NoIdentificacion));
        Assert.Equal(13.79m, c.Impuestos!.TotalImpuestosTrasladados);
        Assert.Equal(150m, c.Total);
        // A rate code other than those accepted, here "10", is rejected.
        Assert.Throws<InvalidOperationException>(() => FacturaGlobal.ConceptoDeTicket("T-3", 100m, "10"));
    }

    [Theory]
    [InlineData("05", "14", 2026, "621", true)]
    [InlineData("05", "14", 2026, "601", false)]
    [InlineData("05", "12", 2026, "621", false)]
    [InlineData("04", "13", 2026, "601", false)]
    [InlineData("06", "01", 2026, "601", false)]
    [InlineData("01", "12", 2025, "601", true)]
    [InlineData("01", "12", 2024, "601", false)]
    public void ReglasDePeriodicidadMesesYAnio(string periodicidad, string meses, int anio, string regimen, bool valida)
    {
        // The issue date is fixed at 15 January 2026. With it, year 2025 passes and 2024 does not,
        // and periodicity 05 with month 14 passes only for regime 621.
        var crear = () => FacturaGlobal.Crear(periodicidad, meses, anio, regimen, new DateTime(2026, 1, 15));
        if (valida) Assert.Equal(anio, crear().Anio);
        else Assert.Throws<InvalidOperationException>(crear);
    }

    [Fact]
    public void ReceptorExtranjeroUsaElRfcGenericoYRechazaMex()
    {
        // Name, country and tax ID are trimmed, and name and country are upper-cased. RFC, regime
        // and use are set to the generic foreign values regardless of input.
        var r = ReceptorExtranjero.Crear(" acme inc ", "01000", " usa ", " 98-765 ");

        Assert.Equal(("XEXX010101000", "ACME INC", "USA", "98-765", "616", "S01"),
            (r.Rfc, r.Nombre, r.ResidenciaFiscal, r.NumRegIdTrib, r.RegimenFiscalReceptor, r.UsoCfdi));
        // Residence "mex" and a two-letter "US" are both rejected.
        Assert.Throws<InvalidOperationException>(() => ReceptorExtranjero.Crear("ACME", "01000", "mex", null));
        Assert.Throws<InvalidOperationException>(() => ReceptorExtranjero.Crear("ACME", "01000", "US", null));
    }

    [Fact]
    public void AddendaGenericaVaciaSeRechaza()
    {
        // An addenda with no entries throws rather than producing an empty element.
        Assert.Throws<InvalidOperationException>(() => new AddendaGenericaBuilder().Construir(new Dictionary<string, string>()));
    }
}
