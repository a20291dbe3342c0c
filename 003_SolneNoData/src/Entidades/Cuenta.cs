/*
 * An account (tenant). Account 1 is the house account seeded by FacturaDbContext; Origen tells
 * whether an account was created by the house ("Casa") or self-registered ("Registro").
 */
namespace SolneNo.Data.Entidades;

/// <summary>Cuenta (tenant) que agrupa usuarios, empresas y comprobantes.</summary>
public class Cuenta
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public bool EsCasa { get; set; }
    public bool Activa { get; set; } = true;
    public string Origen { get; set; } = "Casa";
    public DateTime CreadaUtc { get; set; } = DateTime.UtcNow;
}
