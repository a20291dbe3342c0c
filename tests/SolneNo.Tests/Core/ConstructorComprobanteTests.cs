/*
 * Building an invoice from ConceptoSpec lines: taxes per concept, the grouped header and the
 * totals, and the serialized XML read back.
 */
using SolneNo.Core.Cfdi;

namespace SolneNo.Tests.Core;

/// <summary>
/// Every test here builds a comprobante from ConceptoSpec lines alone and reads back what
/// ConstructorComprobante.AgregarConceptos derived: per-concept taxes, the header grouped by tax,
/// the totals, and, in the last test, the serialized XML.
/// </summary>
public class ConstructorComprobanteTests
{
    /// <summary>
    /// The first argument false marks a transfer (traslado); the retention tests below pass true
    /// and those taxes land in Retenciones instead.
    /// </summary>
    private static readonly ImpuestoSpec Iva16 = new(false, "002", "Tasa", 0.16m);

    /// <summary>
    /// All lines share one product key, unit and description, so only quantity, unit price,
    /// discount and taxes vary between cases.
    /// </summary>
    private static ConceptoSpec Linea(decimal cantidad, decimal valor, decimal? descuento, params ImpuestoSpec[] impuestos) =>
        new("01010101", cantidad, "H87", "Articulo", valor, descuento, null, impuestos);

    /// <summary>
    /// Nothing else is set on the comprobante, so every total asserted in these tests comes from
    /// AgregarConceptos alone.
    /// </summary>
    private static Comprobante Armar(params ConceptoSpec[] specs)
    {
        var comprobante = new Comprobante();
        ConstructorComprobante.AgregarConceptos(comprobante, specs);
        return comprobante;
    }

    [Fact]
    public void FacturaConIvaYDescuento()
    {
        var c = Armar(Linea(2, 50m, 10m, Iva16));

        // 2 × 50 gives SubTotal 100. The discount of 10 leaves a tax base of 90, IVA is 90 × 0.16
        // = 14.40, and the total is 100 − 10 + 14.40 = 104.40.
        Assert.Equal((100m, 10m, 104.40m), (c.SubTotal, c.Descuento, c.Total));
        var traslado = Assert.Single(c.Conceptos[0].Impuestos!.Traslados);
        Assert.Equal((90m, 14.40m), (traslado.Base, traslado.Importe));
        // ObjetoImp is "02" when the concept carries taxes. The concept with no taxes further down
        // gets "01".
        Assert.Equal("02", c.Conceptos[0].ObjetoImp);
        var cabecera = Assert.Single(c.Impuestos!.Traslados);
        // The header group keeps the concept's base of 90, not the subtotal of 100.
        Assert.Equal((90m, 0.16m, 14.40m), (cabecera.Base, cabecera.TasaOCuota, cabecera.Importe));
        Assert.Equal(14.40m, c.Impuestos.TotalImpuestosTrasladados);
        // With no retentions the retained total stays null rather than zero.
        Assert.Null(c.Impuestos.TotalImpuestosRetenidos);
    }

    [Fact]
    public void IepsVaAntesQueElIvaYEntraEnSuBase()
    {
        // El IVA viene primero en la lista, pero se calcula sobre 100 + 8 de IEPS.
        var c = Armar(Linea(1, 100m, null, Iva16, new ImpuestoSpec(false, "003", "Tasa", 0.08m)));

        var traslados = c.Conceptos[0].Impuestos!.Traslados;
        Assert.Equal(("003", 100m, 8m), (traslados[0].Impuesto, traslados[0].Base, traslados[0].Importe));
        Assert.Equal(("002", 108m, 17.28m), (traslados[1].Impuesto, traslados[1].Base, traslados[1].Importe));
        // 100 + 8 IEPS + 17.28 IVA = 125.28.
        Assert.Equal(125.28m, c.Total);
        Assert.Equal(["002", "003"], c.Impuestos!.Traslados.Select(t => t.Impuesto));
    }

