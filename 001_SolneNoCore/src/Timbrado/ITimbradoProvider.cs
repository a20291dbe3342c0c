namespace SolneNo.Core.Timbrado;

/// <summary>
/// Prestador de timbrado (PAC). Recibe el CFDI 4.0 sellado y devuelve el
/// XML timbrado con el complemento TimbreFiscalDigital.
/// </summary>
public interface ITimbradoProvider
{
  /// <summary>Indica si el proveedor no tiene validez fiscal (stub/demo).</summary>
  bool SinValidezFiscal { get; }

  /// <summary>Envía el CFDI sellado al PAC.</summary>
  Task<ResultadoTimbrado> TimbrarAsync(string xmlSellado, CancellationToken ct = default);

  /// <summary>Cancela el CFDI según la solicitud indicada.</summary>
  Task<ResultadoCancelacion> CancelarAsync(SolicitudCancelacion solicitud, CancellationToken ct = default);
}
