/*
 * The single row of global stamping settings: the active PAC and its credentials, the active
 * environment, and the stamp balance under which an alert is shown.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Configuración global del proveedor de timbrado.</summary>
public class ConfiguracionTimbrado
{
    public int Id { get; set; }
    public string ProveedorActivo { get; set; } = "";
    public string UrlBase { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string? PasswordCifrada { get; set; }
    public bool Sandbox { get; set; } = true;
    /// <summary>"Pruebas" o "Produccion".</summary>
    public string AmbienteActivo { get; set; } = "Pruebas";
    public int UmbralTimbres { get; set; }
    public DateTime ActualizadoUtc { get; set; } = DateTime.UtcNow;
}
