namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Resumen fiscal anual acumulado del Régimen Simplificado de Confianza.
/// </summary>
public sealed record ResumenFiscalResicoAnual(
    string EmisorRfc,
    string EmisorNombre,
    string RegimenFiscal,
    bool EsResico,
    int Anio,
    decimal IngresoAcumulado,
    decimal LimiteAnual,
    decimal PorcentajeLimite,
    bool LimiteExcedido,
    decimal IsrCausadoAcumulado,
    decimal IsrACargoAcumulado,
    decimal RetencionIsrAcumulada,
    bool HayTimbresSimulados,
    int ComprobantesOtraMoneda,
    decimal IvaCobradoAcumulado,
    decimal IvaAcreditableAcumulado,
    decimal IvaACargoAcumulado,
    decimal IngresoProyectadoAnual,
    bool AlertaProyeccionLimite,
    int MesesConCargoVencido,
    List<DeterminacionResicoMensual> Meses,
    string MetodoIsr = "",
    string MetodoDescripcion = "",
    bool IsrSoportado = true,
    decimal DeduccionesAcumuladas = 0m,
    bool TieneFiel = false,
    List<string>? Avisos = null);
