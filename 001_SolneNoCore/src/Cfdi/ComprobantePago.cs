/*
 * Maps the Pagos 2.0 complement onto classes for XmlSerializer. Pagos holds one Totales and a list
 * of Pago. Each Pago holds its DoctoRelacionado entries and an optional ImpuestosP, and each
 * DoctoRelacionado holds an optional ImpuestosDR with transfer and withholding lines. Amounts live
 * in XmlIgnore decimal properties, and a paired string property formats and parses them through
 * XmlFmt, so code works with numbers and only the serializer handles text. Optional parts are
 * dropped through DefaultValue attributes, null values and ShouldSerialize methods, and
 * ComprobantePagoFactory fills every value.
 */
using System.Xml.Serialization;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Complemento «Pagos 2.0» con el que se emite el Recibo Electrónico de Pago (REP, tipo «P»). Lista todos los pagos recibidos en el periodo y aplica
/// cada uno a uno o varios documentos. No lleva impuestos en el concepto comprobante, pero sí los lleva por
/// documento relacionado (objetoImpDR) y a nivel de pago (ImpuestosP).
/// </summary>
[XmlRoot("Pagos", Namespace = CfdiNamespaces.Pagos20)]
public class Pagos
{
    /// <summary>Totales del periodo de REP. Opcional en el complemento; presente cuando se manejan impuestos.</summary>
    [XmlElement("Totales")]
    public PagosTotales Totales { get; set; } = null!;

    /// <summary>Uno por cada registro de pago (forma de pago y pares fecha-monto) recibido en el periodo.</summary>
    [XmlElement("Pago")]
    public List<Pago> ListaPagos { get; set; } = new();
}

