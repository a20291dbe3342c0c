/*
 * Invoice-level tax lines for XmlSerializer, split the same way as the payment complement: callers
 * set a typed property marked XmlIgnore, and a hidden string attribute formats it through XmlFmt
 * on write and parses it on read.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// A retention line carries only a tax key and an amount, and both are always written.
/// </summary>
public class ImpuestosRetencion
{
    [XmlAttribute] public string Impuesto { get; set; } = "002";

    [XmlIgnore] public decimal Importe { get; set; }
    [XmlAttribute("Importe"), EditorBrowsable(EditorBrowsableState.Never)]
    public string ImporteXml { get => XmlFmt.Importe(Importe); set => Importe = XmlFmt.ParseDecimal(value); }
}

public class ImpuestosTraslado
{
    [XmlIgnore] public decimal Base { get; set; }
    [XmlAttribute("Base"), EditorBrowsable(EditorBrowsableState.Never)]
    public string BaseXml { get => XmlFmt.Importe(Base); set => Base = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string Impuesto { get; set; } = "002";
    [XmlAttribute] public string TipoFactor { get; set; } = "Tasa";

    /// <summary>
    /// Rate and amount are nullable; leaving them null drops both attributes, while Base, Impuesto
    /// and TipoFactor are still written.
    /// </summary>
    [XmlIgnore] public decimal? TasaOCuota { get; set; }
    [XmlAttribute("TasaOCuota"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TasaOCuotaXml { get => TasaOCuota.HasValue ? XmlFmt.Tasa(TasaOCuota.Value) : null; set => TasaOCuota = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? Importe { get; set; }
    [XmlAttribute("Importe"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? ImporteXml { get => Importe.HasValue ? XmlFmt.Importe(Importe.Value) : null; set => Importe = value is null ? null : XmlFmt.ParseDecimal(value); }
}
