/*
 * El stand-in del web API, por el ApiClient del escritorio: emisión (IVA y retención,
 * receptor extranjero, factura global), rechazo sin CSD o por esquema, historial con filtros,
 * XML y PDF, correo, estatus SAT, borrador de sustitución y sustitución (también de una global),
 * sin timbres y retimbrado.
 */
using SolneNo.Core.Cfdi;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Tests in this xUnit collection run one after another against one shared ServidorApi, so each
/// test uses its own emitter RFC to keep its folios, stamp counts and searches apart from the
/// others.
/// </summary>
[Collection("Api")]
public sealed class FacturasTests(ServidorApi servidor)
{
    /// <summary>
    /// Reads the fixture's client on each access instead of keeping a copy in the test class.
    /// </summary>
    private ApiClient Api => servidor.Api;

    /// <summary>
    /// One unit at 1000 with 16 % VAT (160) and a 10 % ISR withholding (100).
    /// </summary>
    private static readonly ConceptoRequest Servicio = new("80101500", 1, "E48", "Asesoría fiscal", 1000m, Iva: "16", RetIsrTasa: 0.10m);
    /// <summary>
    /// Two units at 500 give 1000 with 16 % VAT (160) and no withholding; together with the service
    /// line this is the 2000 / 320 / 100 used below.
    /// </summary>
    private static readonly ConceptoRequest Producto = new("43211503", 2, "H87", "Laptop", 500m, Iva: "16");

    /// <summary>
    /// Drops the CSD pair and keeps only the emitter summary; the test that checks the seal calls
    /// servidor.EmpresaConCsd itself to keep the pair.
    /// </summary>
    private async Task<EmisorResumen> EmpresaConCsd(string rfc) => (await servidor.EmpresaConCsd(rfc)).Empresa;

    /// <summary>
    /// Only the receptor RFC and the lines vary; series "A", payment form "03", method "PUE" and
    /// the receptor's name, postal code, regime and use are fixed.
    /// </summary>
    private static EmitirFacturaRequest Factura(int empresaId, string rfcReceptor, params ConceptoRequest[] conceptos) =>
        new("A", "03", "PUE", new ReceptorRequest(rfcReceptor, "Cliente de Prueba", "06000", "601", "G03"), [.. conceptos], empresaId);

    private async Task<EmitirFacturaResponse> Emitir(EmitirFacturaRequest req)
    {
        // Fails the test on any API error, so callers can use the response without checking it.
        var (resp, error) = await Api.EmitirAsync(req);
        Assert.Null(error);
        return resp!;
    }

    [Fact]
    public async Task Emite_con_iva_y_retencion_sella_timbra_y_consume_un_timbre()
    {
        // Keeps the CSD pair so the seal can be verified with the emitter's own certificate.
        var (empresa, par) = await servidor.EmpresaConCsd("FAC010101AA1");
        // The counter is read before issuing so the check below is a delta of one, whatever
        // earlier tests consumed.
        var consumidos = (await Api.ObtenerTimbresAsync())!.Consumidos;

        var resp = await Emitir(Factura(empresa.Id, "CLI010101AB1", Servicio, Producto));

        var f = resp.Factura;
        // 2000 subtotal, and 2000 + 320 VAT − 100 ISR withheld = 2220.
        Assert.Equal(("Timbrada", 2000m, 2220m), (f.Estado, f.SubTotal, f.Total));
        Assert.True(f.TimbradoSimulado);
        // The first invoice of a new emitter in series "A" gets folio "1".
        Assert.Equal(("A", "1"), (f.Serie, f.Folio));
        Assert.Equal("Por cobrar", f.EstadoCobranza);
        Assert.Equal(f.Uuid, TimbreFiscalDigital.Leer(resp.Xml)!.Uuid);
        var cfdi = CfdiXmlSerializer.Deserializar(resp.Xml);
        // VAT from both lines is 160 + 160 = 320; only the service line withholds, giving 100.
        Assert.Equal((320m, 100m), (cfdi.Impuestos!.TotalImpuestosTrasladados, cfdi.Impuestos.TotalImpuestosRetenidos));
        // The opened certificate is disposable and is released when the test ends.
        using var csd = par.Abrir();
        // The seal must verify against the original chain built from the returned XML.
        Assert.True(csd.VerificarSello(CadenaOriginal.Generar(resp.Xml), cfdi.Sello!));
        Assert.Equal(consumidos + 1, (await Api.ObtenerTimbresAsync())!.Consumidos);

        // El folio sigue la serie; una timbrada no se retimbra.
        Assert.Equal("2", (await Emitir(Factura(empresa.Id, "CLI010101AB1", Producto))).Factura.Folio);
        // A second stamp is refused for an invoice already stamped.
        Assert.NotNull((await Api.ReintentarTimbradoAsync(f.Id)).Error);
    }

