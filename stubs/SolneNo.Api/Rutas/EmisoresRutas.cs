/*
 * Parte del stand-in del web API de facturación: empresas emisoras con CSD y e.firma, configuración fiscal, configuración de timbrado y saldo de timbres.
 * El CSD y la e.firma se abren con CsdCredencial de SolneNo.Core; la contraseña del proveedor de timbrado se guarda
 * cifrada (ASP.NET Core Data Protection) y solo se informa si la hay.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using SolneNo.Core.Cfdi;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class EmisoresRutas
{
    /// <summary>Proveedor de timbrado del stand-in (PacSimulado): el único conocido y activable.</summary>
    public const string ProveedorSimulado = "Simulado";
    private static readonly string[] Proveedores = [ProveedorSimulado];

    private const string Pruebas = "Pruebas";
    private const string Produccion = "Produccion";

    /// <summary>Tipos de MovimientoTimbres: lo comprado suma, lo timbrado (uno por CFDI) resta.</summary>
    public const string Compra = "Compra";
    public const string Consumo = "Consumo";

    /// <summary>Un CSD o una e.firma "por vencer" es la que vence dentro de los próximos 30 días.</summary>
    private const int DiasPorVencer = 30;

    public static void MapEmisores(this WebApplication app)
    {
        // Las llaves de Data Protection van junto a la base, para descifrar tras reiniciar.
        var llaves = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.Configuration["BaseDatos"] ?? "solneno.db"))!, "llaves");
        var cifrado = DataProtectionProvider.Create(new DirectoryInfo(llaves)).CreateProtector("SolneNo.Timbrado.Password");

        var emisores = app.MapGroup("/api/emisores").ConSesion();

        emisores.MapGet("", async (FacturaDbContext db) =>
        {
            var cuentas = await Cuentas(db);
            return (await db.EmpresasEmisoras.OrderBy(e => e.Rfc).ToListAsync()).Select(e => Resumen(e, cuentas));
        });

        emisores.MapPost("", async (CrearEmisorRequest req, HttpContext ctx, FacturaDbContext db) =>
        {
            var rfc = req.Rfc.Trim().ToUpperInvariant();
            // El RFC es único en toda la tabla, no por cuenta.
            if (await db.EmpresasEmisoras.IgnoreQueryFilters().AnyAsync(e => e.Rfc == rfc)) return Respuestas.Error($"Ya existe una empresa con el RFC {rfc}.");
            var e = new EmpresaEmisora
            {
                CuentaId = ctx.Sesion().CuentaPara(req.CuentaId),
                Rfc = rfc,
                Nombre = req.Nombre.Trim(),
                RegimenFiscal = req.RegimenFiscal,
                LugarExpedicion = req.LugarExpedicion.Trim(),
            };
            if (!await db.Cuentas.AnyAsync(x => x.Id == e.CuentaId)) return Respuestas.Error("La cuenta no existe.");
            db.EmpresasEmisoras.Add(e);
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(e, await Cuentas(db)));
        }).SoloAdmin();

        emisores.MapPost("/{id:int}/activo", async (int id, bool activo, FacturaDbContext db) =>
        {
            var e = await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Id == id);
            if (e is null) return NoEncontrada();
            e.Activa = activo;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(e, await Cuentas(db)));
        }).SoloAdmin();

        emisores.MapPost("/{id:int}/csd", async (int id, SubirCsdRequest req, FacturaDbContext db) =>
        {
            var e = await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Id == id);
            if (e is null) return NoEncontrada();
            var (par, error) = Abrir(req.CerBase64, req.KeyBase64, req.Password, e.Rfc);
            if (par is null) return Respuestas.Error(error!);
            (e.CsdCer, e.CsdKey, e.CsdPassword) = (par.Cer, par.Key, req.Password);
            (e.CsdNoCertificado, e.CsdVigenteHasta) = (par.NoCertificado, par.VigenteHasta);
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(e, await Cuentas(db)));
        }).SoloAdmin();

        emisores.MapPost("/{id:int}/fiel", async (int id, SubirCsdRequest req, FacturaDbContext db) =>
        {
            var e = await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Id == id);
            if (e is null) return NoEncontrada();
            var (par, error) = Abrir(req.CerBase64, req.KeyBase64, req.Password, e.Rfc);
            if (par is null) return Respuestas.Error(error!);
            (e.FielCer, e.FielKey, e.FielPassword) = (par.Cer, par.Key, req.Password);
            (e.FielNombre, e.FielVigenteHasta, e.FielActualizadoUtc) = (par.Nombre, par.VigenteHasta, DateTime.UtcNow);
            await db.SaveChangesAsync();
            return Results.Ok(Fiel(e));
        }).SoloAdmin();

        emisores.MapPut("/{id:int}/fiscal", async (int id, ConfigFiscalEmisorRequest req, FacturaDbContext db) =>
        {
            var e = await db.EmpresasEmisoras.FirstOrDefaultAsync(x => x.Id == id);
            if (e is null) return NoEncontrada();
            e.CoeficienteUtilidad = req.CoeficienteUtilidad;
            e.PerdidasFiscalesPendientes = req.PerdidasFiscalesPendientes;
            e.PtuPagada = req.PtuPagada;
            e.DeduccionCiega = req.DeduccionCiega;
            e.PredialAnual = req.PredialAnual;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(e, await Cuentas(db)));
        }).SoloAdmin();

        app.MapGroup("/api/recibidas").ConSesion().MapGet("/fiel", async (FacturaDbContext db) =>
            (await db.EmpresasEmisoras.OrderBy(e => e.Rfc).ToListAsync()).Select(Fiel));

        var timbrado = app.MapGroup("/api/configuracion/timbrado").ConSesion().SoloAdmin();

        timbrado.MapGet("", async (FacturaDbContext db) => Results.Ok(await Respuesta(db, await Configuracion(db))));

        timbrado.MapPut("", async (ConfigTimbradoRequest req, FacturaDbContext db) =>
        {
            if (!Proveedores.Contains(req.ProveedorActivo))
                return Respuestas.Error($"El proveedor {req.ProveedorActivo} no está disponible; se puede activar: {string.Join(", ", Proveedores)}.");
            var c = await Configuracion(db);
            // Sandbox dice de qué ambiente es el perfil que se guarda; ese perfil queda activo.
            var ambiente = req.Sandbox ? Pruebas : Produccion;
            var perfil = await db.PerfilesTimbrado.FirstOrDefaultAsync(p => p.Ambiente == ambiente);
            if (perfil is null) db.PerfilesTimbrado.Add(perfil = new PerfilTimbrado { Ambiente = ambiente });
            perfil.ProveedorActivo = req.ProveedorActivo;
            perfil.UrlBase = req.UrlBase;
            perfil.Usuario = req.Usuario;
            // Sin contraseña se conserva la guardada en el perfil.
            perfil.PasswordCifrada = string.IsNullOrEmpty(req.Password) ? perfil.PasswordCifrada : cifrado.Protect(req.Password);
            perfil.ActualizadoUtc = DateTime.UtcNow;
            Cargar(c, perfil);
            await db.SaveChangesAsync();
            return Results.Ok(await Respuesta(db, c));
        });

        timbrado.MapPost("/ambiente", async (string ambiente, FacturaDbContext db) =>
        {
            var perfil = await db.PerfilesTimbrado.FirstOrDefaultAsync(p => p.Ambiente == ambiente);
            if (perfil is null) return Respuestas.Error($"No hay perfil de timbrado para el ambiente {ambiente}; guárdalo primero.");
            var c = await Configuracion(db);
            Cargar(c, perfil);
            await db.SaveChangesAsync();
            return Results.Ok(await Respuesta(db, c));
        });

        var timbres = app.MapGroup("/api/timbres").ConSesion();

        timbres.MapGet("", async (FacturaDbContext db) => Results.Ok(await Saldo(db)));

        // Una cantidad negativa es un ajuste a la baja de lo comprado.
        timbres.MapPost("", async (RegistrarTimbresRequest req, FacturaDbContext db) =>
        {
            if (req.Cantidad == 0) return Respuestas.Error("Captura la cantidad comprada (o negativa para ajustar).");
            db.MovimientosTimbres.Add(new MovimientoTimbres { Tipo = Compra, Cantidad = req.Cantidad, Nota = req.Nota?.Trim() ?? "" });
            await db.SaveChangesAsync();
            return Results.Ok(await Saldo(db));
        }).SoloAdmin();

        timbres.MapPut("/umbral", async (int umbral, FacturaDbContext db) =>
        {
            if (umbral < 0) return Respuestas.Error("Umbral inválido.");
            var c = await Configuracion(db);
            c.UmbralTimbres = umbral;
            c.ActualizadoUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(await Saldo(db));
        }).SoloAdmin();
    }

    /// <summary>Cuerpo de RegistrarTimbresAsync: new { cantidad, nota }.</summary>
    public sealed record RegistrarTimbresRequest(int Cantidad, string? Nota);

    /// <summary>Un .cer/.key abierto y comprobado.</summary>
    private sealed record Par(byte[] Cer, byte[] Key, string NoCertificado, string Nombre, DateTime VigenteHasta);

    /// <summary>
    /// Abre el par con CsdCredencial (contraseña, pareja .cer/.key) y exige que el certificado sea
    /// del RFC de la empresa; el mensaje de CsdCredencial es el error que regresa.
    /// </summary>
    private static (Par? Par, string? Error) Abrir(string cerBase64, string keyBase64, string password, string rfc)
    {
        try
        {
            var cer = Convert.FromBase64String(cerBase64);
            var key = Convert.FromBase64String(keyBase64);
            using var credencial = new CsdCredencial(cer, key, password);
            if (!string.Equals(credencial.Rfc, rfc, StringComparison.OrdinalIgnoreCase))
                return (null, $"El certificado es del RFC {credencial.Rfc}, no de {rfc}.");
            return (new Par(cer, key, credencial.NoCertificado, credencial.Certificado.GetNameInfo(X509NameType.SimpleName, false),
                credencial.ValidoHasta), null);
        }
        catch (FormatException) { return (null, "El .cer y el .key deben venir en base64."); }
        catch (CryptographicException ex) { return (null, "El .cer no es un certificado válido: " + ex.Message); }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }

    private static bool Vencido(DateTime? hasta) => hasta < DateTime.Now;

    private static bool PorVencer(DateTime? hasta) => hasta >= DateTime.Now && hasta < DateTime.Now.AddDays(DiasPorVencer);

    private static IResult NoEncontrada() => Respuestas.Error("Empresa no encontrada.", 404);

    private static Task<Dictionary<int, string>> Cuentas(FacturaDbContext db) => db.Cuentas.ToDictionaryAsync(c => c.Id, c => c.Nombre);

    private static EmisorResumen Resumen(EmpresaEmisora e, Dictionary<int, string> cuentas) => new(
        e.Id, e.Rfc, e.Nombre, e.RegimenFiscal, e.LugarExpedicion, e.Activa,
        e.CsdCer is not null, e.CsdNoCertificado, e.CsdVigenteHasta, Vencido(e.CsdVigenteHasta), PorVencer(e.CsdVigenteHasta),
        e.FielCer is not null, e.FielVigenteHasta, Vencido(e.FielVigenteHasta), PorVencer(e.FielVigenteHasta),
        e.CoeficienteUtilidad, e.PerdidasFiscalesPendientes, e.PtuPagada, e.DeduccionCiega, e.PredialAnual,
        e.CuentaId, cuentas.GetValueOrDefault(e.CuentaId));

    private static FielResumen Fiel(EmpresaEmisora e) => new(e.Id, e.Rfc, e.FielNombre, e.FielCer is not null,
        e.FielVigenteHasta, Vencido(e.FielVigenteHasta), PorVencer(e.FielVigenteHasta), e.FielActualizadoUtc);

    /// <summary>La única fila de configuración; sin ella, una nueva con el proveedor del stand-in.</summary>
    private static async Task<ConfiguracionTimbrado> Configuracion(FacturaDbContext db)
    {
        var c = await db.ConfiguracionesTimbrado.OrderBy(x => x.Id).FirstOrDefaultAsync();
        if (c is null) db.ConfiguracionesTimbrado.Add(c = new ConfiguracionTimbrado { ProveedorActivo = ProveedorSimulado });
        return c;
    }

    /// <summary>Activa el perfil de un ambiente: la configuración toma su proveedor y credenciales.</summary>
    private static void Cargar(ConfiguracionTimbrado c, PerfilTimbrado p)
    {
        c.ProveedorActivo = p.ProveedorActivo;
        c.UrlBase = p.UrlBase;
        c.Usuario = p.Usuario;
        c.PasswordCifrada = p.PasswordCifrada;
        c.AmbienteActivo = p.Ambiente;
        c.Sandbox = p.Ambiente == Pruebas;
        c.ActualizadoUtc = DateTime.UtcNow;
    }

    private static async Task<ConfigTimbradoResponse> Respuesta(FacturaDbContext db, ConfiguracionTimbrado c) => new(
        c.ProveedorActivo, c.UrlBase, c.Usuario, c.Sandbox, c.PasswordCifrada is not null, Proveedores, Proveedores,
        c.ActualizadoUtc, c.AmbienteActivo,
        await db.PerfilesTimbrado.AnyAsync(p => p.Ambiente == Pruebas), await db.PerfilesTimbrado.AnyAsync(p => p.Ambiente == Produccion));

    /// <summary>Saldo = comprado − consumido (con el que PacSimulado timbra o no); Alerta cuando llega al umbral.</summary>
    internal static async Task<TimbresResumen> Saldo(FacturaDbContext db)
    {
        var comprados = await db.MovimientosTimbres.Where(m => m.Tipo == Compra).SumAsync(m => m.Cantidad);
        var consumidos = await db.MovimientosTimbres.Where(m => m.Tipo == Consumo).SumAsync(m => m.Cantidad);
        var umbral = (await Configuracion(db)).UmbralTimbres;
        var movimientos = await db.MovimientosTimbres.OrderByDescending(m => m.Id).Take(50)
            .Select(m => new MovimientoTimbresResumen(m.Id, m.Tipo, m.Cantidad, m.Nota, m.CreadoUtc)).ToListAsync();
        var saldo = comprados - consumidos;
        return new(saldo, comprados, consumidos, umbral, saldo <= umbral, movimientos);
    }
}