/// <summary>
/// Totales del REP. Los TotalTrasladosBaseIVAxx/TotalTrasladosImpuestoIVAxx amparan los pagos gravados a esa tasa; exento y no
/// objeto tienen solo su base. Las retenciones del periodo (derivadas de las de los pagos) se declaran agrupadas por impuesto.
/// </summary>
[XmlType("Totales", Namespace = CfdiNamespaces.Pagos20)]
public class PagosTotales
{
    /// <summary>
    /// Every total below is such a pair: XmlSerializer reads and writes the string, which converts
    /// through XmlFmt, while code sets the XmlIgnore decimal beside it. XmlSerializer skips an
    /// attribute whose getter returns null or a value equal to its DefaultValue.
    /// </summary>
    [XmlAttribute("TotalRetencionesIVA")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalRetencionesIVAXml { get => XmlFmt.Importe(TotalRetencionesIVA); set => TotalRetencionesIVA = XmlFmt.ParseDecimalOptional(value); }
    /// <summary>
    /// The factory fills the three withholding totals with the summed withholdings for codes 002,
    /// 001 and 003 in turn, converted to pesos. Each total stays null when no withholding with that
    /// code was gathered.
    /// </summary>
    [XmlIgnore] public decimal? TotalRetencionesIVA { get; set; }

    [XmlAttribute("TotalRetencionesISR")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalRetencionesISRXml { get => XmlFmt.Importe(TotalRetencionesISR); set => TotalRetencionesISR = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalRetencionesISR { get; set; }

    [XmlAttribute("TotalRetencionesIEPS")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalRetencionesIEPSXml { get => XmlFmt.Importe(TotalRetencionesIEPS); set => TotalRetencionesIEPS = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalRetencionesIEPS { get; set; }

    /// <summary>
    /// The IVA16 base and amount come from the payment's transfer group keyed by 002, Tasa and
    /// 0.16. The 8 and 0 pairs below use the same lookup with their own rates.
    /// </summary>
    [XmlAttribute("TotalTrasladosBaseIVA16")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosBaseIVA16Xml { get => XmlFmt.Importe(TotalTrasladosBaseIVA16); set => TotalTrasladosBaseIVA16 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosBaseIVA16 { get; set; }

    [XmlAttribute("TotalTrasladosImpuestoIVA16")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosImpuestoIVA16Xml { get => XmlFmt.Importe(TotalTrasladosImpuestoIVA16); set => TotalTrasladosImpuestoIVA16 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA16 { get; set; }

    [XmlAttribute("TotalTrasladosBaseIVA8")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosBaseIVA8Xml { get => XmlFmt.Importe(TotalTrasladosBaseIVA8); set => TotalTrasladosBaseIVA8 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosBaseIVA8 { get; set; }

    [XmlAttribute("TotalTrasladosImpuestoIVA8")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosImpuestoIVA8Xml { get => XmlFmt.Importe(TotalTrasladosImpuestoIVA8); set => TotalTrasladosImpuestoIVA8 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA8 { get; set; }

    [XmlAttribute("TotalTrasladosBaseIVA0")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosBaseIVA0Xml { get => XmlFmt.Importe(TotalTrasladosBaseIVA0); set => TotalTrasladosBaseIVA0 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosBaseIVA0 { get; set; }

    [XmlAttribute("TotalTrasladosImpuestoIVA0")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosImpuestoIVA0Xml { get => XmlFmt.Importe(TotalTrasladosImpuestoIVA0); set => TotalTrasladosImpuestoIVA0 = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TotalTrasladosImpuestoIVA0 { get; set; }

    [XmlAttribute("TotalTrasladosBaseIVAExento")]
    [System.ComponentModel.DefaultValue("")]
    public string? TotalTrasladosBaseIVAExentoXml { get => XmlFmt.Importe(TotalTrasladosBaseIVAExento); set => TotalTrasladosBaseIVAExento = XmlFmt.ParseDecimalOptional(value); }
    /// <summary>
    /// Exempt IVA has only a base. The factory reads the group keyed with a null rate, because
    /// exempt lines are stored without TasaOCuotaDR.
    /// </summary>
    [XmlIgnore] public decimal? TotalTrasladosBaseIVAExento { get; set; }

    /// <summary>Suma de los Monto de todos los pagos del periodo. Siempre se incluye.</summary>
    [XmlAttribute("MontoTotalPagos")]
    public string MontoTotalPagosXml { get => XmlFmt.Importe(MontoTotalPagos); set => MontoTotalPagos = XmlFmt.ParseDecimal(value); }
    /// <summary>
    /// Not nullable and without DefaultValue, so it is always written, even at zero. The factory
    /// sets it to the sum of every MontoPagado, converted to pesos and rounded to two decimals.
    /// </summary>
    [XmlIgnore] public decimal MontoTotalPagos { get; set; }
}

/// <summary>Un pago dentro del complemento Pagos: forma/moneda del pago, fecha-hora, monto y los documentos que liquida.</summary>
[XmlType("Pago", Namespace = CfdiNamespaces.Pagos20)]
public class Pago
{
    /// <summary>Fecha y hora del pago. Se serializa en formato ISO-8601 fijo, sin desfase de zona horaria.</summary>
    [XmlAttribute("FechaPago")]
    [System.ComponentModel.DefaultValue("")]
    public string FechaPagoXml { get => CfdiDateTime.FormatLocal(FechaPago); set => FechaPago = CfdiDateTime.Parse(value); }
    /// <summary>
    /// The factory copies the payment date it receives unchanged, and the string property formats
    /// and parses it through CfdiDateTime.
    /// </summary>
    [XmlIgnore] public DateTime FechaPago { get; set; }

    [XmlAttribute("FormaDePagoP")]
    public string FormaDePagoP { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to XXX, but the factory always overwrites it with the currency it is given.
    /// </summary>
    [XmlAttribute("MonedaP")]
    public string MonedaP { get; set; } = "XXX";

    /// <summary>Obligatorio cuando MonedaP no es MXN.</summary>
    [XmlAttribute("TipoCambioP")]
    [System.ComponentModel.DefaultValue("")]
    public string? TipoCambioPXml { get => XmlFmt.Importe(TipoCambioP); set => TipoCambioP = XmlFmt.ParseDecimalOptional(value); }
    /// <summary>
    /// The factory sets 1 for MXN and otherwise uses the caller's rate, after checking that a
    /// non-MXN rate is present and positive.
    /// </summary>
    [XmlIgnore] public decimal? TipoCambioP { get; set; }

    [XmlAttribute("Monto")]
    public string MontoXml { get => XmlFmt.Importe(Monto); set => Monto = XmlFmt.ParseDecimal(value); }
    /// <summary>
    /// Always written. The factory sets it to the plain sum of MontoPagado over all documents, in
    /// the payment currency and without rounding.
    /// </summary>
    [XmlIgnore] public decimal Monto { get; set; }

    /// <summary>
    /// The factory adds one entry per DocumentoPagado, in the order the caller passed them.
    /// </summary>
    [XmlElement("DoctoRelacionado")]
    public List<DoctoRelacionado> DoctosRelacionados { get; set; } = new();

    /// <summary>Impuestos del pago, cuando aplica. Opcional. Presente cuando hay impuestos.</summary>
    [XmlElement("ImpuestosP")]
    public ImpuestosP? Impuestos { get; set; }

    /// <summary>
    /// XmlSerializer calls a ShouldSerialize method named after a member to decide whether to write
    /// that member. A null Impuestos therefore leaves out ImpuestosP entirely, and the factory
    /// leaves it null when no document produced tax lines.
    /// </summary>
    public bool ShouldSerializeImpuestos() => Impuestos is not null;
}

/// <summary>
/// Documento que liquida (total o parcialmente) el pago. ImpSaldoAnt y ImpPagado deben formar ImpSaldoInsoluto =
/// ImpSaldoAnt − ImpPagado. Serie se omite sin serie en el emisor. ObjetoImpDR "01" si el documento no lleva impuestos; "02" si los proyecta.
/// </summary>
[XmlType("DoctoRelacionado", Namespace = CfdiNamespaces.Pagos20)]
public class DoctoRelacionado
{
    [XmlAttribute("IdDocumento")]
    public string IdDocumento { get; set; } = string.Empty;

    /// <summary>
    /// Serie and Folio are dropped from the XML when null, through the ShouldSerialize methods
    /// below.
    /// </summary>
    [XmlAttribute("Serie")]
    public string? Serie { get; set; }

    [XmlAttribute("Folio")]
    public string? Folio { get; set; }

    /// <summary>
    /// Defaults to MXN; the factory overwrites it with the payment currency.
    /// </summary>
    [XmlAttribute("MonedaDR")]
    public string MonedaDR { get; set; } = "MXN";

    [XmlAttribute("EquivalenciaDR")]
    [System.ComponentModel.DefaultValue("")]
    public string? EquivalenciaDRXml { get => XmlFmt.Importe(EquivalenciaDR); set => EquivalenciaDR = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? EquivalenciaDR { get; set; }

    /// <summary>
    /// A plain int, so it is always written, even when left at 0.
    /// </summary>
    [XmlAttribute("NumParcialidad")]
    public int NumParcialidad { get; set; }

    /// <summary>
    /// The three balances are non-nullable and always written. The factory passes the previous
    /// balance and the amount paid, and sets the unpaid balance to their difference, e.g. 1000 −
    /// 400 = 600.
    /// </summary>
    [XmlAttribute("ImpSaldoAnt")]
    public string ImpSaldoAntXml { get => XmlFmt.Importe(ImpSaldoAnt); set => ImpSaldoAnt = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal ImpSaldoAnt { get; set; }

    [XmlAttribute("ImpPagado")]
    public string ImpPagadoXml { get => XmlFmt.Importe(ImpPagado); set => ImpPagado = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal ImpPagado { get; set; }

    [XmlAttribute("ImpSaldoInsoluto")]
    public string ImpSaldoInsolutoXml { get => XmlFmt.Importe(ImpSaldoInsoluto); set => ImpSaldoInsoluto = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal ImpSaldoInsoluto { get; set; }

    /// <summary>Vigente desde CFDI 4.0: el documento proyecta impuestos. Si es 02, el nodo ImpuestosDR es obligatorio.</summary>
    [XmlAttribute("ObjetoImpDR")]
    public string ObjetoImpDR { get; set; } = "01";

    /// <summary>
    /// The factory creates this node only when the document yielded tax lines, which is the same
    /// test that sets ObjetoImpDR to 02.
    /// </summary>
    [XmlElement("ImpuestosDR")]
    public ImpuestosDR? Impuestos { get; set; }

    public bool ShouldSerializeSerie() => Serie is not null;
    public bool ShouldSerializeFolio() => Folio is not null;
    public bool ShouldSerializeImpuestos() => Impuestos is not null;
}

/// <summary>
/// Impuestos de un documento relacionado, conforme al anexo 4. Un Traslado o
/// una Retencion por concepto/tasa. Si el documento no lleva impuestos, no se
/// incluye el nodo y ObjetoImpDR vale 01. Si el documento traslada o retiene, van aquí y ObjetoImpDR vale 02.
/// </summary>
[XmlType("ImpuestosDR", Namespace = CfdiNamespaces.Pagos20)]
public class ImpuestosDR
{
    /// <summary>
    /// An empty list also leaves out its wrapper element, so a document with only withholdings
    /// writes no TrasladosDR.
    /// </summary>
    public bool ShouldSerializeTraslados() => Traslados.Count > 0;
    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;

    /// <summary>
    /// Transfers and withholdings share the TrasladoRetencionDR type; only the list that holds an
    /// entry tells them apart in the XML.
    /// </summary>
    [XmlArray("TrasladosDR")]
    [XmlArrayItem("TrasladoDR")]
    public List<TrasladoRetencionDR> Traslados { get; set; } = new();

    [XmlArray("RetencionesDR")]
    [XmlArrayItem("RetencionDR")]
    public List<TrasladoRetencionDR> Retenciones { get; set; } = new();
}

/// <summary>Traslado o retención dentro de un documento relacionado de un pago. TasaOCuotaDR solo cuando TipoFactorDR es Tasa o Cuota.</summary>
[XmlType("TrasladoRetencionDR", Namespace = CfdiNamespaces.Pagos20)]
public class TrasladoRetencionDR
{
    /// <summary>
    /// Always written, including on Exento lines, and holds the base already prorated by the share
    /// paid.
    /// </summary>
    [XmlAttribute("BaseDR")]
    public string BaseDRXml { get => XmlFmt.Importe(BaseDR); set => BaseDR = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal BaseDR { get; set; }

    [XmlAttribute("ImpuestoDR")]
    public string ImpuestoDR { get; set; } = string.Empty;

    [XmlAttribute("TipoFactorDR")]
    public string TipoFactorDR { get; set; } = "Tasa";

    /// <summary>
    /// The factory sets this to null on Exento lines and copies the source rate otherwise.
    /// </summary>
    [XmlAttribute("TasaOCuotaDR")]
    [System.ComponentModel.DefaultValue("")]
    public string? TasaOCuotaDRXml { get => XmlFmt.Importe(TasaOCuotaDR); set => TasaOCuotaDR = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TasaOCuotaDR { get; set; }

    /// <summary>
    /// Null when the line is Exento or the source line has no Importe. Otherwise it is the source
    /// amount times the share paid, rounded to two decimals.
    /// </summary>
    [XmlAttribute("ImporteDR")]
    [System.ComponentModel.DefaultValue("")]
    public string? ImporteDRXml { get => XmlFmt.Importe(ImporteDR); set => ImporteDR = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? ImporteDR { get; set; }
}

/// <summary>
/// Impuestos a nivel de pago, conforme al anexo 17 del SAT. Si el pago no lleva
/// impuestos, no se incluye el nodo.
/// </summary>
[XmlType("ImpuestosP", Namespace = CfdiNamespaces.Pagos20)]
public class ImpuestosP
{
    /// <summary>
    /// The same ShouldSerialize pattern applies here: an empty list omits RetencionesP or
    /// TrasladosP.
    /// </summary>
    public bool ShouldSerializeRetenciones() => Retenciones.Count > 0;
    public bool ShouldSerializeTraslados() => Traslados.Count > 0;

    [XmlArray("RetencionesP")]
    [XmlArrayItem("RetencionP")]
    public List<RetencionP> Retenciones { get; set; } = new();

    [XmlArray("TrasladosP")]
    [XmlArrayItem("TrasladoP")]
    public List<TrasladoP> Traslados { get; set; } = new();
}

/// <summary>
/// One entry per tax code. The factory sums every withholding with that code across all documents,
/// whatever the rate, and writes the entries sorted by code.
/// </summary>
[XmlType("RetencionP", Namespace = CfdiNamespaces.Pagos20)]
public class RetencionP
{
    [XmlAttribute("ImpuestoP")]
    public string ImpuestoP { get; set; } = string.Empty;

    /// <summary>
    /// Always written, in the payment currency; unlike the Totales, it is not converted to pesos.
    /// </summary>
    [XmlAttribute("ImporteP")]
    public string ImportePXml { get => XmlFmt.Importe(ImporteP); set => ImporteP = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal ImporteP { get; set; }
}

/// <summary>Traslado de IVA/IEPS del pago.</summary>
[XmlType("TrasladoP", Namespace = CfdiNamespaces.Pagos20)]
public class TrasladoP
{
    /// <summary>
    /// Sum of the prorated bases of every transfer line that shares tax, factor type and rate, kept
    /// in the payment currency.
    /// </summary>
    [XmlAttribute("BaseP")]
    public string BasePXml { get => XmlFmt.Importe(BaseP); set => BaseP = XmlFmt.ParseDecimal(value); }
    [XmlIgnore] public decimal BaseP { get; set; }

    [XmlAttribute("ImpuestoP")]
    public string ImpuestoP { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Tasa. The factory copies the group's factor type, so an Exento group writes
    /// Exento with neither rate nor amount.
    /// </summary>
    [XmlAttribute("TipoFactorP")]
    public string TipoFactorP { get; set; } = "Tasa";

    /// <summary>Tasa del traslado (por ejemplo 0.160000). Solo va junto con esta, no con TipoFactorP de valor Exento.</summary>
    [XmlAttribute("TasaOCuotaP")]
    [System.ComponentModel.DefaultValue("")]
    public string? TasaOCuotaPXml { get => XmlFmt.Importe(TasaOCuotaP); set => TasaOCuotaP = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? TasaOCuotaP { get; set; }

    /// <summary>Importe del traslado. Solo va junto con esta, no con TipoFactorP de valor Exento.</summary>
    [XmlAttribute("ImporteP")]
    [System.ComponentModel.DefaultValue("")]
    public string? ImportePXml { get => XmlFmt.Importe(ImporteP); set => ImporteP = XmlFmt.ParseDecimalOptional(value); }
    [XmlIgnore] public decimal? ImporteP { get; set; }
}
