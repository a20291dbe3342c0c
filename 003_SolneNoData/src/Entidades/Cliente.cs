/*
 * A customer of an account's catalogue, with the receiver data an invoice needs.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Cliente (receptor) del catálogo de una cuenta.</summary>
public class Cliente : IPorCuenta
{
    public int Id { get; set; }
    public int CuentaId { get; set; }
    public string Rfc { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string CodigoPostal { get; set; } = "";
    public string RegimenFiscal { get; set; } = "";
    public string UsoCfdiDefault { get; set; } = "G03";
    public string? Email { get; set; }
    public bool Activo { get; set; } = true;
}
