/*
 * El stand-in del web API, por el ApiClient del escritorio: inicio de sesión, registro y
 * confirmación, recuperación, cambio de contraseña temporal, usuarios y cuentas.
 */
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Drives the web API through the desktop ApiClient to check login, registration with email
/// confirmation, password recovery, temporary passwords, user deactivation and account creation by
/// role. The client keeps the login state of its last call, so each test first signs in as the user
/// it needs (EntrarAdmin or LoginAsync) instead of relying on what an earlier test left. Most calls
/// return an error message that is null on success, so Null and NotNull assertions mean accepted or
/// rejected. Being in the same xUnit collection, these test classes do not run in parallel with
/// each other.
/// </summary>
[Collection("Api")]
public sealed class AuthTests(ServidorApi servidor)
{
    /// <summary>
    /// Every access returns the fixture's client, whose session carries over between calls and
    /// between tests.
    /// </summary>
    private ApiClient Api => servidor.Api;

    [Fact]
    public async Task Login_correcto_contrasena_incorrecta_y_sin_confirmar()
    {
        // A wrong password comes back as a message string, not as an exception.
        Assert.Equal("Usuario o contraseña incorrectos.", await Api.LoginAsync(ServidorApi.AdminEmail, "otra-cosa"));
        await servidor.EntrarAdmin();
        // After EntrarAdmin the client reports an admin of the Casa account with a live session.
        Assert.True(Api.EsAdmin && Api.EsCasa && Api.Autenticado);

        var (_, error) = await Api.RegistrarAsync(new RegistroRequest("Cuenta Sin Confirmar", "Ana", "ana@prueba.mx", "Secreta.123"));
        Assert.Null(error);
        // Without confirmation, login returns an error and sets LoginSinConfirmar, which the
        // desktop can use to offer confirmation.
        Assert.NotNull(await Api.LoginAsync("ana@prueba.mx", "Secreta.123"));
        Assert.True(Api.LoginSinConfirmar);
        // The confirmation email is written as a file in CarpetaCorreo, found by its "To:" header
        // line.
        Assert.Contains(Directory.GetFiles(servidor.CarpetaCorreo), f => File.ReadAllText(f).Contains("To: ana@prueba.mx"));
    }

