/*
 * One application of an advance invoice (anticipo) to an income invoice, with the credit note
 * (egreso) issued for it. The advance's balance is its total less the sum of its applications.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Aplicación de un anticipo contra una factura de ingreso.</summary>
public class AplicacionAnticipo
{
    public int Id { get; set; }
    public Guid AnticipoFacturaId { get; set; }
    public Guid FacturaIngresoId { get; set; }
    public Guid? FacturaEgresoId { get; set; }
    public decimal Monto { get; set; }
    public DateTime AplicadaUtc { get; set; } = DateTime.UtcNow;
}
