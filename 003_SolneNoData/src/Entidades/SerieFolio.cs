/*
 * The last folio used for one series of one issuer RFC; the next invoice of the series takes
 * UltimoFolio + 1.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Consecutivo de folios por emisor y serie.</summary>
public class SerieFolio
{
    public int Id { get; set; }
    public string EmisorRfc { get; set; } = "";
    public string Serie { get; set; } = "";
    public int UltimoFolio { get; set; }
}
