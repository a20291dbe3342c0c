/*
 * A bulk download request sent to the SAT for the CFDI received by RfcSolicitante in a period, and
 * how far it went.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Solicitud de descarga masiva de CFDI recibidos.</summary>
public class SolicitudDescargaSat : IPorCuenta
{
    public Guid Id { get; set; }
    public int CuentaId { get; set; }
    public string IdSolicitudSat { get; set; } = "";
    public string RfcSolicitante { get; set; } = "";
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    /// <summary>Estado de la solicitud, p. ej. "Terminada".</summary>
    public string Estado { get; set; } = "";
    public string? MensajeError { get; set; }
    public int Paquetes { get; set; }
    public int? FacturasEncontradas { get; set; }
    public int FacturasGuardadas { get; set; }
    public DateTime CreadaUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UltimaVerificacionUtc { get; set; }
    public DateTime? DescargadaUtc { get; set; }
}
