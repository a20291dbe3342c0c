/*
 * Models the Pagos 2.0 payment complement as classes for XmlSerializer. Complemento wraps Pagos,
 * which holds the totals and a list of Pago entries; each Pago lists the invoices it settles and
 * carries taxes per invoice and per payment. Every number and date is a typed property marked
 * XmlIgnore, paired with a hidden public string property that becomes the XML attribute: its
 * getter formats through XmlFmt and its setter parses when reading. A null typed value gives a
 * null string, so XmlSerializer leaves that attribute out, while non-nullable values are always
 * written. Empty tax collections are dropped through ShouldSerialize methods.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Complemento Pagos 2.0. Los importes, tasas, tipos de cambio y fechas se serializan
/// a mano vía las propiedades *Xml, que dan el formato que espera el SAT.
/// </summary>
public class Complemento
{
    /// <summary>
    /// This is the only element here given the Pagos20 namespace URI, the same one SatResources
    /// registers the Pagos schema under. A null Pagos writes no element.
    /// </summary>
    [XmlElement("Pagos", Namespace = CfdiConstantes.NamespacePago20)]
    public Pagos? Pagos { get; set; }
}

[XmlRoot("Pagos", Namespace = CfdiConstantes.NamespacePago20)]
public class Pagos
{
    /// <summary>
    /// Set at construction and never changed by the model; deserializing overwrites it with
    /// whatever the document holds.
    /// </summary>
    [XmlAttribute] public string Version { get; set; } = "2.0";
    /// <summary>
    /// Created eagerly, so a Totales element is always written even when none of its optional
    /// totals is set.
    /// </summary>
    [XmlElement("Totales")] public PagosTotales Totales { get; set; } = new();
    /// <summary>
    /// XmlElement on a list writes each Pago as a sibling element directly under Pagos, with no
    /// wrapper element, unlike the XmlArray lists further down.
    /// </summary>
    [XmlElement("Pago")] public List<Pago> ListaPagos { get; set; } = new();
}

[XmlType("Totales", Namespace = CfdiConstantes.NamespacePago20)]
public class PagosTotales
{
    /// <summary>
    /// Each total follows the same pattern: callers set the decimal, and the serializer reads the
    /// string twin. For example, setting only TotalTrasladosBaseIVA16 = 1000m and
    /// TotalTrasladosImpuestoIVA16 = 160m writes just those two attributes plus MontoTotalPagos.
    /// </summary>
    [XmlIgnore] public decimal? TotalRetencionesIVA { get; set; }
    /// <summary>
    /// EditorBrowsable Never only hides the twin from IntelliSense; it must stay public so
    /// XmlSerializer can use it. A missing attribute never calls the setter, so the decimal stays
    /// null.
    /// </summary>
    [XmlAttribute("TotalRetencionesIVA"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalRetencionesIVAXml { get => TotalRetencionesIVA.HasValue ? XmlFmt.Importe(TotalRetencionesIVA.Value) : null; set => TotalRetencionesIVA = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalRetencionesISR { get; set; }
    [XmlAttribute("TotalRetencionesISR"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalRetencionesISRXml { get => TotalRetencionesISR.HasValue ? XmlFmt.Importe(TotalRetencionesISR.Value) : null; set => TotalRetencionesISR = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalRetencionesIEPS { get; set; }
    [XmlAttribute("TotalRetencionesIEPS"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalRetencionesIEPSXml { get => TotalRetencionesIEPS.HasValue ? XmlFmt.Importe(TotalRetencionesIEPS.Value) : null; set => TotalRetencionesIEPS = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosBaseIVA16 { get; set; }
    [XmlAttribute("TotalTrasladosBaseIVA16"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosBaseIVA16Xml { get => TotalTrasladosBaseIVA16.HasValue ? XmlFmt.Importe(TotalTrasladosBaseIVA16.Value) : null; set => TotalTrasladosBaseIVA16 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA16 { get; set; }
    [XmlAttribute("TotalTrasladosImpuestoIVA16"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosImpuestoIVA16Xml { get => TotalTrasladosImpuestoIVA16.HasValue ? XmlFmt.Importe(TotalTrasladosImpuestoIVA16.Value) : null; set => TotalTrasladosImpuestoIVA16 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosBaseIVA8 { get; set; }
    [XmlAttribute("TotalTrasladosBaseIVA8"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosBaseIVA8Xml { get => TotalTrasladosBaseIVA8.HasValue ? XmlFmt.Importe(TotalTrasladosBaseIVA8.Value) : null; set => TotalTrasladosBaseIVA8 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA8 { get; set; }
    [XmlAttribute("TotalTrasladosImpuestoIVA8"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosImpuestoIVA8Xml { get => TotalTrasladosImpuestoIVA8.HasValue ? XmlFmt.Importe(TotalTrasladosImpuestoIVA8.Value) : null; set => TotalTrasladosImpuestoIVA8 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosBaseIVA0 { get; set; }
    [XmlAttribute("TotalTrasladosBaseIVA0"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosBaseIVA0Xml { get => TotalTrasladosBaseIVA0.HasValue ? XmlFmt.Importe(TotalTrasladosBaseIVA0.Value) : null; set => TotalTrasladosBaseIVA0 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA0 { get; set; }
    [XmlAttribute("TotalTrasladosImpuestoIVA0"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosImpuestoIVA0Xml { get => TotalTrasladosImpuestoIVA0.HasValue ? XmlFmt.Importe(TotalTrasladosImpuestoIVA0.Value) : null; set => TotalTrasladosImpuestoIVA0 = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? TotalTrasladosBaseIVAExento { get; set; }
    [XmlAttribute("TotalTrasladosBaseIVAExento"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TotalTrasladosBaseIVAExentoXml { get => TotalTrasladosBaseIVAExento.HasValue ? XmlFmt.Importe(TotalTrasladosBaseIVAExento.Value) : null; set => TotalTrasladosBaseIVAExento = value is null ? null : XmlFmt.ParseDecimal(value); }

    /// <summary>
    /// Unlike the totals above, it is non-nullable and always written, formatting 0 if it was never
    /// set.
    /// </summary>
    [XmlIgnore] public decimal MontoTotalPagos { get; set; }
    [XmlAttribute("MontoTotalPagos"), EditorBrowsable(EditorBrowsableState.Never)]
    public string MontoTotalPagosXml { get => XmlFmt.Importe(MontoTotalPagos); set => MontoTotalPagos = XmlFmt.ParseDecimal(value); }
}

[XmlType("Pago", Namespace = CfdiConstantes.NamespacePago20)]
public class Pago
{
    /// <summary>
    /// The DateTime goes through XmlFmt.Fecha and XmlFmt.ParseFecha instead of XmlSerializer's own
    /// DateTime handling, so the attribute text is exactly what those helpers produce.
    /// </summary>
    [XmlIgnore] public DateTime FechaPago { get; set; }
    [XmlAttribute("FechaPago"), EditorBrowsable(EditorBrowsableState.Never)]
    public string FechaPagoXml { get => XmlFmt.Fecha(FechaPago); set => FechaPago = XmlFmt.ParseFecha(value); }

    /// <summary>
    /// Default payment-form and currency keys; callers override them for each payment.
    /// </summary>
    [XmlAttribute] public string FormaDePagoP { get; set; } = "03";
    [XmlAttribute] public string MonedaP { get; set; } = "MXN";

    /// <summary>
    /// The exchange rate is formatted with XmlFmt.Flexible, not the Importe format used for
    /// amounts; null omits it.
    /// </summary>
    [XmlIgnore] public decimal? TipoCambioP { get; set; }
    [XmlAttribute("TipoCambioP"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TipoCambioPXml { get => TipoCambioP.HasValue ? XmlFmt.Flexible(TipoCambioP.Value) : null; set => TipoCambioP = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal Monto { get; set; }
    [XmlAttribute("Monto"), EditorBrowsable(EditorBrowsableState.Never)]
    public string MontoXml { get => XmlFmt.Importe(Monto); set => Monto = XmlFmt.ParseDecimal(value); }

    /// <summary>
    /// Null omits the attribute, but an empty string is still written as an empty attribute.
    /// </summary>
    [XmlAttribute] public string? NumOperacion { get; set; }

    /// <summary>
    /// Unwrapped like the Pago list: each entry becomes a DoctoRelacionado element directly inside
    /// Pago.
    /// </summary>
    [XmlElement("DoctoRelacionado")]
    public List<DoctoRelacionado> DoctosRelacionados { get; set; } = new();

    /// <summary>
    /// Nothing here adds up the per-document taxes into these payment taxes; the caller must keep
    /// both consistent. Null writes no ImpuestosP element.
    /// </summary>
    [XmlElement("ImpuestosP")] public ImpuestosP? Impuestos { get; set; }
}

[XmlType("DoctoRelacionado", Namespace = CfdiConstantes.NamespacePago20)]
public class DoctoRelacionado
{
    /// <summary>
    /// Defaults to empty rather than null, so the attribute is always written; an unset id is
    /// serialized as an empty value instead of being left out.
    /// </summary>
    [XmlAttribute] public string IdDocumento { get; set; } = string.Empty;
    [XmlAttribute] public string? Serie { get; set; }
    [XmlAttribute] public string? Folio { get; set; }
    [XmlAttribute] public string MonedaDR { get; set; } = "MXN";

    [XmlIgnore] public decimal? EquivalenciaDR { get; set; }
    [XmlAttribute("EquivalenciaDR"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? EquivalenciaDRXml { get => EquivalenciaDR.HasValue ? XmlFmt.Flexible(EquivalenciaDR.Value) : null; set => EquivalenciaDR = value is null ? null : XmlFmt.ParseDecimal(value); }

    /// <summary>
    /// Defaults to 1. It is read back with int.Parse, so non-numeric text throws during
    /// deserialization.
    /// </summary>
    [XmlIgnore] public int NumParcialidad { get; set; } = 1;
    [XmlAttribute("NumParcialidad"), EditorBrowsable(EditorBrowsableState.Never)]
    public string NumParcialidadXml { get => NumParcialidad.ToString(); set => NumParcialidad = int.Parse(value); }

    /// <summary>
    /// The three balances are independent: nothing derives one from the others. With a previous
    /// balance of 1000 and a payment of 400, the caller must set ImpSaldoInsoluto to 600 itself.
    /// </summary>
    [XmlIgnore] public decimal ImpSaldoAnt { get; set; }
    [XmlAttribute("ImpSaldoAnt"), EditorBrowsable(EditorBrowsableState.Never)]
    public string ImpSaldoAntXml { get => XmlFmt.Importe(ImpSaldoAnt); set => ImpSaldoAnt = XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal ImpPagado { get; set; }
    [XmlAttribute("ImpPagado"), EditorBrowsable(EditorBrowsableState.Never)]
    public string ImpPagadoXml { get => XmlFmt.Importe(ImpPagado); set => ImpPagado = XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal ImpSaldoInsoluto { get; set; }
    [XmlAttribute("ImpSaldoInsoluto"), EditorBrowsable(EditorBrowsableState.Never)]
    public string ImpSaldoInsolutoXml { get => XmlFmt.Importe(ImpSaldoInsoluto); set => ImpSaldoInsoluto = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string ObjetoImpDR { get; set; } = "02"; // Sí objeto de impuesto.
    [XmlElement("ImpuestosDR")] public ImpuestosDR? Impuestos { get; set; }
}

[XmlType("ImpuestosDR", Namespace = CfdiConstantes.NamespacePago20)]
public class ImpuestosDR
{
    /// <summary>
    /// XmlArray with XmlArrayItem writes a wrapper element holding one child per entry, such as
    /// RetencionesDR containing RetencionDR items. Both lists use TrasladoRetencionDR, so only the
    /// element name tells them apart.
    /// </summary>
    [XmlArray("RetencionesDR"), XmlArrayItem("RetencionDR")]
    public List<TrasladoRetencionDR> Retenciones { get; set; } = new();
    [XmlArray("TrasladosDR"), XmlArrayItem("TrasladoDR")]
    public List<TrasladoRetencionDR> Traslados { get; set; } = new();

    // Las colecciones vacías se omiten: un <RetencionesDR /> o <TrasladosDR />
    // sin hijos viola el XSD.
    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;
    public bool ShouldSerializeTraslados() => Traslados.Count > 0;
}

[XmlType("TrasladoRetencionDR", Namespace = CfdiConstantes.NamespacePago20)]
public class TrasladoRetencionDR
{
    /// <summary>
    /// BaseDR, the tax key and the factor type are always written. The rate and amount are
    /// nullable, so a line can leave them out.
    /// </summary>
    [XmlIgnore] public decimal BaseDR { get; set; }
    [XmlAttribute("BaseDR"), EditorBrowsable(EditorBrowsableState.Never)]
    public string BaseDRXml { get => XmlFmt.Importe(BaseDR); set => BaseDR = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string ImpuestoDR { get; set; } = "002";
    [XmlAttribute] public string TipoFactorDR { get; set; } = "Tasa";

    [XmlIgnore] public decimal? TasaOCuotaDR { get; set; }
    /// <summary>
    /// Rates go through XmlFmt.Tasa, a different helper from the one used for amounts, so the two
    /// can have different formats.
    /// </summary>
    [XmlAttribute("TasaOCuotaDR"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TasaOCuotaDRXml { get => TasaOCuotaDR.HasValue ? XmlFmt.Tasa(TasaOCuotaDR.Value) : null; set => TasaOCuotaDR = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? ImporteDR { get; set; }
    [XmlAttribute("ImporteDR"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? ImporteDRXml { get => ImporteDR.HasValue ? XmlFmt.Importe(ImporteDR.Value) : null; set => ImporteDR = value is null ? null : XmlFmt.ParseDecimal(value); }
}

/// <summary>
/// The payment-level counterpart of ImpuestosDR, with the same wrapper lists and the same
/// suppression of empty lists, but separate types for retentions and transfers.
/// </summary>
[XmlType("ImpuestosP", Namespace = CfdiConstantes.NamespacePago20)]
public class ImpuestosP
{
    [XmlArray("RetencionesP"), XmlArrayItem("RetencionP")]
    public List<RetencionP> Retenciones { get; set; } = new();
    [XmlArray("TrasladosP"), XmlArrayItem("TrasladoP")]
    public List<TrasladoP> Traslados { get; set; } = new();

    // Las colecciones vacías se omiten: un <RetencionesP /> o <TrasladosP />
    // sin hijos viola el XSD.
    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;
    public bool ShouldSerializeTraslados() => Traslados.Count > 0;
}

/// <summary>
/// Unlike TrasladoP, its ImporteP is non-nullable and is always written.
/// </summary>
[XmlType("RetencionP", Namespace = CfdiConstantes.NamespacePago20)]
public class RetencionP
{
    [XmlAttribute] public string ImpuestoP { get; set; } = "002";

    [XmlIgnore] public decimal ImporteP { get; set; }
    [XmlAttribute("ImporteP"), EditorBrowsable(EditorBrowsableState.Never)]
    public string ImportePXml { get => XmlFmt.Importe(ImporteP); set => ImporteP = XmlFmt.ParseDecimal(value); }
}

[XmlType("TrasladoP", Namespace = CfdiConstantes.NamespacePago20)]
public class TrasladoP
{
    /// <summary>
    /// Mirrors TrasladoRetencionDR field for field with the P suffix: the base is always written,
    /// and the rate and amount are omitted when null.
    /// </summary>
    [XmlIgnore] public decimal BaseP { get; set; }
    [XmlAttribute("BaseP"), EditorBrowsable(EditorBrowsableState.Never)]
    public string BasePXml { get => XmlFmt.Importe(BaseP); set => BaseP = XmlFmt.ParseDecimal(value); }

    [XmlAttribute] public string ImpuestoP { get; set; } = "002";
    [XmlAttribute] public string TipoFactorP { get; set; } = "Tasa";

    [XmlIgnore] public decimal? TasaOCuotaP { get; set; }
    [XmlAttribute("TasaOCuotaP"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? TasaOCuotaPXml { get => TasaOCuotaP.HasValue ? XmlFmt.Tasa(TasaOCuotaP.Value) : null; set => TasaOCuotaP = value is null ? null : XmlFmt.ParseDecimal(value); }

    [XmlIgnore] public decimal? ImporteP { get; set; }
    [XmlAttribute("ImporteP"), EditorBrowsable(EditorBrowsableState.Never)]
    public string? ImportePXml { get => ImporteP.HasValue ? XmlFmt.Importe(ImporteP.Value) : null; set => ImporteP = value is null ? null : XmlFmt.ParseDecimal(value); }
}
