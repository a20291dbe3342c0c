/*
 * Immutable records that carry provider settings, recipient fiscal data and the password-reset
 * exchange; they hold no logic.
 */
namespace SolneNo.Desktop.Servicios;

/// <summary>
/// Callers that omit the last three arguments get AmbienteActivo "Pruebas" and both profile flags
/// false.
/// </summary>
public sealed record ConfigTimbradoResponse(
    string   ProveedorActivo,
    string   UrlBase,
    string   Usuario,
    bool     Sandbox,
    bool     TienePassword,
    string[] ProveedoresActivables,
    string[] ProveedoresConocidos,
    DateTime ActualizadoUtc,
    string   AmbienteActivo  = "Pruebas",
    bool     TienePerfilPruebas = false,
    bool     TienePerfilProduccion = false);

/// <summary>
/// The last two fields default to null and can be left out.
/// </summary>
public sealed record ReceptorRequest(
    string  Rfc,
    string  Nombre,
    string  CodigoPostal,
    string  RegimenFiscal,
    string  UsoCfdi,
    string? ResidenciaFiscal = null,
    string? NumRegIdTrib     = null);

/// <summary>
/// PasswordTemporal defaults to null, so a request can be built without choosing a password.
/// </summary>
public sealed record ResetPasswordRequest(
    string? PasswordTemporal = null);

public sealed record ResetPasswordResponse(
    string PasswordTemporal);
