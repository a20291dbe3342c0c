/*
 * Builds the CFDI 4.0 original string by applying the SAT transform to the serialized XML.
 */
using System.Xml;
using SolneNo.Core.Sat;

namespace SolneNo.Core.Cfdi;

public static class CadenaOriginal
{
    public static string Generar(string xml)
    {
        using var lector = XmlReader.Create(new StringReader(xml));
        using var salida = new StringWriter();
        SatResources.XsltCadenaOriginal40.Transform(lector, null, salida);
        return salida.ToString();
    }
}
