/*
 * El stand-in del web API, por el ApiClient del escritorio como lo llaman el historial,
 * anticipos y prefacturas: cancelación, nota de crédito, complementos de pago, cobro, anticipos y
 * prefacturas, con los rechazos por saldo y estado.
 */
using SolneNo.Core.Cfdi;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Shares the "Api" collection, and so the same server and data, with the other API tests; each
/// test uses its own emitter RFC.
/// </summary>
[Collection("Api")]
public sealed class OperacionesTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;

    /// <summary>1,000 + IVA 16 % = 1,160.</summary>
    private static readonly ConceptoRequest Servicio = new("80101500", 1, "E48", "Asesoría", 1000m, Iva: "16");

    /// <summary>
    /// Only the RFC varies; the name, postal code 06000, regime 601 and use G03 are fixed.
    /// </summary>
    private static ReceptorRequest Cliente(string rfc) => new(rfc, "Cliente de Prueba", "06000", "601", "G03");

    /// <summary>
    /// Keeps only the new emitter's id.
    /// </summary>
    private async Task<int> EmpresaConCsd(string rfc) => (await servidor.EmpresaConCsd(rfc)).Empresa.Id;

    /// <summary>
    /// PPD gets payment form "99" and PUE gets "03"; both carry one service line for 1160.
    /// </summary>
    private static EmitirFacturaRequest Factura(int empresaId, string metodoPago = "PUE") =>
        new("A", metodoPago == "PPD" ? "99" : "03", metodoPago, Cliente("CLI010101AB1"), [Servicio], empresaId);

    private async Task<FacturaResumen> Emitir(int empresaId, string metodoPago = "PUE")
    {
        var (resp, error) = await Api.EmitirAsync(Factura(empresaId, metodoPago));
        Assert.Null(error);
        return resp!.Factura;
    }

    /// <summary>
    /// Fetches the listing, passing 500 as its first argument, and requires exactly one invoice
    /// with this id.
    /// </summary>
    private async Task<FacturaResumen> Buscar(Guid id) => (await Api.ListarFacturasAsync(500))!.Single(f => f.Id == id);

    /// <summary>
    /// Downloads the stored XML, decodes it as UTF-8 and parses it so tests can read the relations.
    /// </summary>
    private async Task<Comprobante> Cfdi(Guid id) => CfdiXmlSerializer.Deserializar(System.Text.Encoding.UTF8.GetString(await Api.DescargarXmlAsync(id)));

    [Fact]
    public async Task Cancela_con_motivo_02_y_el_01_pide_folio()
    {
        var f = await Emitir(await EmpresaConCsd("CAN010101AA1"));

        // Motive "01" with an empty substitution folio is rejected, and the error mentions 01.
        Assert.Contains("01", (await Api.CancelarAsync(f.Id, new CancelarFacturaRequest("01", ""))).Error);
        // Motive "02" needs no folio.
        var (r, error) = await Api.CancelarAsync(f.Id, new CancelarFacturaRequest("02"));

        Assert.Null(error);
        Assert.Equal("Cancelada", r!.Estado);
        Assert.NotNull(r.Acuse);
        var cancelada = await Buscar(f.Id);
        // The cancellation records its motive and the email of the user who canceled.
        Assert.Equal(("Cancelada", "02", ServidorApi.AdminEmail), (cancelada.Estado, cancelada.MotivoCancelacion, cancelada.CanceladaPor));
        Assert.NotNull(cancelada.FechaCancelacionUtc);
        // An invoice that is already canceled cannot be canceled again.
        Assert.NotNull((await Api.CancelarAsync(f.Id, new CancelarFacturaRequest("02"))).Error);
    }

    [Fact]
    public async Task Nota_de_credito_relacionada_01_y_la_que_excede_el_saldo()
    {
        var f = await Emitir(await EmpresaConCsd("NCR010101AA1"));

        // A credit note for 580 against the 1160 invoice: 500 subtotal + 80 VAT.
        var (r, error) = await Api.NotaCreditoAsync(f.Id, new NotaCreditoRequest(null, 580m, null, FormaPago: "03"));

        Assert.Null(error);
        // Type "E", related to the original invoice by id.
        Assert.Equal(("E", "Timbrada", 500m, 580m, f.Id), (r!.Factura.Tipo, r.Factura.Estado, r.Factura.SubTotal, r.Factura.Total, r.Factura.FacturaRelacionadaId));
        var relacion = Assert.Single(CfdiXmlSerializer.Deserializar(r.Xml).CfdiRelacionados);
        // Its CFDI has one relation, type "01", to the original UUID.
        Assert.Equal(("01", f.Uuid), (relacion.TipoRelacion, Assert.Single(relacion.Relacionados).Uuid));
        // Quedan 580: una de 600 no cabe.
        Assert.Contains("saldo", (await Api.NotaCreditoAsync(f.Id, new NotaCreditoRequest(null, 600m, null, FormaPago: "03"))).Error);
    }

    [Fact]
    public async Task Dos_pagos_en_ppd_con_parcialidad_y_saldo_y_uno_que_excede_el_saldo()
    {
        var f = await Emitir(await EmpresaConCsd("PAG010101AA1"), "PPD");

        // Half of the 1160 PPD invoice.
        var (p1, error) = await Api.RegistrarPagoAsync(f.Id, new RegistrarPagoRequest(580m));
        Assert.Null(error);
        // First installment; 1160 − 580 leaves a balance of 580.
        Assert.Equal((1, 580m, "P", 580m), (p1!.NumParcialidad, p1.SaldoInsoluto, p1.Pago.Tipo, p1.Pago.MontoPago));
        // El documento lleva el saldo anterior y el IVA de la factura prorrateado a la mitad.
        var docto = Assert.Single(Assert.Single(CfdiXmlSerializer.Deserializar(p1.Xml).Complemento!.Pagos!.ListaPagos).DoctosRelacionados);
        // The related document carries the balance before (1160) and after (580) this payment.
        Assert.Equal((f.Uuid, 1160m, 580m), (docto.IdDocumento, docto.ImpSaldoAnt, docto.ImpSaldoInsoluto));
        var iva = Assert.Single(docto.Impuestos!.Traslados);
        // Paying half carries half the invoice's VAT: base 1000 × 580 / 1160 = 500, VAT 80.
        Assert.Equal((500m, 80m), (iva.BaseDR, iva.ImporteDR));

        // 600 exceeds the remaining 580 and is refused.
        Assert.Contains("saldo", (await Api.RegistrarPagoAsync(f.Id, new RegistrarPagoRequest(600m))).Error);
        var (p2, _) = await Api.RegistrarPagoAsync(f.Id, new RegistrarPagoRequest(580m));
        // The second 580 is installment 2 and leaves the balance at zero.
        Assert.Equal((2, 0m), (p2!.NumParcialidad, p2.SaldoInsoluto));
        // A zero balance marks the invoice "Pagada".
        Assert.Equal("Pagada", (await Buscar(f.Id)).EstadoCobranza);
    }

    [Fact]
    public async Task Ppd_con_nota_de_credito_y_pago_por_el_resto_queda_pagada()
    {
        var f = await Emitir(await EmpresaConCsd("PNC010101AA1"), "PPD");
        // The 580 credit note lowers the open balance of 1160 to 580.
        Assert.Null((await Api.NotaCreditoAsync(f.Id, new NotaCreditoRequest(null, 580m, null, FormaPago: "03"))).Error);
        // A payment for the remaining 580 is accepted.
        Assert.Null((await Api.RegistrarPagoAsync(f.Id, new RegistrarPagoRequest(580m))).Error);

        // Credit note plus payment cover the total, so the invoice is "Pagada".
        Assert.Equal("Pagada", (await Buscar(f.Id)).EstadoCobranza);
    }

    [Fact]
    public async Task Marca_cobrada_una_pue_que_no_lleva_complemento_de_pago()
    {
        var f = await Emitir(await EmpresaConCsd("COB010101AA1"));
        // A PUE invoice does not take a payment complement, so registering a payment is refused.
        Assert.NotNull((await Api.RegistrarPagoAsync(f.Id, new RegistrarPagoRequest(100m))).Error);

        // Payment date, payment form "03" and a reference.
        var (r, error) = await Api.MarcarCobroAsync(f.Id, new MarcarCobroRequest(new DateTime(2026, 1, 15), "03", "SPEI 123"));

        Assert.Null(error);
        // The collection status shows the given date as dd/MM/yyyy and records who marked it.
        Assert.Equal(("Cobrada 15/01/2026", ServidorApi.AdminEmail), (r!.EstadoCobranza, r.CobradaPor));
    }

    [Fact]
    public async Task Anticipo_aplicado_en_parte_y_despues_rechazado_por_saldo()
    {
        var empresaId = await EmpresaConCsd("ANT010101AA1");
        // A 1160 advance with payment form "03" for client CLI010101AB2.
        var (a, error) = await Api.CrearAnticipoAsync(new CrearAnticipoRequest(Cliente("CLI010101AB2"), 1160m, "03", null, empresaId));
        Assert.Null(error);
        // The advance is issued as a type "I" invoice.
        Assert.Equal(("I", "Timbrada", 1160m), (a!.Factura.Tipo, a.Factura.Estado, a.Factura.Total));

        // La venta como la arma AplicarAnticipoDialog: sin receptor ni empresa.
        var venta = new EmitirFacturaRequest("A", "30", "PUE", null!, [new ConceptoRequest("43211503", 1, "H87", "Laptop", 2000m)]);
        // Applies 580 of the advance to the sale.
        var (r, errorAplicar) = await Api.AplicarAnticipoAsync(a.Factura.Id, new AplicarAnticipoRequest(580m, venta));

        Assert.Null(errorAplicar);
        // The sale takes its receptor from the advance and is related to it by id.
        Assert.Equal(("I", 2320m, "CLI010101AB2", a.Factura.Id), (r!.FacturaIngreso.Tipo, r.FacturaIngreso.Total, r.FacturaIngreso.ReceptorRfc, r.FacturaIngreso.FacturaRelacionadaId));
        // The applied part becomes a type "E" invoice for 580, leaving 1160 − 580 = 580.
        Assert.Equal(("E", 580m, 580m), (r.FacturaEgreso.Tipo, r.FacturaEgreso.Total, r.SaldoRestante));
        var relVenta = Assert.Single((await Cfdi(r.FacturaIngreso.Id)).CfdiRelacionados);
        // The sale relates the advance's UUID with type "07".
        Assert.Equal(("07", a.Factura.Uuid), (relVenta.TipoRelacion, Assert.Single(relVenta.Relacionados).Uuid));
        var relEgreso = Assert.Single((await Cfdi(r.FacturaEgreso.Id)).CfdiRelacionados);
        // The egress relates the sale's UUID, not the advance's, also with type "07".
        Assert.Equal(("07", r.FacturaIngreso.Uuid), (relEgreso.TipoRelacion, Assert.Single(relEgreso.Relacionados).Uuid));
        var resumen = (await Api.ListarAnticiposAsync())!.Single(x => x.Factura.Id == a.Factura.Id);
        // The advance list shows original, applied and available amounts: 1160 = 580 + 580.
        Assert.Equal((1160m, 580m, 580m), (resumen.MontoOriginal, resumen.MontoAplicado, resumen.SaldoDisponible));

        // 600 exceeds the 580 still available.
        Assert.Contains("saldo", (await Api.AplicarAnticipoAsync(a.Factura.Id, new AplicarAnticipoRequest(600m, venta))).Error);
    }

    [Fact]
    public async Task Prefactura_guardada_enviada_facturada_y_no_dos_veces()
    {
        var empresaId = await EmpresaConCsd("PRE010101AA1");
        // A pre-invoice is built from the same request used to issue an invoice.
        var (p, error) = await Api.CrearPrefacturaAsync(Factura(empresaId));
        Assert.Null(error);
        // A new pre-invoice is "Pendiente" and keeps the total and receptor of the request.
        Assert.Equal(("Pendiente", 1160m, "CLI010101AB1"), (p!.Estado, p.Total, p.ReceptorRfc));

        var (envio, errorEnvio) = await Api.EnviarPrefacturaAsync(p.Id, "cliente@ejemplo.mx");
        Assert.Null(errorEnvio);
        Assert.Equal("cliente@ejemplo.mx", envio!.EmailDestino);
        // One .eml file in the mail folder must carry the PDF named after the pre-invoice folio.
        Assert.Contains(Directory.GetFiles(servidor.CarpetaCorreo, "*.eml"), ruta => File.ReadAllText(ruta).Contains($"Prefactura_{p.Folio}.pdf"));
        // Only the first four bytes are compared, so the ASCII decoding of the binary body does
        // not matter.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await Api.DescargarPdfPrefacturaAsync(p.Id))[..4]);

        var (r, errorFacturar) = await Api.FacturarPrefacturaAsync(p.Id, true);
        Assert.Null(errorFacturar);
        // Invoicing stamps a real invoice with the same 1160 total.
        Assert.Equal(("Timbrada", 1160m), (r!.Factura.Estado, r.Factura.Total));
        var facturada = (await Api.ListarPrefacturasAsync())!.Single(x => x.Id == p.Id);
        // The pre-invoice becomes "Facturada" and keeps the id of the invoice it produced.
        Assert.Equal(("Facturada", r.Factura.Id), (facturada.Estado, facturada.FacturaId));
        // A pre-invoice that has been invoiced cannot be invoiced again.
        Assert.NotNull((await Api.FacturarPrefacturaAsync(p.Id, true)).Error);

        var (otra, _) = await Api.CrearPrefacturaAsync(Factura(empresaId));
        // A second pending pre-invoice can be discarded.
        Assert.Equal("Descartada", (await Api.DescartarPrefacturaAsync(otra!.Id)).Data!.Estado);
    }
}