    [Fact]
    public void Un_apiUrl_que_no_es_URI_absoluta_deja_la_direccion_por_omision()
    {
        // XDG_DATA_HOME is process-wide, so its old value is saved and restored in finally;
        // otherwise later tests would look for config in the deleted temp folder.
        var antes = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var datos = Directory.CreateTempSubdirectory("solneno-config-").FullName;
        Directory.CreateDirectory(Path.Combine(datos, "SolneNo"));
        // The apiUrl has no scheme, so it does not parse as an absolute URI.
        File.WriteAllText(Path.Combine(datos, "SolneNo", "config.json"), """{"apiUrl":"api.solneno.mx"}""");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);
        // The client is built through its non-public constructor by reflection; the test passes if
        // construction does not throw and the fresh client starts unauthenticated.
        try { Assert.False(((ApiClient)Activator.CreateInstance(typeof(ApiClient), nonPublic: true)!).Autenticado); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", antes);
            Directory.Delete(datos, true);
        }
    }

    [Fact]
    public async Task Registro_confirmacion_y_entrada()
    {
        var (reg, _) = await Api.RegistrarAsync(new RegistroRequest("Taller Ruiz", "Luis Ruiz", "luis@prueba.mx", "Secreta.123"));
        // CodigoPruebas exposes the real code, so a wrong one is picked that must differ from it:
        // if the real code is 000000, 111111 is sent, otherwise 000000.
        var (_, errorCodigo) = await Api.ConfirmarCorreoAsync("luis@prueba.mx", reg!.CodigoPruebas == "000000" ? "111111" : "000000");
        Assert.NotNull(errorCodigo);
        var (_, error) = await Api.ConfirmarCorreoAsync("luis@prueba.mx", reg.CodigoPruebas!);
        Assert.Null(error);

        // Once confirmed, login succeeds and the self-registered user administers its new account
        // but is not the Casa account.
        Assert.Null(await Api.LoginAsync("luis@prueba.mx", "Secreta.123"));
        Assert.Equal("Taller Ruiz", Api.CuentaNombre);
        Assert.True(Api.EsAdmin);
        Assert.False(Api.EsCasa);
    }

    [Fact]
    public async Task Recuperar_y_restablecer()
    {
        var (reg, _) = await Api.RegistrarAsync(new RegistroRequest("Olvidadiza", "Eva", "eva@prueba.mx", "Secreta.123"));
        await Api.ConfirmarCorreoAsync("eva@prueba.mx", reg!.CodigoPruebas!);

        // Recovery issues its own code, separate from the registration code.
        var (rec, _) = await Api.RecuperarPasswordAsync("eva@prueba.mx");
        // El código de confirmación ya no sirve para restablecer.
        Assert.NotNull((await Api.RestablecerPasswordAsync("eva@prueba.mx", reg.CodigoPruebas!, "Nueva.456")).Error);
        Assert.Null((await Api.RestablecerPasswordAsync("eva@prueba.mx", rec!.CodigoPruebas!, "Nueva.456")).Error);
        // After the reset succeeds, the old password no longer logs in.
        Assert.NotNull(await Api.LoginAsync("eva@prueba.mx", "Secreta.123"));
        Assert.Null(await Api.LoginAsync("eva@prueba.mx", "Nueva.456"));
    }

    [Fact]
    public async Task Usuario_nuevo_cambia_su_temporal_y_se_desactiva()
    {
        await servidor.EntrarAdmin();
        var (u, error) = await Api.CrearUsuarioAsync(new CrearUsuarioRequest("oper@prueba.mx", "Operador Uno", "Operador", "Temporal.99"));
        Assert.Null(error);
        // A user created by an admin with a given password must change it on first login.
        Assert.True(u!.DebeCambiarPassword);
        Assert.Contains(await Api.ListarUsuariosAsync() ?? [], x => x.Email == "oper@prueba.mx");

        Assert.Null(await Api.LoginAsync("oper@prueba.mx", "Temporal.99"));
        Assert.True(Api.DebeCambiarPassword);
        Assert.NotNull(await Api.CambiarPasswordAsync("equivocada", "Propia.123"));
        Assert.Null(await Api.CambiarPasswordAsync("Temporal.99", "Propia.123"));
        Assert.False(Api.DebeCambiarPassword);
        // Un operador no administra usuarios.
        Assert.NotNull((await Api.CrearUsuarioAsync(new CrearUsuarioRequest("otro@prueba.mx", "Otro", "Operador", "Temporal.99"))).Error);

        // The client now holds the operator's session, so the admin signs in again before
        // deactivating.
        await servidor.EntrarAdmin();
        var (inactivo, _) = await Api.CambiarActivoUsuarioAsync(u.Id, false);
        Assert.False(inactivo!.Activo);
        // Deactivation blocks login even with the user's own new password.
        Assert.NotNull(await Api.LoginAsync("oper@prueba.mx", "Propia.123"));
    }

    [Fact]
    public async Task Cuenta_nueva_con_su_admin_solo_para_la_casa()
    {
        await servidor.EntrarAdmin();
        var (cuenta, error) = await Api.CrearCuentaAsync(new CrearCuentaRequest("Cliente Grande", "jefe@grande.mx", "Jefa", "Temporal.77"));
        Assert.Null(error);
        // The new account starts with exactly the one admin user created with it, and its origin
        // is the Casa account.
        Assert.Equal((1, "Casa"), (cuenta!.Usuarios, cuenta.Origen));

        Assert.Null(await Api.LoginAsync("jefe@grande.mx", "Temporal.77"));
        Assert.True(Api.DebeCambiarPassword);
        // Solo ve los usuarios de su cuenta y no administra cuentas.
        Assert.All(await Api.ListarUsuariosAsync() ?? [], x => Assert.Equal(cuenta.Id, x.CuentaId));
        // Unlike the calls that return an error string, this list call surfaces the refused
        // request as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Api.ListarCuentasAsync());
    }

    [Fact]
    public async Task Operador_de_la_casa_lista_las_cuentas_pero_no_las_crea()
    {
        await servidor.EntrarAdmin();
        Assert.Null((await Api.CrearUsuarioAsync(new CrearUsuarioRequest("cajero@prueba.mx", "Cajero", "Operador", "Temporal.98"))).Error);
        Assert.Null(await Api.LoginAsync("cajero@prueba.mx", "Temporal.98"));

        Assert.Contains(await Api.ListarCuentasAsync() ?? [], c => c.EsCasa);
        // Both SoloAdmin messages in Respuestas contain "administradores", so this passes whether
        // or not the route also demands the Casa account.
        Assert.Contains("administradores", (await Api.CrearCuentaAsync(new CrearCuentaRequest("Otra", "otra@prueba.mx", "Otra", "Temporal.77"))).Error);
    }

    [Fact]
    public async Task Desactivar_un_usuario_cierra_su_sesion_abierta()
    {
        await servidor.EntrarAdmin();
        var (u, _) = await Api.CrearUsuarioAsync(new CrearUsuarioRequest("baja@prueba.mx", "Admin de Baja", "Admin", "Temporal.97"));
        Assert.Null(await Api.LoginAsync("baja@prueba.mx", "Temporal.97"));

        // Se desactiva con su propia sesión: esa sesión ya no sirve, tampoco para lo de admin.
        Assert.Null((await Api.CambiarActivoUsuarioAsync(u!.Id, false)).Error);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Api.ListarUsuariosAsync());
        // A 401 rather than a 403 shows the session itself is gone, not just the admin right:
        // ConSesion answers 401 when Sesiones.De finds no live token, while SoloAdmin answers 403.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
