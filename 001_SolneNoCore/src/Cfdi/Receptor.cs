/*
 * Receiver node of the comprobante, written entirely as XML attributes. The required attributes
 * default to empty strings, while ResidenciaFiscal and NumRegIdTrib are nullable and are left out
 * of the XML when null.
 */
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

public class Receptor
{
    [XmlAttribute("Rfc")]
    public string Rfc { get; set; } = string.Empty;

    [XmlAttribute("Nombre")]
    public string Nombre { get; set; } = string.Empty;

    [XmlAttribute("DomicilioFiscalReceptor")]
    public string DomicilioFiscalReceptor { get; set; } = string.Empty;

    [XmlAttribute("RegimenFiscalReceptor")]
    public string RegimenFiscalReceptor { get; set; } = string.Empty;

    [XmlAttribute("UsoCFDI")]
    public string UsoCfdi { get; set; } = string.Empty;

    [XmlAttribute("ResidenciaFiscal")]
    public string? ResidenciaFiscal { get; set; }

    [XmlAttribute("NumRegIdTrib")]
    public string? NumRegIdTrib { get; set; }
}
