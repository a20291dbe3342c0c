/*
 * Positional records give the JSON shapes for the account calls; each is immutable, so a request
 * or reply is fixed once its constructor runs.
 */
using System.Text.Json;
using System.Net.Http;

namespace SolneNo.Desktop.Servicios;

/// <summary>
/// When System.Text.Json builds this from a reply that lacks the last three fields, their parameter
/// defaults fill them in.
/// </summary>
public sealed record LoginResponse(
    string Token,
    DateTime ExpiraUtc,
    string Rol,
    bool DebeCambiarPassword,
    int CuentaId = 0,
    string CuentaNombre = "",
    bool EsCasa = false);

public sealed record CambiarPasswordRequest(string PasswordActual, string PasswordNueva);
public sealed record RegistroRequest(string NombreCuenta, string NombreCompleto, string Email, string Password);
public sealed record CodigoRequest(string Email, string Codigo);
public sealed record EmailRequest(string Email);
public sealed record RestablecerRequest(string Email, string Codigo, string PasswordNueva);
/// <summary>
/// CodigoPruebas stays null unless the reply carries it.
/// </summary>
public sealed record MensajeResponse(string Mensaje, string? CodigoPruebas = null);
