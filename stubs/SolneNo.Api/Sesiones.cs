/*
 * Parte del stand-in del web API: sesiones por token bearer (en memoria), el alcance de cuenta
 * de cada petición (IAlcanceCuenta) y los filtros y respuestas de error que lee el escritorio
 * ({"error": "..."} o {"errores": [...]}, 401 sin sesión, 403 por rol).
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolneNo.Data;

namespace SolneNo.Api;

public sealed record Sesion(string Token, int UsuarioId, string Email, string Rol, int CuentaId, bool EsCasa, DateTime ExpiraUtc)
{
    public bool EsAdmin => Rol == "Admin";

    /// <summary>Cuenta de un alta: solo la cuenta Casa elige otra; los demás dan de alta en la suya.</summary>
    public int CuentaPara(int? pedida) => EsCasa && pedida is int c ? c : CuentaId;
}

/// <summary>Alcance de una petición: la cuenta Casa ve todas las cuentas (filtro null).</summary>
public sealed record AlcanceCuenta(int? CuentaFiltro, int CuentaId, string Usuario) : IAlcanceCuenta;

public sealed class Sesiones
{
    private readonly ConcurrentDictionary<string, Sesion> _sesiones = new();

    public Sesion Abrir(int usuarioId, string email, string rol, int cuentaId, bool esCasa)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var s = new Sesion(token, usuarioId, email, rol, cuentaId, esCasa, DateTime.UtcNow.AddHours(12));
        _sesiones[token] = s;
        return s;
    }

    public Sesion? De(HttpContext? ctx)
    {
        var h = ctx?.Request.Headers.Authorization.ToString();
        if (h is null || !h.StartsWith("Bearer ")) return null;
        return _sesiones.TryGetValue(h["Bearer ".Length..], out var s) && s.ExpiraUtc > DateTime.UtcNow ? s : null;
    }

    /// <summary>Cierra las sesiones abiertas que cumplen la condición (las de un usuario o una cuenta que se desactiva).</summary>
    public void Cerrar(Func<Sesion, bool> cuales)
    {
        foreach (var s in _sesiones.Values.Where(cuales)) _sesiones.TryRemove(s.Token, out _);
    }

    /// <summary>Sin sesión (login, registro) no hay filtro y lo nuevo va a la cuenta 1.</summary>
    public IAlcanceCuenta Alcance(HttpContext? ctx) => De(ctx) is { } s
        ? new AlcanceCuenta(s.EsCasa ? null : s.CuentaId, s.CuentaId, s.Email)
        : new AlcanceCuenta(null, 1, "sistema");
}

public static class Respuestas
{
    public static IResult Error(string mensaje, int status = 400) => Results.Json(new { error = mensaje }, statusCode: status);

    public static IResult Errores(IEnumerable<string> errores, int status = 422) => Results.Json(new { errores = errores.ToList() }, statusCode: status);

    public static Sesion Sesion(this HttpContext ctx) => ctx.RequestServices.GetRequiredService<Sesiones>().De(ctx)!;

    /// <summary>Las rutas del grupo exigen una sesión válida (401 sin ella).</summary>
    public static RouteGroupBuilder ConSesion(this RouteGroupBuilder g) => g.AddEndpointFilter(async (c, next) =>
        c.HttpContext.RequestServices.GetRequiredService<Sesiones>().De(c.HttpContext) is null
            ? Error("Sesión no válida o vencida.", 401)
            : await next(c));

    /// <summary>Solo administradores (y, con casa, solo los de la cuenta Casa); 403 si no.</summary>
    public static TBuilder SoloAdmin<TBuilder>(this TBuilder b, bool casa = false) where TBuilder : IEndpointConventionBuilder =>
        b.AddEndpointFilter(async (c, next) =>
            c.HttpContext.RequestServices.GetRequiredService<Sesiones>().De(c.HttpContext) is { EsAdmin: true } s && (!casa || s.EsCasa)
                ? await next(c)
                : Error(casa ? "Solo los administradores de la cuenta Casa." : "Solo los administradores.", 403));
}
