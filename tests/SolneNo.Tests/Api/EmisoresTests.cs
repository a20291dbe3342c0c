/*
 * Pruebas del stand-in del web API, parte 2, por el ApiClient del escritorio: empresas con CSD y
 * e.firma, datos fiscales, configuración de timbrado con sus ambientes y saldo de timbres.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using SolneNo.Data;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Exercises companies through the desktop ApiClient: creation, CSD and e.firma upload with their
/// checks, fiscal data, timbrado profiles per environment and the stamp balance. Each company test
/// gets a fresh random RFC and company from NuevaEmpresa, so the duplicate-RFC check does not trip
/// across tests. Certificates come from ParCsdPrueba or, for validity dates, are built on the spot
/// as self-signed RSA certificates carrying the RFC. One test opens the fixture's SQLite file
/// directly to inspect stored data, and the stamp tests read the current balance first because
/// other tests share the same server.
/// </summary>
[Collection("Api")]
public sealed class EmisoresTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;

    /// <summary>
    /// Six random digits between fixed letters, for example EMP123456AB1.
    /// </summary>
    private static string NuevoRfc() => $"EMP{Random.Shared.Next(100000, 999999)}AB1";

    /// <summary>
    /// Base64-encodes the .cer and .key bytes; a given password replaces the pair's own, which is
    /// how the wrong-password case is sent.
    /// </summary>
    private static SubirCsdRequest Subir(ParCsdPrueba par, string? password = null) =>
        new(Convert.ToBase64String(par.Cer), Convert.ToBase64String(par.Key), password ?? par.Password);

    private async Task<EmisorResumen> NuevaEmpresa(string rfc, string regimen = "601")
    {
        await servidor.EntrarAdmin();
        var (e, error) = await Api.CrearEmisorAsync(new CrearEmisorRequest(rfc, "Empresa " + rfc, regimen, "64000", 1));
        Assert.Null(error);
        return e!;
    }

    [Fact]
    public async Task CreaEmpresaYSubeSuCsd()
    {
        var rfc = NuevoRfc();
        var e = await NuevaEmpresa(rfc);
        Assert.False(e.TieneCsd);
        // A second company with the same RFC is refused with a "Ya existe" message.
        Assert.Contains("Ya existe", (await Api.CrearEmisorAsync(new CrearEmisorRequest(rfc, "Otra", "601", "64000"))).Error);

        var (conCsd, error) = await Api.SubirCsdAsync(e.Id, Subir(ParCsdPrueba.Crear(rfc)));
        Assert.Null(error);
        Assert.True(conCsd!.TieneCsd);
        Assert.Equal(ParCsdPrueba.NoCertificado, conCsd.CsdNoCertificado);
        Assert.False(conCsd.CsdVencido || conCsd.CsdPorVencer);
        var listada = Assert.Single((await Api.ListarEmisoresAsync())!, x => x.Rfc == rfc);
        // The listing carries the account name and the same expiry date as the upload response.
        Assert.Equal(("MelteRia", conCsd.CsdVigenteHasta), (listada.CuentaNombre, listada.CsdVigenteHasta));
    }

    [Fact]
    public async Task CsdRechazado()
    {
        var rfc = NuevoRfc();
        var e = await NuevaEmpresa(rfc);
        // Three rejections follow: wrong key password, a certificate for another RFC (the message
        // names that RFC), and a key from a different pair.
        var (_, malPassword) = await Api.SubirCsdAsync(e.Id, Subir(ParCsdPrueba.Crear(rfc), "incorrecta"));
        Assert.Contains("contraseña incorrecta", malPassword);

        var (_, otroRfc) = await Api.SubirCsdAsync(e.Id, Subir(ParCsdPrueba.Crear("XAXX010101000")));
        Assert.Contains("XAXX010101000", otroRfc);

        var (a, b) = (ParCsdPrueba.Crear(rfc), ParCsdPrueba.Crear(rfc));
        // The with expression keeps a's certificate and swaps in b's key, so the RFC matches but
        // the key does not.
        var (_, otraLlave) = await Api.SubirCsdAsync(e.Id, Subir(a with { Key = b.Key }));
        Assert.Contains("no corresponde", otraLlave);
        // No rejected upload leaves a CSD on the company.
        Assert.False(Assert.Single((await Api.ListarEmisoresAsync())!, x => x.Id == e.Id).TieneCsd);
    }

    /// <summary>Vencido y por vencer (30 días) salen de la vigencia del certificado.</summary>
    [Theory]
    [InlineData(-1, true, false)]
    [InlineData(10, false, true)]
    public async Task VigenciaDelCsd(int dias, bool vencido, bool porVencer)
    {
        var rfc = NuevoRfc();
        var e = await NuevaEmpresa(rfc);
        using var rsa = RSA.Create(2048);
        var nombre = new X500DistinguishedNameBuilder();
        nombre.Add("2.5.4.45", rfc);
        // With -1 the end date is yesterday (vencido); with 10 it is ten days out, inside the
        // warning window (por vencer).
        var hasta = DateTimeOffset.Now.AddDays(dias);
        using var cer = new CertificateRequest(nombre.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(hasta.AddYears(-1), hasta);
        // The private key is exported as encrypted PKCS#8 under "clave", the same password sent
        // with the upload.
        var key = rsa.ExportEncryptedPkcs8PrivateKey("clave", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000));
        var (r, error) = await Api.SubirCsdAsync(e.Id, Subir(new ParCsdPrueba(cer.RawData, key, "clave", rfc)));
        Assert.Null(error);
        Assert.Equal((vencido, porVencer), (r!.CsdVencido, r.CsdPorVencer));
    }

    [Fact]
    public async Task SubeLaEfirma()
    {
        var rfc = NuevoRfc();
        var e = await NuevaEmpresa(rfc);
        var par = ParCsdPrueba.Crear(rfc);
        var (fiel, error) = await Api.SubirFielAsync(e.Id, Convert.ToBase64String(par.Cer), Convert.ToBase64String(par.Key), par.Password);
        Assert.Null(error);
        Assert.True(fiel!.TieneFiel);
        Assert.Equal("CONTRIBUYENTE DE PRUEBA", fiel.Nombre);
        // The e.firma shows in its own list as present and not expired, and the company listing
        // reports it too.
        Assert.Contains((await Api.ListarFielAsync())!, f => f.EmpresaId == e.Id && f.TieneFiel && !f.Vencida);
        Assert.True(Assert.Single((await Api.ListarEmisoresAsync())!, x => x.Id == e.Id).TieneFiel);
    }

    [Fact]
    public async Task GuardaDatosFiscales()
    {
        var e = await NuevaEmpresa(NuevoRfc(), "606");
        // Item2 is the error text, null when the fiscal data was saved.
        Assert.Null((await Api.GuardarFiscalEmisorAsync(e.Id, new ConfigFiscalEmisorRequest(0.1234m, 1500.5m, 200m, false, 3200m))).Item2);
        var listada = Assert.Single((await Api.ListarEmisoresAsync())!, x => x.Id == e.Id);
        Assert.Equal((0.1234m, 1500.5m, 200m, false, 3200m),
            (listada.CoeficienteUtilidad, listada.PerdidasFiscalesPendientes, listada.PtuPagada, listada.DeduccionCiega, listada.PredialAnual));
    }

    [Fact]
    public async Task ConfiguraTimbradoYCambiaDeAmbiente()
    {
        await servidor.EntrarAdmin();
        Assert.Contains("Simulado", (await Api.ObtenerConfigTimbradoAsync())!.ProveedoresActivables);
        // An unknown provider with an empty URL is refused.
        Assert.NotNull((await Api.GuardarConfigTimbradoAsync(new ConfigTimbradoRequest("OtroPac", "", "u", "p"))).Error);

        var (pruebas, e1) = await Api.GuardarConfigTimbradoAsync(new ConfigTimbradoRequest("Simulado", "https://pruebas", "demo", "secreta", true));
        Assert.Null(e1);
        // Sandbox true saves the test profile with its password.
        Assert.True(pruebas!.TienePassword && pruebas.TienePerfilPruebas);
        using (var db = new FacturaDbContext(new DbContextOptionsBuilder<FacturaDbContext>()
            .UseSqlite($"Data Source={Path.Combine(servidor.Carpeta, "solneno.db")}").Options))
            Assert.DoesNotContain("secreta", db.PerfilesTimbrado.Single(p => p.Ambiente == "Pruebas").PasswordCifrada);

        // Sin contraseña conserva la de su propio perfil (producción no tiene); Sandbox false guarda y activa el perfil de producción.
        var (prod, e2) = await Api.GuardarConfigTimbradoAsync(new ConfigTimbradoRequest("Simulado", "https://prod", "real", null!, false));
        Assert.Null(e2);
        // The production profile becomes active without a password, and the test profile stays.
        Assert.Equal(("Produccion", false, false, true), (prod!.AmbienteActivo, prod.Sandbox, prod.TienePassword, prod.TienePerfilPruebas));

        var (vuelta, e3) = await Api.CambiarAmbienteTimbradoAsync("Pruebas");
        Assert.Null(e3);
        // Switching back restores the test profile's own user and URL.
        Assert.Equal(("Pruebas", true, "demo", "https://pruebas"), (vuelta!.AmbienteActivo, vuelta.Sandbox, vuelta.Usuario, vuelta.UrlBase));
        // An environment name other than the known ones is refused.
        Assert.NotNull((await Api.CambiarAmbienteTimbradoAsync("Otro")).Item2);
    }

    [Fact]
    public async Task RegistraTimbresConSaldoYAlerta()
    {
        await servidor.EntrarAdmin();
        var antes = (await Api.ObtenerTimbresAsync())!;
        // Worked numbers: with saldo 4 it buys 10 and ends at 14; with saldo -5 it buys 15 and
        // ends at 10.
        var cantidad = Math.Max(10, 10 - antes.Saldo); // saldo >= 10 con lo que hayan dejado las otras pruebas
        var (despues, error) = await Api.RegistrarTimbresAsync(cantidad, "Paquete");
        Assert.Null(error);
        Assert.Equal((antes.Saldo + cantidad, antes.Comprados + cantidad), (despues!.Saldo, despues.Comprados));
        // The newest movement is first in the list.
        Assert.Equal(("Compra", cantidad, "Paquete"), (despues.Movimientos[0].Tipo, despues.Movimientos[0].Cantidad, despues.Movimientos[0].Nota));

        // La alerta se prende al llegar al umbral, no solo al pasarlo.
        Assert.True((await Api.GuardarUmbralTimbresAsync(despues.Saldo)).Item1!.Alerta);
        // With saldo 14, a threshold of 14 turns the alert on and 13 turns it off.
        Assert.False((await Api.GuardarUmbralTimbresAsync(despues.Saldo - 1)).Item1!.Alerta);
    }

    [Fact]
    public async Task SoloAdminsRegistranTimbres()
    {
        await servidor.EntrarAdmin();
        // A random email avoids clashing with users already created on the shared server.
        var email = $"operador{Random.Shared.Next()}@prueba.mx";
        Assert.Null((await Api.CrearUsuarioAsync(new CrearUsuarioRequest(email, "Operador", "Operador", "Temporal.123"))).Error);
        Assert.Null(await Api.LoginAsync(email, "Temporal.123"));
        // An operator can read the balance, but recording a purchase returns the admins-only
        // message.
        Assert.NotNull(await Api.ObtenerTimbresAsync());
        Assert.Contains("administradores", (await Api.RegistrarTimbresAsync(5, null)).Item2);
        // Signs back in as admin so the next test in the collection does not start with the
        // operator's session.
        await servidor.EntrarAdmin();
    }
}
