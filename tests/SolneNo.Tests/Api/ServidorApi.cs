/*
 * Arranca el stand-in del web API en 127.0.0.1 (puerto libre, SQLite nuevo, carpetas temporales)
 * y apunta el ApiClient del escritorio a él por su config.json (XDG_DATA_HOME temporal). ApiClient
 * es una sola instancia compartida: todas las pruebas del API van en la colección serial "Api".
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using SolneNo.Api;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

[CollectionDefinition("Api")]
public sealed class ColeccionApi : ICollectionFixture<ServidorApi>;

public sealed class ServidorApi : IAsyncLifetime
{
    public const string AdminEmail = "admin@solneno.local";
    public const string AdminPassword = "Admin.Prueba.1";

    public string Carpeta { get; } = Directory.CreateTempSubdirectory("solneno-api-").FullName;
    public string CarpetaCorreo => Path.Combine(Carpeta, "correo");
    public string CarpetaRecibidas => Path.Combine(Carpeta, "recibidas");
    public ApiClient Api => ApiClient.Instancia;
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();

        var datos = Path.Combine(Carpeta, "datos");
        Directory.CreateDirectory(Path.Combine(datos, "SolneNo"));
        File.WriteAllText(Path.Combine(datos, "SolneNo", "config.json"), $$"""{"apiUrl":"{{url}}"}""");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);
        Directory.CreateDirectory(CarpetaRecibidas);

        _app = Programa.Construir([
            "--urls", url,
            "--BaseDatos", Path.Combine(Carpeta, "solneno.db"),
            "--Correo:Carpeta", CarpetaCorreo,
            "--Recibidas:Carpeta", CarpetaRecibidas,
            "--AdminInicial:Email", AdminEmail,
            "--AdminInicial:PasswordTemporal", "Temporal.1",
        ]);
        await _app.StartAsync();

        // El admin inicial debe cambiar su contraseña temporal antes de seguir.
        Assert.Null(await Api.LoginAsync(AdminEmail, "Temporal.1"));
        Assert.Null(await Api.CambiarPasswordAsync("Temporal.1", AdminPassword));
        // Una base nueva no tiene timbres: sin ellos el PAC no timbra.
        Assert.Null((await Api.RegistrarTimbresAsync(200, "Pruebas")).Item2);
    }

    /// <summary>Entra como el admin de la cuenta Casa.</summary>
    public async Task EntrarAdmin() => Assert.Null(await Api.LoginAsync(AdminEmail, AdminPassword));

    /// <summary>Entra como admin y da de alta en la cuenta Casa una empresa con un CSD de prueba (rutas de la parte 2).</summary>
    public async Task<(EmisorResumen Empresa, ParCsdPrueba Csd)> EmpresaConCsd(string rfc, string regimen = "601")
    {
        await EntrarAdmin();
        var (empresa, error) = await Api.CrearEmisorAsync(new CrearEmisorRequest(rfc, "EMPRESA " + rfc, regimen, "64000"));
        Assert.Null(error);
        var par = ParCsdPrueba.Crear(rfc);
        (empresa, error) = await Api.SubirCsdAsync(empresa!.Id, new SubirCsdRequest(Convert.ToBase64String(par.Cer), Convert.ToBase64String(par.Key), par.Password));
        Assert.Null(error);
        return (empresa!, par);
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
