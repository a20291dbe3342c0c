/*
 * One entry of a SAT catalogue (c_ClaveProdServ, c_ClaveUnidad, c_RegimenFiscal...), told apart by
 * Tipo. Extra keeps any further column of the entry.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Clave de un catálogo del SAT.</summary>
public class CatalogoSat
{
    public int Id { get; set; }
    public string Tipo { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string? Extra { get; set; }
}
