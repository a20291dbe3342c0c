/*
 * An issued CFDI (ingreso, egreso or pago) with its XML. A payment receipt or credit note points to
 * the invoice it relates to through FacturaRelacionadaId; MontoPago holds the amount a payment
 * receipt settles. Collection of PUE invoices is recorded in the *Cobro fields.
 */
using Microsoft.EntityFrameworkCore;

namespace SolneNo.Data.Entidades;

/// <summary>CFDI emitido y su XML.</summary>
public class FacturaEmitida : IPorCuenta
{
    public Guid Id { get; set; }
    public int CuentaId { get; set; }
    /// <summary>I ingreso, E egreso, P pago.</summary>
    public string Tipo { get; set; } = "I";
    public string EmisorRfc { get; set; } = "";
    public string ReceptorRfc { get; set; } = "";
    public string ReceptorNombre { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Folio { get; set; } = "";
    public string Moneda { get; set; } = "MXN";
    /// <summary>TipoCambio del CFDI a pesos; null en MXN.</summary>
    [Precision(18, 6)] public decimal? TipoCambio { get; set; }
    public string? MetodoPago { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public decimal ImpuestosTrasladados { get; set; }
    public decimal ImpuestosRetenidos { get; set; }
    public decimal RetenidoIsr { get; set; }
    public decimal RetenidoIva { get; set; }
    public EstadoFactura Estado { get; set; } = EstadoFactura.Sellada;
    public DateTime FechaEmision { get; set; }
    public string Xml { get; set; } = "";

    // Timbre.
    public string? Uuid { get; set; }
    public bool TimbradoSimulado { get; set; }

    /// <summary>Factura de anticipo (sus aplicaciones están en AplicacionAnticipo).</summary>
    public bool EsAnticipo { get; set; }

    // Pago, nota de crédito o sustitución: factura relacionada y monto pagado.
    public Guid? FacturaRelacionadaId { get; set; }
    public decimal? MontoPago { get; set; }

    // Cancelación.
    public string? MotivoCancelacion { get; set; }
    public string? FolioSustitucion { get; set; }
    public DateTime? FechaCancelacionUtc { get; set; }
    public string? AcuseCancelacion { get; set; }

    // Cobro de facturas PUE (MarcarCobroRequest).
    public DateTime? FechaCobroUtc { get; set; }
    public string? FormaPagoCobro { get; set; }
    public string? ReferenciaCobro { get; set; }

    // Estatus en el SAT.
    public string? EstadoSat { get; set; }
    public DateTime? UltimaConsultaSatUtc { get; set; }

    // Auditoría.
    public string? CreadaPor { get; set; }
    public string? CanceladaPor { get; set; }
    public string? CobradaPor { get; set; }
}
