/*
 * Stand-in del PAC (prestador de timbrado) para el web API de facturación: timbra SIN VALIDEZ
 * FISCAL. Como un PAC, no timbra sin timbres (el saldo de TIMBRES: lo comprado menos lo consumido).
 * Revisa el sello del CFDI contra el certificado que trae el XML, agrega el
 * tfd:TimbreFiscalDigital 1.1 (UUID nuevo, SelloSAT firmado sobre la cadena original del timbre con
 * una llave RSA propia creada al arrancar), cancela lo que timbró y responde su estatus SAT. Lo que
 * timbró lo lleva en las filas de FacturaEmitida (por UUID), así que sobrevive a un reinicio.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using SolneNo.Api.Rutas;
using SolneNo.Core.Cfdi;
using SolneNo.Core.Timbrado;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api;

/// <summary>El proveedor "Simulado" de la configuración de timbrado (EmisoresRutas.ProveedorSimulado).</summary>
public sealed class PacSimulado(IServiceScopeFactory scopes) : ITimbradoProvider, IDisposable
{
    public const string RfcProvCertif = "SPS100101SM1";
    public const string NoCertificadoSat = "00001000000000000001";

    /// <summary>Estados de <see cref="ResultadoCancelacion"/>: solo "Cancelada" cancela.</summary>
    public const string Cancelada = "Cancelada";
    public const string Rechazada = "Rechazada";

    private readonly RSA _llave = RSA.Create(2048);

    public bool SinValidezFiscal => true;

    /// <summary>
    /// Verifica el Sello sobre la cadena original (la del XSLT del SAT, que deja fuera Sello,
    /// Certificado y el TFD) con la llave pública del Certificado del XML y agrega el TFD en
    /// cfdi:Complemento (lo crea antes de la Addenda si no existe). Con saldo de timbres en 0 (o menos) no timbra.
    /// </summary>
    public async Task<ResultadoTimbrado> TimbrarAsync(string xmlSellado, CancellationToken ct = default)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        string sello;
        try
        {
            doc.LoadXml(xmlSellado);
            sello = doc.DocumentElement!.GetAttribute("Sello");
            var certificado = doc.DocumentElement.GetAttribute("Certificado");
            if (sello.Length == 0 || certificado.Length == 0) return Falla("El CFDI no trae Sello y Certificado: séllalo antes de timbrar.");
            using var cer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificado));
            using var publica = cer.GetRSAPublicKey();
            var cadena = Encoding.UTF8.GetBytes(CadenaOriginal.Generar(xmlSellado));
            if (publica is null || !publica.VerifyData(cadena, Convert.FromBase64String(sello), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Falla("El sello del CFDI no corresponde a su cadena original y al certificado que trae.");
        }
        catch (Exception ex) when (ex is XmlException or FormatException or CryptographicException)
        {
            return Falla("El CFDI no se pudo leer: " + ex.Message);
        }
        if (TimbreFiscalDigital.Leer(doc) is not null) return Falla("El CFDI ya está timbrado.");
        using (var scope = scopes.CreateScope())
        {
            var saldo = (await EmisoresRutas.Saldo(scope.ServiceProvider.GetRequiredService<FacturaDbContext>())).Saldo;
            if (saldo <= 0) return Falla($"No quedan timbres (saldo {saldo}); un administrador registra los comprados en TIMBRES.");
        }

        var tfd = new TimbreFiscalDigital("1.1", Guid.NewGuid().ToString().ToUpperInvariant(), DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            RfcProvCertif, null, sello, NoCertificadoSat, "");
        tfd = tfd with { SelloSAT = Convert.ToBase64String(_llave.SignData(Encoding.UTF8.GetBytes(tfd.CadenaOriginal), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };

        var raiz = doc.DocumentElement!;
        var complemento = raiz["Complemento", CfdiConstantes.NamespaceCfdi];
        if (complemento is null)
        {
            complemento = doc.CreateElement("cfdi", "Complemento", CfdiConstantes.NamespaceCfdi);
            raiz.InsertBefore(complemento, raiz["Addenda", CfdiConstantes.NamespaceCfdi]);
        }
        var timbre = doc.CreateElement("tfd", "TimbreFiscalDigital", TimbreFiscalDigital.Namespace);
        timbre.SetAttribute("schemaLocation", CfdiConstantes.NamespaceXsi,
            "http://www.sat.gob.mx/TimbreFiscalDigital http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd");
        timbre.SetAttribute("Version", tfd.Version);
        timbre.SetAttribute("UUID", tfd.Uuid);
        timbre.SetAttribute("FechaTimbrado", tfd.FechaTimbrado);
        timbre.SetAttribute("RfcProvCertif", tfd.RfcProvCertif);
        timbre.SetAttribute("SelloCFD", tfd.SelloCFD);
        timbre.SetAttribute("NoCertificadoSAT", tfd.NoCertificadoSAT);
        timbre.SetAttribute("SelloSAT", tfd.SelloSAT);
        complemento.AppendChild(timbre);
        return new ResultadoTimbrado(true, doc.OuterXml, tfd.Uuid, []);
    }

    /// <summary>
    /// Cancela un UUID que timbró para ese emisor: motivo 01 a 04, el 01 con el folio que lo
    /// sustituye. Responde "Cancelada" con un acuse, o "Rechazada" con el error.
    /// </summary>
    public async Task<ResultadoCancelacion> CancelarAsync(SolicitudCancelacion solicitud, CancellationToken ct = default)
    {
        if (solicitud.Motivo is not ("01" or "02" or "03" or "04"))
            return new(Rechazada, null, $"Motivo de cancelación inválido '{solicitud.Motivo}': usa 01, 02, 03 o 04.");
        if (solicitud.Motivo == "01" && string.IsNullOrWhiteSpace(solicitud.FolioSustitucion))
            return new(Rechazada, null, "El motivo 01 requiere el folio (UUID) del CFDI que la sustituye.");
        var f = await BuscarAsync(solicitud.Uuid, ct);
        if (f is null || f.EmisorRfc != solicitud.RfcEmisor)
            return new(Rechazada, null, $"El UUID {solicitud.Uuid} no fue timbrado por este PAC para {solicitud.RfcEmisor}.");
        if (f.Estado == EstadoFactura.Cancelada)
            return new(Rechazada, f.AcuseCancelacion, $"El UUID {solicitud.Uuid} ya estaba cancelado.");
        return new(Cancelada, "ACUSE-SIM-" + Guid.NewGuid().ToString("N").ToUpperInvariant(), null);
    }

    /// <summary>Estatus SAT de un UUID: Vigente, Cancelado o No Encontrado (lo que no timbró).</summary>
    public async Task<EstadoSatResultado> ConsultarEstadoAsync(string uuid, CancellationToken ct = default)
    {
        var (estado, cancelable, estatus) = await BuscarAsync(uuid, ct) switch
        {
            null => ("No Encontrado", "", ""),
            { Estado: EstadoFactura.Cancelada } => ("Cancelado", "No cancelable", "Cancelado sin aceptación"),
            _ => ("Vigente", "Cancelable sin aceptación", ""),
        };
        return new EstadoSatResultado(estado, cancelable, estatus, DateTime.UtcNow);
    }

    /// <summary>Lo timbrado, de cualquier cuenta: la FacturaEmitida con ese UUID.</summary>
    private async Task<FacturaEmitida?> BuscarAsync(string uuid, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<FacturaDbContext>();
        var clave = uuid.Trim().ToUpperInvariant();
        return await db.FacturasEmitidas.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(f => f.Uuid == clave, ct);
    }

    private static ResultadoTimbrado Falla(string error) => new(false, null, null, [error]);

    public void Dispose() => _llave.Dispose();
}
