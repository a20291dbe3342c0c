/*
 * A CFDI received by an account's company, downloaded from the SAT, with its XML and the figures
 * the reports, the DIOT and the deductions read.
 */
using Microsoft.EntityFrameworkCore;

namespace SolneNo.Data.Entidades;

/// <summary>CFDI recibido y su XML.</summary>
public class FacturaRecibida : IPorCuenta
{
    public Guid Id { get; set; }
    public int CuentaId { get; set; }
    public string Uuid { get; set; } = "";
    public string EmisorRfc { get; set; } = "";
    public string EmisorNombre { get; set; } = "";
    public string ReceptorRfc { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Total { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaRetenido { get; set; }
    public string Moneda { get; set; } = "";
    /// <summary>TipoCambio del CFDI a pesos; null en MXN.</summary>
    [Precision(18, 6)] public decimal? TipoCambio { get; set; }
    public string MetodoPago { get; set; } = "";
    public string? FormaPago { get; set; }
    public string UsoCfdi { get; set; } = "";
    public string PrimerConcepto { get; set; } = "";
    public string EstadoSat { get; set; } = "";
    public DateTime? UltimaConsultaSatUtc { get; set; }
    public DateTime DescargadaUtc { get; set; } = DateTime.UtcNow;
    public bool Deducible { get; set; } = true;
    public DateTime? FechaPagoUtc { get; set; }
    public string Xml { get; set; } = "";
}
