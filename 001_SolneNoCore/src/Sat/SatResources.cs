/*
 * Locates the SAT schema and transform files under Resources/Sat next to the application. Each is
 * built once, on first use, through a Lazy instance shared across threads.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using SolneNo.Core.Cfdi;

namespace SolneNo.Core.Sat;

/// <summary>
/// Esquemas XSD y transformación XSLT oficiales del SAT para CFDI 4.0 y Pagos 2.0.
/// </summary>
public static class SatResources
{
    /// <summary>
    /// Recomputed from AppContext.BaseDirectory on every access, so the files must be deployed with
    /// the build output.
    /// </summary>
    private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources", "Sat");

    public static string Cfdv40XsdPath => Path.Combine(Root, "cfd", "4", "cfdv40.xsd");
    public static string Pagos20XsdPath => Path.Combine(Root, "cfd", "Pagos", "Pagos20.xsd");
    public static string CadenaOriginal40XsltPath => Path.Combine(Root, "cfd", "4", "cadenaoriginal_4_0", "cadenaoriginal_4_0.xslt");

    private static readonly Lazy<XmlSchemaSet> SchemasLazy = new(() =>
    {
        // The URL resolver lets the schemas resolve their imports and includes relative to the
        // file paths. Compile runs here, so a missing or invalid schema throws on the first read
        // of EsquemaCfdi40, and Lazy rethrows that same exception on every later read.
        var set = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
        set.Add(CfdiConstantes.NamespaceCfdi, Cfdv40XsdPath);
        set.Add(CfdiConstantes.NamespacePago20, Pagos20XsdPath);
        set.Compile();
        return set;
    });

    private static readonly Lazy<XslCompiledTransform> XsltLazy = new(() =>
    {
        var xslt = new XslCompiledTransform();
        // document() and embedded script are turned off; the resolver handles any xsl:include or
        // xsl:import.
        xslt.Load(CadenaOriginal40XsltPath, new XsltSettings(enableDocumentFunction: false, enableScript: false), new XmlUrlResolver());
        return xslt;
    });

    public static XmlSchemaSet EsquemaCfdi40 => SchemasLazy.Value;
    public static XslCompiledTransform XsltCadenaOriginal40 => XsltLazy.Value;
}
