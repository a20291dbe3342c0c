/*
 * Parte del stand-in del web API de facturación: la descarga masiva del SAT y su consulta de
 * estado no se pueden tener aquí. Este stand-in lee los XML de CFDI de la carpeta del setting
 * `Recibidas:Carpeta`: una solicitud recibe los timbrados cuyo receptor es el RFC pedido y cuya
 * fecha cae en el periodo; un CFDI que está en la carpeta está Vigente, uno que no, No Encontrado.
 */
using SolneNo.Core.Cfdi;

namespace SolneNo.Api;

public sealed class DescargaSatSimulada(string carpeta)
{
    /// <summary>Un CFDI de la carpeta: su XML, el comprobante leído con Core y su timbre.</summary>
    public sealed record CfdiDescargado(string Xml, Comprobante Comprobante, TimbreFiscalDigital Timbre);

    /// <summary>CFDI timbrados del receptor con fecha entre desde y hasta (días completos).</summary>
    public List<CfdiDescargado> Descargar(string rfcReceptor, DateTime desde, DateTime hasta) =>
        Leer().Where(c => c.Comprobante.Receptor.Rfc.Equals(rfcReceptor, StringComparison.OrdinalIgnoreCase)
                          && c.Comprobante.Fecha >= desde.Date && c.Comprobante.Fecha < hasta.Date.AddDays(1)).ToList();

    /// <summary>Estado SAT de un UUID: Vigente si su XML está en la carpeta.</summary>
    public string Estado(string uuid) =>
        Leer().Any(c => c.Timbre.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)) ? "Vigente" : "No Encontrado";

    private IEnumerable<CfdiDescargado> Leer()
    {
        if (!Directory.Exists(carpeta)) yield break;
        foreach (var ruta in Directory.EnumerateFiles(carpeta, "*.xml"))
        {
            var xml = File.ReadAllText(ruta);
            // Sin timbre no es un CFDI que el SAT entregue.
            if (TimbreFiscalDigital.Leer(xml) is { } timbre)
                yield return new CfdiDescargado(xml, CfdiXmlSerializer.Deserializar(xml), timbre);
        }
    }
}
