/*
 * The account scope of the request in progress, as FacturaDbContext reads it: the account that
 * filters queries, the account new rows are saved under, and the user name for audit columns.
 */
namespace SolneNo.Data;

/// <summary>Alcance de cuenta de la solicitud en curso.</summary>
public interface IAlcanceCuenta
{
    /// <summary>Cuenta que filtra las consultas; null no filtra (p. ej. la cuenta casa ve todo).</summary>
    int? CuentaFiltro { get; }

    /// <summary>Cuenta con la que se guardan las filas nuevas.</summary>
    int CuentaId { get; }

    /// <summary>Usuario que hace la solicitud.</summary>
    string Usuario { get; }
}
