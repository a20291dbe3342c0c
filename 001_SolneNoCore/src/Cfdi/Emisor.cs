/*
 * Issuer node written as XML attributes. FacAtrAdquirente is nullable, so it is left out of the
 * XML when unset.
 */
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

public class Emisor
{
    [XmlAttribute("Rfc")]
    public string Rfc { get; set; } = string.Empty;

    [XmlAttribute("Nombre")]
    public string Nombre { get; set; } = string.Empty;

    [XmlAttribute("RegimenFiscal")]
    public string RegimenFiscal { get; set; } = string.Empty;

    [XmlAttribute("FacAtrAdquirente")]
    public string? FacAtrAdquirente { get; set; }
}