    [Fact]
    public void IepsPorCuotaTomaLaCantidadComoBase()
    {
        // For a Cuota factor the base is the quantity, 4, and the amount is 4 × 2.5 = 10. IVA's
        // base is then 40 + 10 = 50, giving IVA of 8 and a total of 40 + 10 + 8 = 58.
        var c = Armar(Linea(4, 10m, null, Iva16, new ImpuestoSpec(false, "003", "Cuota", 2.5m)));

        var ieps = c.Conceptos[0].Impuestos!.Traslados[0];
        Assert.Equal((4m, 10m), (ieps.Base, ieps.Importe));
        Assert.Equal((50m, 8m), (c.Conceptos[0].Impuestos!.Traslados[1].Base, c.Conceptos[0].Impuestos!.Traslados[1].Importe));
        Assert.Equal(58m, c.Total);
    }

    [Fact]
    public void RetencionesSeRestanYSeAgrupanPorImpuesto()
    {
        // ISR retentions of 10 % on 1000 and on 500 group to 150. IVA retained at 0.106667 on 1000
        // is 106.667, shown as 106.67.
        var c = Armar(
            Linea(1, 1000m, null, Iva16, new ImpuestoSpec(true, "001", "Tasa", 0.10m), new ImpuestoSpec(true, "002", "Tasa", 0.106667m)),
            Linea(1, 500m, null, Iva16, new ImpuestoSpec(true, "001", "Tasa", 0.10m)));

        Assert.Equal([("001", 150m), ("002", 106.67m)], c.Impuestos!.Retenciones.Select(r => (r.Impuesto, r.Importe)));
        Assert.Equal(256.67m, c.Impuestos.TotalImpuestosRetenidos);
        // Retentions are subtracted: 1500 subtotal + 240 IVA − 256.67.
        Assert.Equal(1500m + 240m - 256.67m, c.Total);
        // A retention with an Exento factor is rejected.
        Assert.Throws<InvalidOperationException>(() =>
            Armar(Linea(1, 100m, null, new ImpuestoSpec(true, "002", "Exento", null))));
    }

    [Fact]
    public void ExentoNoLlevaTasaNiImporte()
    {
        // The exempt spec's 0.16 rate is dropped. The exempt line adds only its 200 to the
        // subtotal, so the total is 200 + 100 + 16 = 316.
        var c = Armar(Linea(1, 200m, null, new ImpuestoSpec(false, "002", "Exento", 0.16m)), Linea(1, 100m, null, Iva16));

        var exento = c.Conceptos[0].Impuestos!.Traslados[0];
        Assert.Null(exento.TasaOCuota);
        Assert.Null(exento.Importe);
        // El grupo exento (tasa nula) va primero y no suma al total de trasladados.
        var cabecera = c.Impuestos!.Traslados;
        Assert.Equal(("Exento", 200m, (decimal?)null, (decimal?)null), (cabecera[0].TipoFactor, cabecera[0].Base, cabecera[0].TasaOCuota, cabecera[0].Importe));
        Assert.Equal(16m, c.Impuestos.TotalImpuestosTrasladados);
        Assert.Equal(316m, c.Total);
        // When every transfer is exempt, TotalImpuestosTrasladados is null, not zero.
        Assert.Null(Armar(Linea(1, 200m, null, new ImpuestoSpec(false, "002", "Exento", null))).Impuestos!.TotalImpuestosTrasladados);
    }

    [Fact]
    public void TercerosPredialYConceptoSinImpuestos()
    {
        // `with` overrides the two fields that Linea does not expose.
        var spec = Linea(1, 100m, null) with
        {
            CuentaPredial = "12-345 67",
            Tercero = new TerceroSpec(" aaa010101aaa ", "Juan Perez", "612", "01000"),
        };
        var c = Armar(spec);

        var concepto = c.Conceptos[0];
        Assert.Equal("1234567", concepto.CuentaPredial!.Numero);
        // The third party's RFC is trimmed and upper-cased, and the name is upper-cased.
        Assert.Equal(("AAA010101AAA", "JUAN PEREZ"), (concepto.ACuentaTerceros!.RfcACuentaTercero, concepto.ACuentaTerceros.NombreACuentaTercero));
        Assert.Equal("01", concepto.ObjetoImp);
        Assert.Null(concepto.Impuestos);
        Assert.Null(c.Impuestos);
        Assert.Equal(100m, c.Total);
        Assert.Throws<InvalidOperationException>(() => Armar(spec with { CuentaPredial = "--" }));
    }

