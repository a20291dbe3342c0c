/*
 * Models the taxes transferred and withheld on one invoice line for XML serialization. Each
 * decimal is hidden from the serializer and mirrored by a string attribute property that formats
 * it through XmlFmt on write and parses it back on read.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;
/// <summary>Traslado a nivel concepto. <c>Base</c> e <c>Importe</c> se serializan como <c>decimal(18,6)</c>.</summary>
public class ConceptoTraslado
{
    [XmlIgnore] public decimal Base { get; set; }
    /// <summary>
    /// During deserialization, setting this parses the text and overwrites Base; reading it formats
    /// the current Base.
    /// </summary>
    [XmlAttribute("Base")][EditorBrowsable(EditorBrowsableState.Never)]
    public string BaseXml { get => XmlFmt.Importe(Base); set => Base = XmlFmt.ParseDecimal(value); }
    [XmlAttribute] public string Impuesto { get; set; } = "002";
    [XmlAttribute] public string TipoFactor { get; set; } = "Tasa";

    /// <summary>
    /// Nullable so the rate can be absent: a null here makes the getter below return null, which
    /// leaves the attribute out.
    /// </summary>
    [XmlIgnore] public decimal? TasaOCuota { get; set; }
    [XmlAttribute("TasaOCuota")][EditorBrowsable(EditorBrowsableState.Never)]
    public string? TasaOCuotaXml { get => TasaOCuota is null ? null : XmlFmt.Tasa(TasaOCuota.Value); set => TasaOCuota = value is null ? null : XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal? Importe { get; set; }
    [XmlAttribute("Importe")][EditorBrowsable(EditorBrowsableState.Never)]
    public string? ImporteXml { get => Importe is null ? null : XmlFmt.Importe(Importe.Value); set => Importe = value is null ? null : XmlFmt.ParseDecimal(value); }
}

/// <summary>Retención a nivel concepto. <c>Base</c> e <c>Importe</c> se serializan como <c>decimal(18,6)</c>.</summary>
public class ConceptoRetencion
{
    [XmlIgnore] public decimal Base { get; set; }
    [XmlAttribute("Base")][EditorBrowsable(EditorBrowsableState.Never)]
    public string BaseXml { get => XmlFmt.Importe(Base); set => Base = XmlFmt.ParseDecimal(value); }
    [XmlAttribute] public string Impuesto { get; set; } = "002";
    [XmlAttribute] public string TipoFactor { get; set; } = "Tasa";
    /// <summary>
    /// Rate and amount are not nullable here, so both attributes are always written, as zero when
    /// never set.
    /// </summary>
    [XmlIgnore] public decimal TasaOCuota { get; set; }
    [XmlAttribute("TasaOCuota")][EditorBrowsable(EditorBrowsableState.Never)]
    public string TasaOCuotaXml { get => XmlFmt.Tasa(TasaOCuota); set => TasaOCuota = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal Importe { get; set; }
    [XmlAttribute("Importe")][EditorBrowsable(EditorBrowsableState.Never)]
    public string ImporteXml { get => XmlFmt.Importe(Importe); set => Importe = XmlFmt.ParseDecimal(value); }
}
