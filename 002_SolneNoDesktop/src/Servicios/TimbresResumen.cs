namespace SolneNo.Desktop.Servicios;

/// <summary>Saldo de timbres y ultimos movimientos.</summary>
public sealed record TimbresResumen(int Saldo, int Comprados, int Consumidos, int Umbral, bool Alerta,
    List<MovimientoTimbresResumen> Movimientos);

/// <summary>Solicitud de descarga.</summary>
public sealed record SolicitudDescargaResumen(Guid Id, string IdSolicitudSat, DateTime Desde, DateTime Hasta,
    string Estado, string? MensajeError, int Paquetes, int? FacturasEncontradas, int FacturasGuardadas,
    DateTime CreadaUtc, DateTime? UltimaVerificacionUtc, DateTime? DescargadaUtc, string RfcSolicitante = "");

/// <summary>Estado de la verificacion automatica de recibidas.</summary>
public sealed record ConfigRecibidasResponse(bool VerificacionAutomatica, int IntervaloMinutos, DateTime ActualizadoUtc);

/// <summary>Resumen de la FIEL guardada para una empresa.</summary>
public sealed record FielResumen(int EmpresaId, string Rfc, string? Nombre, bool TieneFiel,
    DateTime? VigenteHasta, bool Vencida, bool PorVencer, DateTime? ActualizadoUtc);
