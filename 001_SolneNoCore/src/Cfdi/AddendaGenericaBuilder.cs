/*
 * Builds a generic addenda as an XML string, with one DatosComerciales root and one Dato element
 * per key/value pair in the dictionary's enumeration order.
 */
using System.Xml;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Addenda generica de campos comerciales: un nodo DatosComerciales con un Dato por
/// pareja clave/valor.
/// </summary>
public sealed class AddendaGenericaBuilder : IAddendaBuilder
{
    public string Nombre => "generica";

    public string Construir(IReadOnlyDictionary<string, string> datos)
    {
        // An empty dictionary is rejected, so the root never comes out without children.
        if (datos.Count == 0)
        {
            throw new InvalidOperationException("La addenda genérica necesita al menos un dato (clave/valor).");
        }

        var documento = new XmlDocument();
        var raiz = documento.CreateElement("DatosComerciales");
        documento.AppendChild(raiz);
        foreach (var (clave, valor) in datos)
        {
            var dato = documento.CreateElement("Dato");
            // Raw text is stored here, and characters such as & or quotes are escaped when
            // OuterXml is written.
            dato.SetAttribute("clave", clave);
            dato.SetAttribute("valor", valor);
            raiz.AppendChild(dato);
        }
        return documento.OuterXml;
    }
}