    [Fact]
    public async Task Receptor_extranjero_y_residencia_mex_rechazada()
    {
        var empresa = await EmpresaConCsd("EXT010101AA2");
        // Generic foreign RFC with an empty postal code, lowercase residence "usa" and a foreign
        // tax id.
        var extranjero = new ReceptorRequest("XEXX010101000", "Acme Inc", "", "616", "S01", "usa", "123456789");

        // The empty RFC passed to Factura is replaced by the whole foreign receptor.
        var resp = await Emitir(Factura(empresa.Id, "", Servicio) with { Receptor = extranjero });

        var receptor = CfdiXmlSerializer.Deserializar(resp.Xml).Receptor;
        // The stored CFDI has name and residence uppercased and the empty postal code filled with
        // 64000.
        Assert.Equal(("XEXX010101000", "ACME INC", "USA", "64000", "123456789"),
            (receptor.Rfc, receptor.Nombre, receptor.ResidenciaFiscal, receptor.DomicilioFiscalReceptor, receptor.NumRegIdTrib));
        // The same foreign receptor with residence "MEX" is rejected, and the error names MEX.
        Assert.Contains("MEX", (await Api.EmitirAsync(Factura(empresa.Id, "", Servicio) with { Receptor = extranjero with { ResidenciaFiscal = "MEX" } })).Error);
    }

    [Fact]
    public async Task Empresa_sin_csd_y_cfdi_fuera_de_esquema_se_rechazan_sin_guardar()
    {
        await servidor.EntrarAdmin();
        var (sinCsd, _) = await Api.CrearEmisorAsync(new CrearEmisorRequest("SIN010101AA3", "SIN CSD", "601", "64000"));
        // An emitter created without a CSD cannot issue; the error mentions CSD.
        Assert.Contains("CSD", (await Api.EmitirAsync(Factura(sinCsd!.Id, "CLI010101AB1", Producto))).Error);

        var empresa = await EmpresaConCsd("XSD010101AA4");
        // An RFC that does not fit the schema is rejected, and the error names the Rfc attribute.
        var (_, error) = await Api.EmitirAsync(Factura(empresa.Id, "RFC-MALO", Producto));
        Assert.Contains("Rfc", error);
        // Nothing was stored: a search for the bad RFC returns an empty list.
        Assert.Empty((await Api.ListarFacturasAsync(q: "RFC-MALO"))!);
    }

    [Fact]
    public async Task Factura_global_de_tres_tickets_y_periodicidad_invalida()
    {
        var empresa = await EmpresaConCsd("GLO010101AA5");
        var hoy = DateTime.Today;
        // 116 + 100 + 50 = 266, the total checked below; the third ticket also passes "0".
        List<TicketGlobalRequest> tickets = [new("T-1", 116m), new("T-2", 100m), new("T-3", 50m, "0")];

        // Periodicity "04" for the current month and year.
        var (resp, error) = await Api.EmitirGlobalAsync(new EmitirFacturaGlobalRequest("04", hoy.ToString("MM"), hoy.Year, tickets, "G", "01", empresa.Id));

        Assert.Null(error);
        // A global invoice always goes to XAXX010101000, and its total is the sum of the tickets.
        Assert.Equal(("Timbrada", 266m, "XAXX010101000"), (resp!.Factura.Estado, resp.Factura.Total, resp.Factura.ReceptorRfc));
        var cfdi = CfdiXmlSerializer.Deserializar(resp.Xml);
        // Each ticket becomes one line, in order, with its id as NoIdentificacion.
        Assert.Equal(["T-1", "T-2", "T-3"], cfdi.Conceptos.Select(c => c.NoIdentificacion));
        Assert.Equal("04", cfdi.InformacionGlobal!.Periodicidad);
        // La bimestral es solo del régimen 621.
        Assert.Contains("621", (await Api.EmitirGlobalAsync(new EmitirFacturaGlobalRequest("05", "13", hoy.Year, tickets, "G", "01", empresa.Id))).Error);
    }