    [Fact]
    public void DescuentoIgualAlImporteSeRechaza()
    {
        // A discount of 100 equals the line amount of 2 × 50, and that is rejected.
        Assert.Throws<InvalidOperationException>(() => Armar(Linea(2, 50m, 100m, Iva16)));
    }

    [Fact]
    public void SerializaYLeeDeVuelta()
    {
        // 3 × 10.555 = 31.665. SubTotal is written as 31.67 while ValorUnitario keeps its three
        // decimals. IVA is 31.665 × 0.16 = 5.0664, shown as 5.07, and the total is 31.67 + 5.07 =
        // 36.74.
        var c = Armar(Linea(3, 10.555m, null, Iva16));
        c.Fecha = new DateTime(2026, 3, 1, 9, 30, 0);
        c.Serie = "A";
        c.LugarExpedicion = "01000";
        c.FormaPago = "03";
        c.MetodoPago = "PUE";
        c.Emisor = new Emisor { Rfc = "EKU9003173C9", Nombre = "ESCUELA KEMPER URGATE", RegimenFiscal = "601" };
        c.Receptor = FacturaGlobal.CrearReceptor("01000");
        c.InformacionGlobal = FacturaGlobal.Crear("01", "03", 2026, "601", c.Fecha);
        c.CfdiRelacionados.Add(new CfdiRelacionados { TipoRelacion = "04", Relacionados = { new CfdiRelacionado { Uuid = "5FB2822E-396D-4725-8521-CDC4BDD20CCF" } } });
        var addenda = new System.Xml.XmlDocument();
        addenda.LoadXml(new AddendaGenericaBuilder().Construir(new Dictionary<string, string> { ["pedido"] = "P-1 & 2" }));
        c.Addenda = new Addenda { Elementos = { addenda.DocumentElement! } };

        var xml = CfdiXmlSerializer.Serializar(c);

        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><cfdi:Comprobante ", xml);
        Assert.Contains("xsi:schemaLocation=\"http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd\"", xml);
        Assert.Contains("Fecha=\"2026-03-01T09:30:00\"", xml);
        Assert.Contains("SubTotal=\"31.67\"", xml);
        Assert.Contains("ValorUnitario=\"10.555\"", xml);
        Assert.Contains("TasaOCuota=\"0.160000\"", xml);
        Assert.Contains("<cfdi:InformacionGlobal Periodicidad=\"01\" Meses=\"03\" Año=\"2026\" /><cfdi:CfdiRelacionados TipoRelacion=\"04\"><cfdi:CfdiRelacionado UUID=", xml);
        Assert.Contains("<cfdi:Addenda><DatosComerciales><Dato clave=\"pedido\" valor=\"P-1 &amp; 2\" /></DatosComerciales></cfdi:Addenda>", xml);
        // A null Descuento writes no attribute, an unsealed comprobante writes no Sello, and a
        // plain invoice carries no pagos namespace.
        Assert.DoesNotContain("Descuento=", xml);
        Assert.DoesNotContain("Sello=", xml);
        Assert.DoesNotContain("pago20", xml);

        var leido = CfdiXmlSerializer.Deserializar(xml);
        Assert.Equal((c.Fecha, 36.74m, 10.555m, 2026), (leido.Fecha, leido.Total, leido.Conceptos[0].ValorUnitario, leido.InformacionGlobal!.Anio));
        Assert.Equal(5.07m, leido.Impuestos!.TotalImpuestosTrasladados);
        Assert.Null(leido.Descuento);
        // Serializing the deserialized comprobante must reproduce the exact same string.
        Assert.Equal(xml, CfdiXmlSerializer.Serializar(leido));
    }
}
