/*
 * Root node of a CFDI 4.0 for XmlSerializer, with the CFDI attribute order. As in its parts,
 * amounts and the date sit in XmlIgnore properties mirrored by hidden string attributes that go
 * through XmlFmt (a payment receipt, type P, writes SubTotal and Total as "0"), and a null
 * optional value writes no attribute. Child nodes follow the schema's
 * order: InformacionGlobal, CfdiRelacionados, Emisor, Receptor, Conceptos, Impuestos,
 * Complemento, Addenda.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

[XmlRoot("Comprobante", Namespace = CfdiConstantes.NamespaceCfdi)]
public class Comprobante
{
    [XmlAttribute("schemaLocation", Namespace = CfdiConstantes.NamespaceXsi)]
    public string SchemaLocation { get; set; } = CfdiConstantes.SchemaLocation;

    [XmlAttribute] public string Version { get; set; } = CfdiConstantes.Version;
    [XmlAttribute] public string? Serie { get; set; }
    [XmlAttribute] public string? Folio { get; set; }

    [XmlIgnore] public DateTime Fecha { get; set; }
    [XmlAttribute("Fecha"), EditorBrowsable(EditorBrowsableState.Never)]
    public string FechaXml { get => XmlFmt.Fecha(Fecha); set => Fecha = XmlFmt.ParseFecha(value); }

    /// <summary>Null until SelladorCfdi seals, so the original string is built without it.</summary>
    [XmlAttribute] public string? Sello { get; set; }
    [XmlAttribute] public string? FormaPago { get; set; }
    [XmlAttribute] public string? NoCertificado { get; set; }
    [XmlAttribute] public string? Certificado { get; set; }
    [XmlAttribute] public string? CondicionesDePago { get; set; }

    [XmlIgnore] public decimal SubTotal { get; set; }
    [XmlAttribute("SubTotal"), EditorBrowsable(EditorBrowsableState.Never)]
    public string SubTotalXml { get => TipoDeComprobante == "P" ? "0" : XmlFmt.Importe(SubTotal); set => SubTotal = XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? Descuento { get; set; }
    [XmlAttribute("Descuento"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? DescuentoXml { get => Descuento.HasValue ? XmlFmt.Importe(Descuento.Value) : null; set => Descuento = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string Moneda { get; set; } = "MXN";

    [XmlIgnore] public decimal? TipoCambio { get; set; }
    [XmlAttribute("TipoCambio"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TipoCambioXml { get => TipoCambio.HasValue ? XmlFmt.Flexible(TipoCambio.Value) : null; set => TipoCambio = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal Total { get; set; }
    [XmlAttribute("Total"), EditorBrowsable(EditorBrowsableState.Never)]
    public string TotalXml { get => TipoDeComprobante == "P" ? "0" : XmlFmt.Importe(Total); set => Total = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string TipoDeComprobante { get; set; } = "I";
    [XmlAttribute] public string Exportacion { get; set; } = "01";
    [XmlAttribute] public string? MetodoPago { get; set; }
    [XmlAttribute] public string LugarExpedicion { get; set; } = string.Empty;

    [XmlElement("InformacionGlobal")] public InformacionGlobal? InformacionGlobal { get; set; }

    /// <summary>One node per relation type, each listing the related UUIDs; empty writes nothing.</summary>
    [XmlElement("CfdiRelacionados")] public List<CfdiRelacionados> CfdiRelacionados { get; set; } = new();

    [XmlElement("Emisor")] public Emisor Emisor { get; set; } = new();
    [XmlElement("Receptor")] public Receptor Receptor { get; set; } = new();

    [XmlArray("Conceptos"), XmlArrayItem("Concepto")]
    public List<Concepto> Conceptos { get; set; } = new();

    [XmlElement("Impuestos")] public ComprobanteImpuestos? Impuestos { get; set; }
    [XmlElement("Complemento")] public Complemento? Complemento { get; set; }
    [XmlElement("Addenda")] public Addenda? Addenda { get; set; }
}

/// <summary>Factura global: periodicidad (c_Periodicidad), meses (c_Meses) y año.</summary>
public class InformacionGlobal
{
    [XmlAttribute] public string Periodicidad { get; set; } = string.Empty;
    [XmlAttribute] public string Meses { get; set; } = string.Empty;
    [XmlAttribute("Año")] public int Anio { get; set; }
}

/// <summary>CFDI relacionados por un tipo de relación (c_TipoRelacion), p. ej. 01 nota de crédito o 04 sustitución.</summary>
public class CfdiRelacionados
{
    [XmlAttribute] public string TipoRelacion { get; set; } = string.Empty;
    [XmlElement("CfdiRelacionado")] public List<CfdiRelacionado> Relacionados { get; set; } = new();
}

public class CfdiRelacionado
{
    [XmlAttribute("UUID")] public string Uuid { get; set; } = string.Empty;
}

/// <summary>Addenda: nodos libres fuera del esquema del SAT (p. ej. lo que arma un IAddendaBuilder).</summary>
public class Addenda
{
    [XmlAnyElement] public List<XmlElement> Elementos { get; set; } = new();
}
