namespace SolneNo.Core.Fiscal;

/// <summary>
/// Método de cálculo del ISR retenido, fijado en la configuración fiscal del emisor.
/// </summary>
public enum MetodoIsr
{
  /// <summary>RESICO personas físicas.</summary>
  ResicoPersonaFisica,

  /// <summary>Personas físicas con actividad empresarial o profesional.</summary>
  PersonaFisicaActividad,

  /// <summary>Personas físicas por arrendamiento.</summary>
  PersonaFisicaArrendamiento,

  /// <summary>Personas morales, régimen general.</summary>
  PersonaMoralGeneral,

  /// <summary>RESICO personas morales.</summary>
  ResicoPersonaMoral,

  /// <summary>Sin retención de ISR.</summary>
  SinIsr,

  /// <summary>Combinaciones no soportadas.</summary>
  NoSoportado
}