    [Fact]
    public async Task Historial_filtra_y_descarga_xml_y_pdf()
    {
        var empresa = await EmpresaConCsd("HIS010101AA6");
        var f = (await Emitir(Factura(empresa.Id, "HIS020202BB1", Producto))).Factura;

        // All filters at once: RFC text, type "I", state "Timbrada" and today as both bounds;
        // exactly this invoice must come back.
        var lista = await Api.ListarFacturasAsync(q: "HIS020202BB1", tipo: "I", estado: "Timbrada", desde: DateTime.Today, hasta: DateTime.Today);
        Assert.Equal([f.Id], lista!.Select(x => x.Id));
        // Changing only the state filter excludes it.
        Assert.Empty((await Api.ListarFacturasAsync(q: "HIS020202BB1", estado: "Cancelada"))!);
        // A start date of tomorrow excludes an invoice issued today.
        Assert.Empty((await Api.ListarFacturasAsync(q: "HIS020202BB1", desde: DateTime.Today.AddDays(1)))!);

        var xml = System.Text.Encoding.UTF8.GetString(await Api.DescargarXmlAsync(f.Id));
        Assert.Equal(f.Uuid, TimbreFiscalDigital.Leer(xml)!.Uuid);
        // Latin1 maps every byte to one character, so the binary PDF can be searched as text
        // without decoding errors.
        var pdf = System.Text.Encoding.Latin1.GetString(await Api.DescargarPdfAsync(f.Id));
        Assert.StartsWith("%PDF", pdf);
        // The UUID is printed as plain text in the PDF.
        Assert.Contains(f.Uuid, pdf);
    }

    [Fact]
    public async Task Correo_al_emitir_y_reenvio_al_correo_del_cliente()
    {
        var empresa = await EmpresaConCsd("COR010101AA7");
        // The saved client's email, pagos@, is the fallback address for a resend.
        Assert.Null((await Api.GuardarClienteAsync(new GuardarClienteRequest("COR020202BB2", "Cliente Correo", "06000", "601", Email: "pagos@cliente.mx"))).Error);

        // EmailEnvio sends the first mail to compras@ instead of the client's saved address.
        var f = (await Emitir(Factura(empresa.Id, "COR020202BB2", Producto) with { EnviarCorreo = true, EmailEnvio = "compras@cliente.mx" })).Factura;
        // A null address makes the resend go to the client's saved email.
        var (enviado, error) = await Api.EnviarFacturaAsync(f.Id, null);

        Assert.Null(error);
        Assert.Equal("pagos@cliente.mx", enviado!.EmailDestino);
        // Each sent mail is a file in the fixture's mail folder; both must carry the To header and
        // the XML and PDF attachments named series-folio.
        foreach (var para in new[] { "compras@cliente.mx", "pagos@cliente.mx" })
            Assert.Contains(Directory.GetFiles(servidor.CarpetaCorreo).Select(File.ReadAllText),
                eml => eml.Contains($"To: {para}") && eml.Contains($"A-{f.Folio}.xml") && eml.Contains($"A-{f.Folio}.pdf"));
    }

