/*
 * Marks an entity whose rows belong to one account. FacturaDbContext writes the scope's account into
 * new rows that still carry CuentaId 0 and filters queries on it.
 */
namespace SolneNo.Data;

/// <summary>Entidad que pertenece a una cuenta (tenant).</summary>
public interface IPorCuenta
{
    int CuentaId { get; set; }
}
