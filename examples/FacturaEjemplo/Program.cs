/*
 * Example of SolneNo.Core: builds an invoice with ConstructorComprobante, seals it with the CSD
 * given on the command line (.cer, .key, password), validates it against the bundled XSD and
 * prints the XML, the original string and the result.
 */
using SolneNo.Core.Cfdi;

if (args.Length != 3)
{
    Console.Error.WriteLine("Uso: dotnet run --project examples/FacturaEjemplo -- <csd.cer> <csd.key> <contraseña>");
    return 2;
}

using var csd = CsdCredencial.DesdeArchivos(args[0], args[1], args[2]);

// El emisor es el RFC del certificado; el receptor es un cliente de prueba.
var comprobante = new Comprobante
{
    Serie = "A", Folio = "1", Fecha = DateTime.Now,
    FormaPago = "03", MetodoPago = "PUE", LugarExpedicion = "64000",
    Emisor = new Emisor { Rfc = csd.Rfc, Nombre = "EMISOR DE PRUEBA", RegimenFiscal = "601" },
    Receptor = new Receptor
    {
        Rfc = "CLI010101AB1", Nombre = "CLIENTE DE PRUEBA", DomicilioFiscalReceptor = "06000",
        RegimenFiscalReceptor = "601", UsoCfdi = "G03",
    },
};

// Un servicio con IVA 16 % y retención de ISR 10 %, y un producto con descuento e IVA 16 %.
var iva16 = new ImpuestoSpec(false, "002", "Tasa", 0.16m);
ConstructorComprobante.AgregarConceptos(comprobante,
[
    new ConceptoSpec("80111600", 1, "E48", "Servicio de consultoría", 1000m, null, null,
        [iva16, new ImpuestoSpec(true, "001", "Tasa", 0.10m)]),
    new ConceptoSpec("43211503", 2, "H87", "Computadora portátil", 15000m, 500m, null, [iva16]),
]);

var resultado = SelladorCfdi.Sellar(comprobante, csd);
var errores = ValidadorXsd.Validar(resultado.Xml);

Console.WriteLine(resultado.Xml);
Console.WriteLine();
Console.WriteLine($"Cadena original: {resultado.CadenaOriginal}");
Console.WriteLine($"Sello verificado: {csd.VerificarSello(resultado.CadenaOriginal, resultado.Sello)}");
Console.WriteLine(errores.Count == 0 ? "XSD: válido" : "XSD: " + string.Join(Environment.NewLine, errores));
return errores.Count == 0 ? 0 : 1;
