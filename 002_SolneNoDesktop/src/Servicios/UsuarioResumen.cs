/*
 * Immutable positional records carry user and account summaries, creation requests and
 * stamping-provider settings, and get value equality from the record type. Trailing parameters
 * have defaults, so callers may omit them: an omitted CuentaId in UsuarioResumen is 0 but null in
 * CrearUsuarioRequest, Origen defaults to "Casa", and Sandbox defaults to true.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SolneNo.Desktop;

namespace SolneNo.Desktop.Servicios;

/// <summary>Resumen read-only de un usuario.</summary>
public sealed record UsuarioResumen(
    int Id,
    string Email,
    string? NombreCompleto,
    string Rol,
    bool Activo,
    bool DebeCambiarPassword,
    DateTime CreadoUtc,
    int CuentaId = 0,
    string? CuentaNombre = null);

/// <summary>Datos para crear un usuario.</summary>
public sealed record CrearUsuarioRequest(
    string Email,
    string NombreCompleto,
    string Rol,
    string PasswordTemporal,
    int? CuentaId = null);

/// <summary>
/// Resumen de una tenant (cuenta) para la sección "Cuentas" del admin,
/// con la cantidad de <see cref="Usuarios"/> y <see cref="Empresas"/>.
/// </summary>
public sealed record CuentaResumen(
    int Id,
    string Nombre,
    bool EsCasa,
    bool Activa,
    int Usuarios,
    int Empresas,
    DateTime CreadaUtc,
    string Origen = "Casa")
{
    /// <summary>
    /// This replaces the record's built-in ToString, which would print every property, so any
    /// control that renders the object as text shows only Nombre.
    /// </summary>
    public override string ToString() => Nombre;
}

/// <summary>
/// Datos para crear una cuenta junto con su usuario administrador.
/// </summary>
public sealed record CrearCuentaRequest(
    string Nombre,
    string AdminEmail,
    string AdminNombre,
    string PasswordTemporal);

/// <summary>
/// Configuración global del proveedor de timbrado.
/// </summary>
public sealed record ConfigTimbradoRequest(
    string ProveedorActivo,
    string UrlBase,
    string Usuario,
    string Password,
    bool Sandbox = true);
