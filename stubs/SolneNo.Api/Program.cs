/*
 * Stand-in del web API de facturación (el servidor real no se entregó): ASP.NET Core minimal API
 * que atiende las rutas que llama el ApiClient del escritorio, con SolneNo.Core y SolneNo.Data
 * sobre SQLite. Construir arma la aplicación (las pruebas la arrancan en 127.0.0.1); Main la corre.
 */
using Microsoft.EntityFrameworkCore;
using SolneNo.Api.Rutas;
using SolneNo.Data;

namespace SolneNo.Api;

public static class Programa
{
    public static void Main(string[] args) => Construir(args).Run();

    public static WebApplication Construir(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<Sesiones>();
        // El alcance de cuenta de cada petición sale del token de su sesión.
        builder.Services.AddScoped<IAlcanceCuenta>(sp =>
            sp.GetRequiredService<Sesiones>().Alcance(sp.GetRequiredService<IHttpContextAccessor>().HttpContext));
        builder.Services.AddDbContext<FacturaDbContext>(o => o.UseSqlite($"Data Source={cfg["BaseDatos"]}"));
        builder.Services.AddSingleton(new Correo(cfg["Correo:Carpeta"] ?? "correo"));
        FacturasRutas.Servicios(builder.Services, cfg);
        RecibidasRutas.Servicios(builder.Services, cfg);

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacturaDbContext>();
            db.Database.EnsureCreated();
            AuthRutas.CrearAdminInicial(db, cfg);
            CatalogosRutas.CargarCatalogos(db);
        }

        app.MapAuth();
        app.MapEmisores();
        app.MapFacturas();
        app.MapCatalogos();
        app.MapOperaciones();
        app.MapRecibidas();
        app.MapReportes();
        return app;
    }
}
