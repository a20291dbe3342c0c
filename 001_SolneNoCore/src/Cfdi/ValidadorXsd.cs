/*
 * Validates CFDI XML against the bundled 4.0 schema set. It removes any Addenda first and returns
 * each schema message as text, or an empty list when the XML is valid.
 */
using System.IO;
using System.Xml;
using SolneNo.Core.Sat;

namespace SolneNo.Core.Cfdi;

/// <summary>Validación del XML del CFDI contra el XSD oficial empaquetado.</summary>
public static class ValidadorXsd
{
  public static IReadOnlyList<string> Validar(string xml)
  {
    var errores = new List<string>();
    var settings = new XmlReaderSettings
    {
      ValidationType = ValidationType.Schema,
      Schemas = SatResources.EsquemaCfdi40
    };
    // A ValidationEventHandler collects messages instead of throwing, so one pass reports every
    // problem, for example "Error: …".
    settings.ValidationEventHandler += (_, e) => errores.Add($"{e.Severity}: {e.Message}");

    using var reader = XmlReader.Create(new StringReader(SinAddenda(xml)), settings);
    // Validation happens only as the reader advances, so the whole document must be read.
    while (reader.Read()) { }
    return errores;
  }

  /// <summary>Las addendas llevan namespaces propios; para esquema solo se valida el CFDI base.</summary>
  private static string SinAddenda(string xml)
  {
    // This plain text check skips parsing when the word never appears. Any occurrence, even inside
    // text, still causes a full parse.
    if (!xml.Contains("Addenda"))
      return xml;

    var doc = new XmlDocument { PreserveWhitespace = true };
    doc.LoadXml(xml);
    var ns = new XmlNamespaceManager(doc.NameTable);
    ns.AddNamespace("cfdi", CfdiConstantes.NamespaceCfdi);
    // Only an Addenda that is a direct child of the root in the CFDI namespace is removed.
    var addenda = doc.DocumentElement?.SelectSingleNode("cfdi:Addenda", ns);
    if (addenda is not null)
      doc.DocumentElement!.RemoveChild(addenda);
    return doc.OuterXml;
  }
}
