/*
 * A pre-invoice: the invoice request kept as JSON (RequestJson) until the customer approves it and
 * it is issued as FacturaId. Folio comes from a database sequence.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Prefactura (pre-borrador) de una cuenta.</summary>
public class Prefactura : IPorCuenta
{
    public Guid Id { get; set; }
    public int CuentaId { get; set; }
    public long Folio { get; set; }
    public string? EmisorRfc { get; set; }
    public string? ReceptorRfc { get; set; }
    public string? ReceptorNombre { get; set; }
    public decimal Total { get; set; }
    public string? Moneda { get; set; }
    public EstadoPrefactura Estado { get; set; } = EstadoPrefactura.Pendiente;
    /// <summary>EmitirFacturaRequest serializado.</summary>
    public string RequestJson { get; set; } = "";
    public Guid? FacturaId { get; set; }
    public DateTime? EmailEnviadoUtc { get; set; }
    public DateTime CreadaUtc { get; set; } = DateTime.UtcNow;
    public string? CreadaPor { get; set; }
}
