/*
 * Stamping settings kept per environment, so switching between Pruebas and Produccion restores the
 * provider and credentials of that environment.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Perfil de timbrado de un ambiente.</summary>
public class PerfilTimbrado
{
    public int Id { get; set; }
    public string Ambiente { get; set; } = "";
    public string ProveedorActivo { get; set; } = "";
    public string UrlBase { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string? PasswordCifrada { get; set; }
    public DateTime ActualizadoUtc { get; set; } = DateTime.UtcNow;
}
