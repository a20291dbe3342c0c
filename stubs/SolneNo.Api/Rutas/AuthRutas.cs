/*
 * Parte del stand-in del web API de facturación: inicio de sesión, registro y recuperación, usuarios
 * y cuentas. Las contraseñas y los códigos se guardan con hash salado (PBKDF2), nunca en claro; los
 * códigos se envían por correo (.eml) y también regresan en CodigoPruebas.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class AuthRutas
{
    private const string Confirmar = "confirmar";
    private const string Recuperar = "recuperar";

    /// <summary>Con la base vacía crea el admin de la cuenta Casa con contraseña temporal.</summary>
    public static void CrearAdminInicial(FacturaDbContext db, IConfiguration cfg)
    {
        if (db.Usuarios.Any()) return;
        db.Usuarios.Add(new Usuario
        {
            CuentaId = 1,
            Email = Normaliza(cfg["AdminInicial:Email"] ?? "admin@solneno.local"),
            NombreCompleto = cfg["AdminInicial:Nombre"] ?? "Administrador",
            Rol = "Admin",
            PasswordHash = Hash(cfg["AdminInicial:PasswordTemporal"] ?? throw new InvalidOperationException("Falta AdminInicial:PasswordTemporal.")),
            EmailConfirmado = true,
            DebeCambiarPassword = true,
        });
        db.SaveChanges();
    }

    public static void MapAuth(this WebApplication app)
    {
        // Las rutas de acceso buscan al usuario en todas las cuentas, traiga o no el cliente una sesión previa.
        var auth = app.MapGroup("/api/auth");

        auth.MapPost("/login", async (LoginRequest req, FacturaDbContext db, Sesiones sesiones) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Email == Normaliza(req.Usuario));
            if (u is null || !Verifica(req.Password, u.PasswordHash))
                return Respuestas.Error("Usuario o contraseña incorrectos.", 401);
            var cuenta = await db.Cuentas.FirstAsync(c => c.Id == u.CuentaId);
            if (!u.Activo || !cuenta.Activa)
                return Respuestas.Error("El usuario o su cuenta están desactivados.", 403);
            if (!u.EmailConfirmado)
                return Results.Json(new { motivo = "sin-confirmar", error = "Confirma tu correo con el código que te enviamos." }, statusCode: 403);
            var s = sesiones.Abrir(u.Id, u.Email, u.Rol, u.CuentaId, cuenta.EsCasa);
            return Results.Ok(new LoginResponse(s.Token, s.ExpiraUtc, u.Rol, u.DebeCambiarPassword, cuenta.Id, cuenta.Nombre, cuenta.EsCasa));
        });

        auth.MapPost("/registro", async (RegistroRequest req, FacturaDbContext db, Correo correo) =>
        {
            var email = Normaliza(req.Email);
            if (req.Password.Length < 8) return Respuestas.Error("La contraseña necesita al menos 8 caracteres.");
            if (await db.Usuarios.IgnoreQueryFilters().AnyAsync(x => x.Email == email)) return Respuestas.Error("Ya existe un usuario con ese correo.");
            if (await db.Cuentas.AnyAsync(x => x.Nombre == req.NombreCuenta.Trim())) return Respuestas.Error("Ya existe una cuenta con ese nombre.");
            var cuenta = new Cuenta { Nombre = req.NombreCuenta.Trim(), Origen = "Registro" };
            db.Cuentas.Add(cuenta);
            await db.SaveChangesAsync();
            var u = new Usuario { CuentaId = cuenta.Id, Email = email, NombreCompleto = req.NombreCompleto.Trim(), Rol = "Admin", PasswordHash = Hash(req.Password) };
            db.Usuarios.Add(u);
            var codigo = NuevoCodigo(u, Confirmar, correo);
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse($"Te enviamos un código de confirmación a {email}.", codigo));
        });

        auth.MapPost("/confirmar", async (CodigoRequest req, FacturaDbContext db) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Email == Normaliza(req.Email));
            if (u is null || !CodigoValido(u, Confirmar, req.Codigo)) return Respuestas.Error("El código no es correcto o ya venció.");
            u.EmailConfirmado = true;
            u.CodigoHash = u.CodigoProposito = null;
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse("Correo confirmado; ya puedes entrar."));
        });

        auth.MapPost("/reenviar-codigo", async (EmailRequest req, FacturaDbContext db, Correo correo) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Email == Normaliza(req.Email));
            if (u is null || u.EmailConfirmado) return Respuestas.Error("No hay un registro pendiente de confirmar con ese correo.");
            var codigo = NuevoCodigo(u, Confirmar, correo);
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse($"Te reenviamos el código a {u.Email}.", codigo));
        });

        auth.MapPost("/recuperar", async (EmailRequest req, FacturaDbContext db, Correo correo) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Email == Normaliza(req.Email));
            // Un correo desconocido recibe la misma respuesta, sin código, para no revelar usuarios.
            if (u is null || !u.Activo) return Results.Ok(new MensajeResponse("Si el correo está registrado, te llegará un código."));
            var codigo = NuevoCodigo(u, Recuperar, correo);
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse("Si el correo está registrado, te llegará un código.", codigo));
        });

        auth.MapPost("/restablecer", async (RestablecerRequest req, FacturaDbContext db) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Email == Normaliza(req.Email));
            if (u is null || !CodigoValido(u, Recuperar, req.Codigo)) return Respuestas.Error("El código no es correcto o ya venció.");
            if (req.PasswordNueva.Length < 8) return Respuestas.Error("La contraseña necesita al menos 8 caracteres.");
            u.PasswordHash = Hash(req.PasswordNueva);
            u.DebeCambiarPassword = false;
            u.CodigoHash = u.CodigoProposito = null;
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse("Contraseña restablecida; ya puedes entrar."));
        });

        app.MapGroup("/api/auth").ConSesion().MapPost("/cambiar-password", async (CambiarPasswordRequest req, HttpContext ctx, FacturaDbContext db) =>
        {
            var u = await db.Usuarios.IgnoreQueryFilters().FirstAsync(x => x.Id == ctx.Sesion().UsuarioId);
            if (!Verifica(req.PasswordActual, u.PasswordHash)) return Respuestas.Error("La contraseña actual no es correcta.");
            if (req.PasswordNueva.Length < 8) return Respuestas.Error("La contraseña nueva necesita al menos 8 caracteres.");
            u.PasswordHash = Hash(req.PasswordNueva);
            u.DebeCambiarPassword = false;
            await db.SaveChangesAsync();
            return Results.Ok(new MensajeResponse("Contraseña actualizada."));
        });

        var usuarios = app.MapGroup("/api/usuarios").ConSesion().SoloAdmin();

        usuarios.MapGet("", async (FacturaDbContext db) =>
        {
            var cuentas = await db.Cuentas.ToDictionaryAsync(c => c.Id, c => c.Nombre);
            return (await db.Usuarios.OrderBy(u => u.Email).ToListAsync()).Select(u => Resumen(u, cuentas));
        });

        usuarios.MapPost("", async (CrearUsuarioRequest req, HttpContext ctx, FacturaDbContext db) =>
        {
            var email = Normaliza(req.Email);
            if (req.PasswordTemporal.Length < 8) return Respuestas.Error("La contraseña temporal necesita al menos 8 caracteres.");
            if (await db.Usuarios.IgnoreQueryFilters().AnyAsync(x => x.Email == email)) return Respuestas.Error("Ya existe un usuario con ese correo.");
            var u = new Usuario
            {
                CuentaId = ctx.Sesion().CuentaPara(req.CuentaId),
                Email = email,
                NombreCompleto = req.NombreCompleto.Trim(),
                Rol = req.Rol,
                PasswordHash = Hash(req.PasswordTemporal),
                EmailConfirmado = true,
                DebeCambiarPassword = true,
            };
            if (!await db.Cuentas.AnyAsync(x => x.Id == u.CuentaId)) return Respuestas.Error("La cuenta no existe.");
            db.Usuarios.Add(u);
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(u, await db.Cuentas.ToDictionaryAsync(c => c.Id, c => c.Nombre)));
        });

        usuarios.MapPost("/{id:int}/activo", async (int id, bool activo, FacturaDbContext db, Sesiones sesiones) =>
        {
            var u = await db.Usuarios.FirstOrDefaultAsync(x => x.Id == id);
            if (u is null) return Respuestas.Error("Usuario no encontrado.", 404);
            u.Activo = activo;
            await db.SaveChangesAsync();
            if (!activo) sesiones.Cerrar(s => s.UsuarioId == id);
            return Results.Ok(Resumen(u, await db.Cuentas.ToDictionaryAsync(c => c.Id, c => c.Nombre)));
        });

        usuarios.MapPost("/{id:int}/reset-password", async (int id, ResetPasswordRequest req, FacturaDbContext db) =>
        {
            var u = await db.Usuarios.FirstOrDefaultAsync(x => x.Id == id);
            if (u is null) return Respuestas.Error("Usuario no encontrado.", 404);
            var temporal = string.IsNullOrWhiteSpace(req.PasswordTemporal) ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(9)) : req.PasswordTemporal;
            u.PasswordHash = Hash(temporal);
            u.DebeCambiarPassword = true;
            await db.SaveChangesAsync();
            return Results.Ok(new ResetPasswordResponse(temporal));
        });

        var cuentas = app.MapGroup("/api/cuentas").ConSesion();

        // Toda la cuenta Casa ve las cuentas (EMPRESAS y CUENTAS las listan); crear y activar, solo sus administradores.
        cuentas.MapGet("", async (HttpContext ctx, FacturaDbContext db) =>
        {
            if (!ctx.Sesion().EsCasa) return Respuestas.Error("Solo la cuenta Casa.", 403);
            var lista = await db.Cuentas.OrderBy(c => c.Id).ToListAsync();
            var conteos = await Conteos(db);
            return Results.Ok(lista.Select(c => ResumenCuenta(c, conteos)));
        });

        cuentas.MapPost("", async (CrearCuentaRequest req, FacturaDbContext db) =>
        {
            var email = Normaliza(req.AdminEmail);
            if (req.PasswordTemporal.Length < 8) return Respuestas.Error("La contraseña temporal necesita al menos 8 caracteres.");
            if (await db.Cuentas.AnyAsync(x => x.Nombre == req.Nombre.Trim())) return Respuestas.Error("Ya existe una cuenta con ese nombre.");
            if (await db.Usuarios.AnyAsync(x => x.Email == email)) return Respuestas.Error("Ya existe un usuario con ese correo.");
            var cuenta = new Cuenta { Nombre = req.Nombre.Trim(), Origen = "Casa" };
            db.Cuentas.Add(cuenta);
            await db.SaveChangesAsync();
            db.Usuarios.Add(new Usuario
            {
                CuentaId = cuenta.Id, Email = email, NombreCompleto = req.AdminNombre.Trim(), Rol = "Admin",
                PasswordHash = Hash(req.PasswordTemporal), EmailConfirmado = true, DebeCambiarPassword = true,
            });
            await db.SaveChangesAsync();
            return Results.Ok(ResumenCuenta(cuenta, await Conteos(db)));
        }).SoloAdmin(casa: true);

        // Desactivar una cuenta (o un usuario) cierra las sesiones que tenía abiertas.
        cuentas.MapPost("/{id:int}/activo", async (int id, bool activa, FacturaDbContext db, Sesiones sesiones) =>
        {
            var cuenta = await db.Cuentas.FirstOrDefaultAsync(x => x.Id == id);
            if (cuenta is null) return Respuestas.Error("Cuenta no encontrada.", 404);
            if (cuenta.EsCasa) return Respuestas.Error("La cuenta Casa no se desactiva.");
            cuenta.Activa = activa;
            await db.SaveChangesAsync();
            if (!activa) sesiones.Cerrar(s => s.CuentaId == id);
            return Results.Ok(ResumenCuenta(cuenta, await Conteos(db)));
        }).SoloAdmin(casa: true);
    }

    /// <summary>Cuerpo del login del escritorio: new { usuario, password }.</summary>
    public sealed record LoginRequest(string Usuario, string Password);

    private static UsuarioResumen Resumen(Usuario u, Dictionary<int, string> cuentas) =>
        new(u.Id, u.Email, u.NombreCompleto, u.Rol, u.Activo, u.DebeCambiarPassword, u.CreadoUtc, u.CuentaId, cuentas.GetValueOrDefault(u.CuentaId));

    private static async Task<(Dictionary<int, int> Usuarios, Dictionary<int, int> Empresas)> Conteos(FacturaDbContext db) => (
        await db.Usuarios.GroupBy(u => u.CuentaId).ToDictionaryAsync(g => g.Key, g => g.Count()),
        await db.EmpresasEmisoras.GroupBy(e => e.CuentaId).ToDictionaryAsync(g => g.Key, g => g.Count()));

    private static CuentaResumen ResumenCuenta(Cuenta c, (Dictionary<int, int> Usuarios, Dictionary<int, int> Empresas) n) =>
        new(c.Id, c.Nombre, c.EsCasa, c.Activa, n.Usuarios.GetValueOrDefault(c.Id), n.Empresas.GetValueOrDefault(c.Id), c.CreadaUtc, c.Origen);

    private static string Normaliza(string email) => email.Trim().ToLowerInvariant();

    /// <summary>Código de 6 dígitos: se guarda su hash con el propósito y se manda por correo.</summary>
    private static string NuevoCodigo(Usuario u, string proposito, Correo correo)
    {
        var codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        u.CodigoHash = Hash(codigo);
        u.CodigoProposito = proposito;
        u.CodigoExpiraUtc = DateTime.UtcNow.AddMinutes(30);
        correo.Enviar(u.Email, proposito == Confirmar ? "Confirma tu correo" : "Recupera tu contraseña", $"Tu código es {codigo}. Vence en 30 minutos.");
        return codigo;
    }

    private static bool CodigoValido(Usuario u, string proposito, string codigo) =>
        u.CodigoProposito == proposito && u.CodigoHash is { } h && u.CodigoExpiraUtc > DateTime.UtcNow && Verifica(codigo.Trim(), h);

    /// <summary>PBKDF2-SHA256 con sal aleatoria: "sal.hash" en base64.</summary>
    public static string Hash(string secreto)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(sal) + "." + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(secreto, sal, 50_000, HashAlgorithmName.SHA256, 32));
    }

    public static bool Verifica(string secreto, string guardado)
    {
        var partes = guardado.Split('.');
        if (partes.Length != 2) return false;
        var calculado = Rfc2898DeriveBytes.Pbkdf2(secreto, Convert.FromBase64String(partes[0]), 50_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(calculado, Convert.FromBase64String(partes[1]));
    }
}
