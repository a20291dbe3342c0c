/*
 * CFDI recibidos por el ApiClient del escritorio, como RecibidasView: la solicitud de descarga
 * exige e.firma, verificarla guarda cada CFDI de la carpeta del SAT simulado una sola vez, y las
 * marcas de deducible y pago, el estado SAT de un recibido y la verificación automática.
 */
using System.Globalization;
using System.Security;
using System.Text;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Shares the "Api" collection and server with the other API tests; each test creates its own
/// company so received CFDIs do not mix.
/// </summary>
[Collection("Api")]
public sealed class RecibidasTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;
    /// <summary>
    /// Fixed once per test run, so every test compares against the same date.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    [Fact]
    public async Task SolicitudSinEfirmaSeRechaza()
    {
        await servidor.EntrarAdmin();
        // The company has no e.firma uploaded.
        var (e, _) = await Api.CrearEmisorAsync(new CrearEmisorRequest("SFI010101AA1", "SIN FIEL", "601", "01000"));
        var (s, error) = await Api.CrearSolicitudDescargaAsync(Hoy.AddDays(-7), Hoy, e!.Id);
        Assert.Null(s);
        // No request is created, and the error names the missing e.firma.
        Assert.Contains("e.firma", error);
    }

    [Fact]
    public async Task SolicitudVerificadaGuardaCadaCfdiUnaVez()
    {
        await servidor.EntrarAdmin();
        var e = await EmpresaConFiel(Api, "RCB010101AA1");
        // Two of the four files fall inside the seven-day period and go to this receptor.
        Cfdi(servidor, "PRO010101AA1", e.Rfc, Hoy.AddDays(-3), 1000m);
        Cfdi(servidor, "PRO020202BB2", e.Rfc, Hoy.AddDays(-2), 500m);
        // Forty days back is outside the requested week.
        Cfdi(servidor, "PRO010101AA1", e.Rfc, Hoy.AddDays(-40), 300m); // fuera del periodo
        // Addressed to another RFC, so this company never gets it.
        Cfdi(servidor, "PRO010101AA1", "OTR010101AA1", Hoy, 300m);      // de otro receptor
        // Runs the request twice: both runs find the same 2 CFDIs, but only the first saves them.
        for (var i = 0; i < 2; i++)
        {
            var (s, error) = await Api.CrearSolicitudDescargaAsync(Hoy.AddDays(-7), Hoy, e.Id);
            Assert.Null(error);
            var (v, _) = await Api.VerificarSolicitudDescargaAsync(s!.Id);
            Assert.Equal(("Terminada", 2, i == 0 ? 2 : 0), (v!.Estado, v.FacturasEncontradas, v.FacturasGuardadas));
        }
        var lista = await Api.ListarRecibidasAsync(receptorRfc: e.Rfc);
        Assert.Equal(2, lista!.Count);
        var f = lista.Single(x => x.EmisorRfc == "PRO010101AA1");
        // 1000 + 160 VAT = 1160; the other values come from the Cfdi helper's fixed XML.
        Assert.Equal((1160m, "PUE", "G03", "Papelería", "PROVEEDOR PRO010101AA1"), (f.Total, f.MetodoPago, f.UsoCfdi, f.PrimerConcepto, f.EmisorNombre));
        // Compared ignoring case, since the UUID is written by Guid.NewGuid and may be stored with
        // another casing.
        Assert.Contains(f.Uuid, Encoding.UTF8.GetString(await Api.DescargarXmlRecibidaAsync(f.Id)), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task MarcasDeDeducibleYPagoYEstadoSat()
    {
        await servidor.EntrarAdmin();
        var e = await EmpresaConFiel(Api, "MAR010101AA1");
        // The path is kept so the file can be deleted and the SAT check can be made to fail.
        var archivo = Cfdi(servidor, "PRO030303CC3", e.Rfc, Hoy, 200m);
        var f = await Descargar(Api, e, Hoy, Hoy);
        // A downloaded CFDI is deductible until it is marked otherwise.
        Assert.True(f.Single().Deducible);

        // Both marks return true on success.
        Assert.True(await Api.MarcarDeducibleRecibidaAsync(f[0].Id, false));
        Assert.True(await Api.MarcarPagadaRecibidaAsync(f[0].Id, Hoy.AddDays(1)));
        var g = (await Api.ListarRecibidasAsync(receptorRfc: e.Rfc))!.Single();
        Assert.False(g.Deducible);
        // The payment date is stored in UTC; converting it to local time and taking the date gives
        // back the day that was sent.
        Assert.Equal(Hoy.AddDays(1), g.FechaPagoUtc!.Value.ToLocalTime().Date);

        // Found in the simulated SAT folder, so "Vigente".
        Assert.Equal("Vigente", (await Api.VerificarSatRecibidaAsync(g.Id)).Data!.Estado);
        File.Delete(archivo);
        // Once the file is deleted, the SAT check answers "No Encontrado".
        Assert.Equal("No Encontrado", (await Api.VerificarSatRecibidaAsync(g.Id)).Data!.Estado);
    }

    [Fact]
    public async Task VerificacionAutomaticaDescargaSolaLasPendientes()
    {
        await servidor.EntrarAdmin();
        var e = await EmpresaConFiel(Api, "AUT010101AA1");
        Cfdi(servidor, "PRO070707GG7", e.Rfc, Hoy, 100m);
        // The request is created but not verified by the test.
        var (s, _) = await Api.CrearSolicitudDescargaAsync(Hoy, Hoy, e.Id);
        // Turns on automatic verification with 1 as its second value; Item2 is the error.
        Assert.Null((await Api.GuardarConfigRecibidasAsync(true, 1)).Item2);
        try
        {
            // Polls up to 40 × 250 ms, about 10 s, until the background check finishes the
            // request.
            for (var i = 0; i < 40 && (await Api.ListarSolicitudesDescargaAsync())!.Single(x => x.Id == s!.Id).Estado != "Terminada"; i++)
                await Task.Delay(250);
            // The CFDI was saved without the test calling VerificarSolicitudDescargaAsync.
            Assert.Single((await Api.ListarRecibidasAsync(receptorRfc: e.Rfc))!);
        }
        finally { await Api.GuardarConfigRecibidasAsync(false, 60); }
    }

    /// <summary>Empresa nueva con e.firma, como EmisoresView y FielDialog.</summary>
    internal static async Task<EmisorResumen> EmpresaConFiel(ApiClient api, string rfc, string regimen = "601")
    {
        // Name "EMPRESA " + RFC and postal code 01000; the regime defaults to 601.
        var (e, error) = await api.CrearEmisorAsync(new CrearEmisorRequest(rfc, "EMPRESA " + rfc, regimen, "01000"));
        Assert.Null(error);
        // A test certificate and key pair built for the RFC, uploaded base64-encoded as the
        // company's e.firma.
        var par = ParCsdPrueba.Crear(rfc);
        Assert.Null((await api.SubirFielAsync(e!.Id, Convert.ToBase64String(par.Cer), Convert.ToBase64String(par.Key), par.Password)).Error);
        return e;
    }

    /// <summary>Solicita y verifica la descarga del periodo; regresa los recibidos de la empresa.</summary>
    internal static async Task<List<FacturaRecibidaResumen>> Descargar(ApiClient api, EmisorResumen e, DateTime desde, DateTime hasta)
    {
        var (s, error) = await api.CrearSolicitudDescargaAsync(desde, hasta, e.Id);
        Assert.Null(error);
        // Verifying must finish the request at once, or the listing below would be empty.
        Assert.Equal("Terminada", (await api.VerificarSolicitudDescargaAsync(s!.Id)).Data!.Estado);
        return (await api.ListarRecibidasAsync(receptorRfc: e.Rfc))!;
    }

    /// <summary>Deja en la carpeta del SAT simulado un CFDI timbrado con IVA 16 % (y retención de IVA), en MXN o en la moneda dada.</summary>
    internal static string Cfdi(ServidorApi servidor, string proveedor, string receptor, DateTime fecha, decimal subTotal, decimal ivaRetenido = 0,
        string moneda = "MXN", decimal tipoCambio = 1)
    {
        // 16 % VAT on the subtotal, e.g. 1000 gives 160.
        var iva = subTotal * 0.16m;
        // The withholding block is written only for a positive retained VAT amount.
        var retenciones = ivaRetenido > 0
            ? $"""<cfdi:Retenciones><cfdi:Retencion Impuesto="002" Importe="{ivaRetenido}"/></cfdi:Retenciones>""" : "";
        // A new GUID per file, so repeated calls never overwrite each other.
        var ruta = Path.Combine(servidor.CarpetaRecibidas, Guid.NewGuid() + ".xml");
        // InvariantCulture keeps decimal points as '.'; Total = subTotal + VAT − retained VAT;
        // only the receptor RFC is XML-escaped, which lets RFCs with '&' such as "D&O010101AA1"
        // produce valid XML.
        File.WriteAllText(ruta, string.Create(CultureInfo.InvariantCulture, $"""
            <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" Version="4.0" Fecha="{fecha:yyyy-MM-ddTHH:mm:ss}" SubTotal="{subTotal}" Moneda="{moneda}" TipoCambio="{tipoCambio}" Total="{subTotal + iva - ivaRetenido}" TipoDeComprobante="I" Exportacion="01" MetodoPago="PUE" FormaPago="03" LugarExpedicion="01000">
              <cfdi:Emisor Rfc="{proveedor}" Nombre="PROVEEDOR {proveedor}" RegimenFiscal="601"/>
              <cfdi:Receptor Rfc="{SecurityElement.Escape(receptor)}" Nombre="RECEPTOR" DomicilioFiscalReceptor="01000" RegimenFiscalReceptor="601" UsoCFDI="G03"/>
              <cfdi:Conceptos><cfdi:Concepto ClaveProdServ="14111500" Cantidad="1" ClaveUnidad="H87" Descripcion="Papelería" ValorUnitario="{subTotal}" Importe="{subTotal}" ObjetoImp="02"/></cfdi:Conceptos>
              <cfdi:Impuestos>{retenciones}<cfdi:Traslados><cfdi:Traslado Base="{subTotal}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{iva}"/></cfdi:Traslados></cfdi:Impuestos>
              <cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="1.1" UUID="{Guid.NewGuid()}"/></cfdi:Complemento>
            </cfdi:Comprobante>
            """));
        // Returns the path so a test can delete the file later.
        return ruta;
    }
}
