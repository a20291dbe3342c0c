/*
 * A user of an account. It signs in with Email; a self-registered user must confirm the e-mail
 * first. CodigoHash holds the hashed one-time code of a confirmation or recovery, and
 * CodigoProposito says which one it is.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Usuario que inicia sesión en una cuenta.</summary>
public class Usuario : IPorCuenta
{
    public int Id { get; set; }
    public int CuentaId { get; set; }
    public string Email { get; set; } = "";
    public string? NombreCompleto { get; set; }
    public string PasswordHash { get; set; } = "";
    /// <summary>"Admin" u otro rol.</summary>
    public string Rol { get; set; } = "";
    public bool Activo { get; set; } = true;
    public bool DebeCambiarPassword { get; set; }
    public bool EmailConfirmado { get; set; }
    public string? CodigoHash { get; set; }
    public string? CodigoProposito { get; set; }
    public DateTime? CodigoExpiraUtc { get; set; }
    public DateTime CreadoUtc { get; set; } = DateTime.UtcNow;
}
