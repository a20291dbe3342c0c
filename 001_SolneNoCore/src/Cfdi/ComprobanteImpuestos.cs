/*
 * Header tax node for XmlSerializer. Each total is a nullable decimal hidden from serialization
 * and mirrored by a string property that formats it through XmlFmt, so a null total leaves out the
 * attribute. The ShouldSerialize methods drop the Retenciones and Traslados elements when their
 * lists are empty.
 */
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

public class ComprobanteImpuestos
{
    [XmlIgnore]
    public decimal? TotalImpuestosRetenidos { get; set; }

    [XmlAttribute("TotalImpuestosRetenidos")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string? TotalImpuestosRetenidosXml
    {
        get => TotalImpuestosRetenidos is null ? null : XmlFmt.Importe(TotalImpuestosRetenidos.Value);
        // On deserialization the value is parsed back through XmlFmt.ParseDecimal. A missing
        // attribute never calls the setter, so the total stays null.
        set => TotalImpuestosRetenidos = value is null ? null : XmlFmt.ParseDecimal(value);
    }

    [XmlIgnore]
    public decimal? TotalImpuestosTrasladados { get; set; }

    [XmlAttribute("TotalImpuestosTrasladados")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string? TotalImpuestosTrasladadosXml
    {
        get => TotalImpuestosTrasladados is null ? null : XmlFmt.Importe(TotalImpuestosTrasladados.Value);
        set => TotalImpuestosTrasladados = value is null ? null : XmlFmt.ParseDecimal(value);
    }

    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;

    public bool ShouldSerializeTraslados() => Traslados.Count > 0;

    [XmlArray("Retenciones")]
    [XmlArrayItem("Retencion")]
    public List<ImpuestosRetencion> Retenciones { get; set; } = new();

    [XmlArray("Traslados")]
    [XmlArrayItem("Traslado")]
    public List<ImpuestosTraslado> Traslados { get; set; } = new();
}
