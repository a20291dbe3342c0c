/*
 * A frequent invoice line of an account's catalogue; VecesUsado counts how often it was used so
 * the most used come first.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Concepto frecuente reutilizable al facturar.</summary>
public class ConceptoFrecuente : IPorCuenta
{
    public int Id { get; set; }
    public int CuentaId { get; set; }
    public string ClaveProdServ { get; set; } = "";
    public string ClaveUnidad { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public decimal ValorUnitario { get; set; }
    public string? Iva { get; set; } = "16";
    public decimal? RetIsrTasa { get; set; }
    public decimal? RetIvaTasa { get; set; }
    public decimal? IepsTasa { get; set; }
    public decimal? IepsCuota { get; set; }
    public string? NoIdentificacion { get; set; }
    public string? Unidad { get; set; }
    public int VecesUsado { get; set; }
    public bool Activo { get; set; } = true;
}
