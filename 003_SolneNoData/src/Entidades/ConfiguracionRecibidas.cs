/*
 * The single row of settings for the automatic verification of pending download requests.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Configuración de la verificación automática de recibidas.</summary>
public class ConfiguracionRecibidas
{
    public int Id { get; set; }
    public bool VerificacionAutomatica { get; set; }
    public int IntervaloMinutos { get; set; } = 60;
    public DateTime ActualizadoUtc { get; set; } = DateTime.UtcNow;
}