    [Fact]
    public async Task Borrador_de_sustitucion_sustituye_y_cancela_la_anterior()
    {
        var empresa = await EmpresaConCsd("SUS010101AA8");
        var anterior = (await Emitir(Factura(empresa.Id, "SUS020202BB3", Servicio, Producto))).Factura;
        // Before substitution, the SAT status is "Vigente".
        var (sat, _) = await Api.VerificarSatAsync(anterior.Id);
        Assert.Equal("Vigente", sat!.Estado);

        var borrador = await Api.BorradorSustitucionAsync(anterior.Id);
        // The draft points back to the invoice it replaces and copies its company and receptor.
        Assert.Equal((anterior.Id, empresa.Id, "SUS020202BB3"), (borrador!.SustituyeA, borrador.EmpresaId, borrador.Receptor.Rfc));
        // Each line keeps its taxes: the service keeps the 0.10 ISR withholding, and the product
        // has none.
        Assert.Equal([("16", (decimal?)0.10m), ("16", null)], borrador.Conceptos.Select(c => (c.Iva, c.RetIsrTasa)));

        // Only the first line is kept, so the replacement differs from the original.
        var nueva = await Emitir(borrador with { Conceptos = [borrador.Conceptos[0]] });

        // The new CFDI relates the old UUID with relation type "04".
        Assert.Equal(anterior.Uuid, CfdiXmlSerializer.Deserializar(nueva.Xml).CfdiRelacionados.Single(r => r.TipoRelacion == "04").Relacionados.Single().Uuid);
        var cancelada = (await Api.ListarFacturasAsync(q: anterior.Uuid))!.Single();
        // Issuing the replacement cancels the old invoice with motive "01" and stores the new UUID
        // as its substitution folio.
        Assert.Equal(("Cancelada", "01", nueva.Factura.Uuid), (cancelada.Estado, cancelada.MotivoCancelacion, cancelada.FolioSustitucion));
        (sat, _) = await Api.VerificarSatAsync(anterior.Id);
        Assert.Equal("Cancelado", sat!.Estado);
        // The listing's EstadoSat also shows "Cancelado" after the SAT check.
        Assert.Equal("Cancelado", (await Api.ListarFacturasAsync(q: anterior.Uuid))!.Single().EstadoSat);
    }

    [Fact]
    public async Task Sustituir_una_factura_global_conserva_su_informacion_global()
    {
        var empresa = await EmpresaConCsd("SGL010101AB1");
        var (global, _) = await Api.EmitirGlobalAsync(new EmitirFacturaGlobalRequest("01", DateTime.Today.ToString("MM"), DateTime.Today.Year, [new("T-9", 116m)], "G", "01", empresa.Id));

        // The draft is issued unchanged.
        var nueva = await Emitir((await Api.BorradorSustitucionAsync(global!.Factura.Id))!);

        // Strict equivalence: every InformacionGlobal value of the original is carried over and
        // nothing is added.
        Assert.Equivalent(CfdiXmlSerializer.Deserializar(global.Xml).InformacionGlobal, CfdiXmlSerializer.Deserializar(nueva.Xml).InformacionGlobal, strict: true);
    }

    [Fact]
    public async Task Sin_timbres_queda_sellada_y_al_retimbrar_cancela_la_sustituida()
    {
        var empresa = await EmpresaConCsd("RET010101AB2");
        var anterior = (await Emitir(Factura(empresa.Id, "RET020202BB5", Producto))).Factura;
        // The current balance is read so it can be removed and later restored exactly; Item2 is
        // the error.
        var saldo = (await Api.ObtenerTimbresAsync())!.Saldo;
        Assert.Null((await Api.RegistrarTimbresAsync(-saldo, "Agotar")).Item2);

        // SustituyeA means the old invoice should be canceled once this one is stamped.
        var nueva = await Emitir(Factura(empresa.Id, "RET020202BB5", Servicio) with { SustituyeA = anterior.Id });
        // With no stamps the invoice is sealed but not stamped, and a warning is returned instead
        // of an error.
        Assert.Equal("Sellada", nueva.Factura.Estado);
        Assert.Contains("No quedan timbres", nueva.Advertencias.Single());

        // Restores the balance so later tests in the collection can still stamp.
        Assert.Null((await Api.RegistrarTimbresAsync(saldo, "Reponer")).Item2);
        var (retimbrada, error) = await Api.ReintentarTimbradoAsync(nueva.Factura.Id);
        Assert.Null(error);
        var cancelada = (await Api.ListarFacturasAsync(q: anterior.Uuid))!.Single();
        // The retried stamp succeeds, and only then is the substituted invoice canceled with
        // motive "01" and the new UUID as its folio.
        Assert.Equal(("Timbrada", "Cancelada", "01", retimbrada!.Factura.Uuid), (retimbrada.Factura.Estado, cancelada.Estado, cancelada.MotivoCancelacion, cancelada.FolioSustitucion));
    }
}
