/*
 * The SAT files at work: sealing through the cadena original transform, validation against the
 * CFDI 4.0 and Pagos 2.0 schemas, and the cadena original of a small invoice worked by hand.
 */
using System.Xml;
using SolneNo.Core.Cfdi;

namespace SolneNo.Tests.Sat;

public class SatTests
{
    private static readonly ImpuestoSpec Iva16 = new(false, "002", "Tasa", 0.16m);

    /// <summary>
    /// The emisor name carries extra spaces so the cadena test can show them collapsed. One line of
    /// 2 × 50 with IVA gives 100 plus 16.
    /// </summary>
    private static Comprobante Factura(string rfcEmisor)
    {
        var comprobante = new Comprobante
        {
            Serie = "A", Fecha = new DateTime(2025, 3, 4, 10, 20, 30), FormaPago = "03", MetodoPago = "PUE",
            LugarExpedicion = "64000",
            Emisor = new Emisor { Rfc = rfcEmisor, Nombre = "  EMISOR   DE PRUEBA ", RegimenFiscal = "601" },
            Receptor = new Receptor
            {
                Rfc = "CLI010101AB1", Nombre = "CLIENTE", DomicilioFiscalReceptor = "06000",
                RegimenFiscalReceptor = "601", UsoCfdi = "G03",
            },
        };
        ConstructorComprobante.AgregarConceptos(comprobante, [new ConceptoSpec("80111600", 2, "E48", "Servicio", 50m, null, null, [Iva16])]);
        return comprobante;
    }

    [Fact]
    public void FacturaSelladaTraeSelloVerificableYValidaContraElXsd()
    {
        using var csd = ParCsdPrueba.Crear().Abrir();
        // Sellar returns the sealed XML together with the cadena it signed and the seal.
        var resultado = SelladorCfdi.Sellar(Factura(csd.Rfc), csd);

        // El Sello no entra en la cadena: la del XML ya sellado es la misma que se firmó.
        Assert.Equal(resultado.CadenaOriginal, CadenaOriginal.Generar(resultado.Xml));
        Assert.True(csd.VerificarSello(resultado.CadenaOriginal, resultado.Sello));
        // Validar returns a list of messages, and an empty list means the XML passed the schemas.
        Assert.Empty(ValidadorXsd.Validar(resultado.Xml));
    }

    [Fact]
    public void CadenaOriginalDeUnaFacturaPequenaEsLaTrabajadaAMano()
    {
        var comprobante = Factura("EKU9003173C9");
        comprobante.NoCertificado = "30001000000500003416";
        comprobante.Certificado = "MIIB";
        // The concepts are cleared and rebuilt with an added ISR retention, making the total 100 +
        // 16 − 10 = 106.
        comprobante.Conceptos.Clear();
        ConstructorComprobante.AgregarConceptos(comprobante,
            [new ConceptoSpec("80111600", 2, "E48", "Servicio", 50m, null, null, [Iva16, new ImpuestoSpec(true, "001", "Tasa", 0.10m)])]);

        // Folio, Descuento, TipoCambio, NoIdentificacion y Unidad faltan; el Certificado no entra;
        // los espacios del nombre se colapsan. En Impuestos del comprobante, cada total va tras
        // sus retenciones o traslados (Anexo 20).
        Assert.Equal(
            "||4.0|A|2025-03-04T10:20:30|03|30001000000500003416|100.00|MXN|106.00|I|01|PUE|64000" +
            "|EKU9003173C9|EMISOR DE PRUEBA|601|CLI010101AB1|CLIENTE|06000|601|G03" +
            "|80111600|2.00|E48|Servicio|50.00|100.00|02|100.00|002|Tasa|0.160000|16.00" +
            "|100.00|001|Tasa|0.100000|10.00" +
            "|001|10.00|10.00|100.00|002|Tasa|0.160000|16.00|16.00||",
            CadenaOriginal.Generar(CfdiXmlSerializer.Serializar(comprobante)));
    }

