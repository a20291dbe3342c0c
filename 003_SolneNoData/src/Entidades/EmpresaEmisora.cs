/*
 * An issuing company of an account: its fiscal data, its CSD (certificate, key and password) used
 * to seal CFDI, its e.firma used for SAT downloads, and its settings for the fiscal calculations.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Empresa emisora con su CSD, su e.firma y su configuración fiscal.</summary>
public class EmpresaEmisora : IPorCuenta
{
    public int Id { get; set; }
    public int CuentaId { get; set; }
    public string Rfc { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string RegimenFiscal { get; set; } = "";
    public string LugarExpedicion { get; set; } = "";
    public bool Activa { get; set; } = true;
    public DateTime CreadaUtc { get; set; } = DateTime.UtcNow;

    // CSD (.cer y .key tal cual se subieron) y su contraseña.
    public byte[]? CsdCer { get; set; }
    public byte[]? CsdKey { get; set; }
    public string? CsdPassword { get; set; }
    public string? CsdNoCertificado { get; set; }
    public DateTime? CsdVigenteHasta { get; set; }

    // e.firma (FIEL) para la descarga masiva del SAT.
    public byte[]? FielCer { get; set; }
    public byte[]? FielKey { get; set; }
    public string? FielPassword { get; set; }
    public string? FielNombre { get; set; }
    public DateTime? FielVigenteHasta { get; set; }
    public DateTime? FielActualizadoUtc { get; set; }

    // Configuración fiscal (ConfigFiscalEmisorRequest).
    public decimal? CoeficienteUtilidad { get; set; }
    public decimal PerdidasFiscalesPendientes { get; set; }
    public decimal PtuPagada { get; set; }
    public bool DeduccionCiega { get; set; } = true;
    public decimal PredialAnual { get; set; }
}
