/*
 * Writes a Comprobante as UTF-8 CFDI 4.0 text with the cfdi and xsi prefixes (and pago20 when it
 * carries the payment complement), and reads such text back into a Comprobante.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

public static class CfdiXmlSerializer
{
    private static readonly XmlSerializer Serializador = new(typeof(Comprobante));

    public static string Serializar(Comprobante comprobante)
    {
        var prefijos = new XmlSerializerNamespaces();
        prefijos.Add("cfdi", CfdiConstantes.NamespaceCfdi);
        prefijos.Add("xsi", CfdiConstantes.NamespaceXsi);
        if (comprobante.Complemento?.Pagos is not null)
            prefijos.Add("pago20", CfdiConstantes.NamespacePago20);

        using var memoria = new MemoryStream();
        using (var escritor = XmlWriter.Create(memoria, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            Serializador.Serialize(escritor, comprobante, prefijos);
        }
        return Encoding.UTF8.GetString(memoria.ToArray());
    }

    /// <summary>Lee un XML de CFDI 4.0; los nodos que el modelo no tiene (p. ej. el TFD) se ignoran.</summary>
    public static Comprobante Deserializar(string xml)
    {
        using var lector = new StringReader(xml);
        return (Comprobante)Serializador.Deserialize(lector)!;
    }
}