    [Fact]
    public void CadenaOriginalDelReceptorExtranjeroSigueElOrdenDelAnexo20()
    {
        var comprobante = Factura("EKU9003173C9");
        comprobante.Receptor = ReceptorExtranjero.Crear("ACME INC", "64000", "USA", "98-765");

        Assert.Contains("|XEXX010101000|ACME INC|64000|USA|98-765|616|S01|",
            CadenaOriginal.Generar(CfdiXmlSerializer.Serializar(comprobante)));
    }

    [Fact]
    public void ReciboDePagoValidaYSuCadenaLlevaElComplemento()
    {
        using var csd = ParCsdPrueba.Crear().Abrir();
        // The first document is paid in full at 1160 with IVA, giving base 1000 and IVA 160. The
        // second pays 200 of 500 without IVA, leaving 300. Together they make a Monto of 1360.
        var rep = ComprobantePagoFactory.Crear(
            new Emisor { Rfc = csd.Rfc, Nombre = "EMISOR", RegimenFiscal = "601" },
            new Receptor { Rfc = "CLI010101AB1", Nombre = "CLIENTE", DomicilioFiscalReceptor = "06000", RegimenFiscalReceptor = "601" },
            "64000", new DateTime(2025, 3, 5, 12, 0, 0), "03",
            [
                new DocumentoPagado("11111111-2222-3333-4444-555555555555", "A", "7", 1160m, 1160m, 1),
                new DocumentoPagado("66666666-2222-3333-4444-555555555555", null, null, 500m, 200m, 2, AplicaIva16: false),
            ]);

        var resultado = SelladorCfdi.Sellar(rep, csd);

        Assert.Empty(ValidadorXsd.Validar(resultado.Xml));
        Assert.True(csd.VerificarSello(resultado.CadenaOriginal, resultado.Sello));
        // The receipt's own SubTotal and Total are both 0.
        Assert.Contains("SubTotal=\"0\"", resultado.Xml);
        Assert.Contains(" Total=\"0\"", resultado.Xml);
        Assert.EndsWith(
            "|2.0|1000.00|160.00|1360.00|2025-03-05T12:00:00|03|MXN|1|1360.00" +
            "|11111111-2222-3333-4444-555555555555|A|7|MXN|1|1|1160.00|1160.00|0.00|02|1000.00|002|Tasa|0.160000|160.00" +
            "|66666666-2222-3333-4444-555555555555|MXN|1|2|500.00|200.00|300.00|01" +
            "|1000.00|002|Tasa|0.160000|160.00||",
            resultado.CadenaOriginal);
    }

    [Fact]
    public void AddendaGenericaNoImpideLaValidacion()
    {
        using var csd = ParCsdPrueba.Crear().Abrir();
        var comprobante = Factura(csd.Rfc);
        // The comprobante is sealed first and the addenda added afterwards, then it is serialized
        // again. The addenda must not break schema validation.
        SelladorCfdi.Sellar(comprobante, csd);
        var addenda = new XmlDocument();
        addenda.LoadXml(new AddendaGenericaBuilder().Construir(new Dictionary<string, string> { ["pedido"] = "PO-1" }));
        comprobante.Addenda = new Addenda { Elementos = { addenda.DocumentElement! } };

        var xml = CfdiXmlSerializer.Serializar(comprobante);

        Assert.Contains("DatosComerciales", xml);
        Assert.Empty(ValidadorXsd.Validar(xml));
    }

    [Fact]
    public void FacturaSinRfcDelEmisorDaMensajes()
    {
        using var csd = ParCsdPrueba.Crear().Abrir();
        var comprobante = Factura(csd.Rfc);
        // With an empty emisor RFC, at least one validation message names Rfc.
        comprobante.Emisor.Rfc = string.Empty;

        var errores = ValidadorXsd.Validar(SelladorCfdi.Sellar(comprobante, csd).Xml);

        Assert.Contains(errores, e => e.Contains("Rfc"));
    }
}
