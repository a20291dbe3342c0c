/*
 * One movement of the prepaid stamp balance: a purchase adds stamps, a stamping consumes one. The
 * balance is the stamps bought less the stamps consumed.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Movimiento de la bolsa de timbres.</summary>
public class MovimientoTimbres
{
    public int Id { get; set; }
    /// <summary>"Compra" o "Consumo".</summary>
    public string Tipo { get; set; } = "";
    public int Cantidad { get; set; }
    public string Nota { get; set; } = "";
    public DateTime CreadoUtc { get; set; } = DateTime.UtcNow;
}
