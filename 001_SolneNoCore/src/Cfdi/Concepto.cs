/*
 * Describes one invoice line for XmlSerializer, together with its taxes and its optional
 * third-party and property account data. Numeric values sit in XmlIgnore decimals and reach the
 * XML through string properties hidden from IntelliSense. These format through XmlFmt unless
 * EsConceptoPago replaces them with fixed text.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Concepto del comprobante. En el concepto único del REP (<see cref="EsConceptoPago"/>) Cantidad, ValorUnitario
/// e Importe se escriben fijos como "1", "0" y "0".
/// </summary>
public class Concepto
{
    [XmlAttribute] public string ClaveProdServ { get; set; } = string.Empty;
    /// <summary>
    /// NoIdentificacion and Unidad are nullable, and a null value writes no attribute.
    /// </summary>
    [XmlAttribute] public string? NoIdentificacion { get; set; }

    /// <summary>
    /// Not serialized. When true, the Cantidad, ValorUnitario and Importe getters ignore their
    /// decimals, while their setters still parse incoming text into those decimals.
    /// </summary>
    [XmlIgnore] public bool EsConceptoPago { get; set; }

    [XmlIgnore] public decimal Cantidad { get; set; } = 1m;

    [XmlAttribute("Cantidad")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string CantidadXml { get => EsConceptoPago ? "1" : XmlFmt.Importe(Cantidad); set => Cantidad = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string ClaveUnidad { get; set; } = string.Empty;
    [XmlAttribute] public string? Unidad { get; set; }
    [XmlAttribute] public string Descripcion { get; set; } = string.Empty;

    [XmlIgnore] public decimal ValorUnitario { get; set; }

    [XmlAttribute("ValorUnitario")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string ValorUnitarioXml { get => EsConceptoPago ? "0" : XmlFmt.Importe(ValorUnitario); set => ValorUnitario = XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal Importe { get; set; }

    [XmlAttribute("Importe")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string ImporteXml { get => EsConceptoPago ? "0" : XmlFmt.Importe(Importe); set => Importe = XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? Descuento { get; set; }

    [XmlAttribute("Descuento")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string? DescuentoXml
    {
        // A null Descuento makes the getter return null, so no attribute is written. On read, a
        // present value is parsed and a missing one leaves null.
        get => Descuento.HasValue ? XmlFmt.Importe(Descuento.Value) : null;
        set => Descuento = value != null ? XmlFmt.ParseDecimal(value) : null;
    }

    /// <summary>
    /// Defaults to 02; the payment concept built by the factory sets 01.
    /// </summary>
    [XmlAttribute] public string ObjetoImp { get; set; } = "02";

    [XmlElement("Impuestos")] public ConceptoImpuestos? Impuestos { get; set; }
    [XmlElement("ACuentaTerceros")] public ACuentaTerceros? ACuentaTerceros { get; set; }
    [XmlElement("CuentaPredial")] public CuentaPredial? CuentaPredial { get; set; }
}

/// <summary>Datos del tercero por cuya cuenta se emite el concepto.</summary>
public class ACuentaTerceros
{
    [XmlAttribute("RfcACuentaTerceros")] public string RfcACuentaTercero { get; set; } = string.Empty;
    [XmlAttribute("NombreACuentaTerceros")] public string NombreACuentaTercero { get; set; } = string.Empty;
    [XmlAttribute("RegimenFiscalACuentaTerceros")] public string RegimenFiscalACuentaTercero { get; set; } = string.Empty;
    [XmlAttribute("DomicilioFiscalACuentaTerceros")] public string DomicilioFiscalACuentaTercero { get; set; } = string.Empty;
}

/// <summary>Número de cuenta predial del inmueble al que se refiere el concepto.</summary>
public class CuentaPredial
{
    [XmlAttribute("Numero")] public string Numero { get; set; } = string.Empty;
}

/// <summary>Traslados y retenciones de un concepto; cada lista se omite cuando está vacía.</summary>
public class ConceptoImpuestos
{
    /// <summary>
    /// An empty list is left out together with its Traslados or Retenciones wrapper.
    /// </summary>
    public bool ShouldSerializeTraslados() => Traslados.Count > 0;
    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;

    [XmlArray("Traslados")]
    [XmlArrayItem("Traslado")]
    public List<ConceptoTraslado> Traslados { get; set; } = new();

    [XmlArray("Retenciones")]
    [XmlArrayItem("Retencion")]
    public List<ConceptoRetencion> Retenciones { get; set; } = new();
}
