/*
 * Wraps every call the desktop app makes to the invoicing web API behind one shared HttpClient,
 * with one typed async method per JSON route. A process-wide singleton holds the session:
 * LoginAsync puts the bearer token on the client's default headers and records user, role and
 * account, so every later call is authenticated. Replies are read one of two ways. Get throws on a
 * non-success status, while LeerConError returns a (Data, Error) pair carrying the server's
 * message. File downloads return raw bytes. The base address comes from an optional local config
 * file, read once at construction.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolneNo.Desktop.Servicios;

public sealed class ApiClient
{
    /// <summary>
    /// The constructor is private, so this is the only instance. The token, user and role below are
    /// therefore shared by every window that uses the client, and a login through it affects every
    /// later call in the process.
    /// </summary>
    public static ApiClient Instancia { get; } = new();

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching. A record property such as
    /// CuentaNombre travels as "cuentaNombre", and anonymous objects like new { usuario, password }
    /// keep their lower-case names. Every request and response in this class uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Usuario, Rol, DebeCambiarPassword, CuentaNombre and EsCasa are set only by a successful
    /// LoginAsync. Before that they hold their defaults: null, false or "".
    /// </summary>
    public string? Usuario { get; private set; }
    public string? Rol { get; private set; }
    /// <summary>
    /// Exact, case-sensitive comparison. A null Rol before login gives false.
    /// </summary>
    public bool EsAdmin => Rol == "Admin";
    public bool EsCasa { get; private set; }
    /// <summary>
    /// CambiarPasswordAsync clears this on success, so the app can stop asking for a change without
    /// a new login.
    /// </summary>
    public bool DebeCambiarPassword { get; private set; }
    /// <summary>Indica que el último login falló porque la cuenta no ha confirmado su correo.</summary>
    public bool LoginSinConfirmar { get; private set; }
    /// <summary>
    /// The Authorization header is set only in LoginAsync, so this turns true once a login has
    /// succeeded on this instance.
    /// </summary>
    public bool Autenticado => _http.DefaultRequestHeaders.Authorization is not null;
    /// <summary>Cuenta (empresa emisora) del usuario logueado; viene en el login.</summary>
    public string CuentaNombre { get; private set; } = "";

    private ApiClient()
    {
        // Default address, kept whenever the config file is absent, unreadable or has no usable
        // apiUrl.
        var baseUrl = "https://api.solneno.example";
        var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolneNo", "config.json");
        if (File.Exists(cfg))
        {
            // Any failure reading or parsing the file is swallowed and the default stays. This
            // includes an apiUrl that is not a string, where GetString throws.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                // Only a non-empty absolute URI replaces the default, and trailing slashes are
                // trimmed from it.
                if (doc.RootElement.TryGetProperty("apiUrl", out var u) && u.GetString() is { Length: > 0 } s
                    && Uri.TryCreate(s.TrimEnd('/'), UriKind.Absolute, out _))
                    baseUrl = s.TrimEnd('/');
            }
            catch { }
        }

        // The 60-second timeout applies to every call, including the PDF, XML and Excel downloads.
        // Every route below starts with "/", so each one resolves from the host root of this
        // address.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SolneNo-Desktop/" + (typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
    }

    /// <summary>Login. Devuelve null si éxito, o un mensaje de error.</summary>
    public async Task<string?> LoginAsync(string usuario, string password)
    {
        // Reset first so a flag left by an earlier failed attempt does not survive this one.
        LoginSinConfirmar = false;
        var resp = await _http.PostAsJsonAsync("/api/auth/login", new { usuario, password }, Json);
        // A 403 is handled apart from other failures because its body can say why access was
        // refused.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            var body = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(body);
                // True only when motivo is exactly "sin-confirmar". It is set before the error
                // text is read, so it stays valid even when the method returns the server's
                // message.
                LoginSinConfirmar = doc.RootElement.TryGetProperty("motivo", out var m) && m.GetString() == "sin-confirmar";
                if (doc.RootElement.TryGetProperty("error", out var eProp) && eProp.GetString() is { Length: > 0 } e)
                    return e;
            }
            catch (JsonException) { }
            // Fallback for a 403 whose body is not JSON or has no non-empty error field.
            return "Acceso denegado.";
        }
        // A 401 gives the wrong-credentials message, and a 500 gives "Error del servidor (500).".
        // No session property changes on any failure path.
        if (!resp.IsSuccessStatusCode)
            return resp.StatusCode == HttpStatusCode.Unauthorized ? "Usuario o contraseña incorrectos." : $"Error del servidor ({(int)resp.StatusCode}).";

        // A success body that cannot be read as LoginResponse throws here instead of producing a
        // message.
        var data = await resp.Content.ReadFromJsonAsync<LoginResponse>(Json)!;
        // Setting the default header authenticates every later request from this shared client and
        // makes Autenticado true.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", data.Token);
        Usuario = usuario;
        Rol = data.Rol;
        DebeCambiarPassword = data.DebeCambiarPassword;
        CuentaNombre = data.CuentaNombre;
        EsCasa = data.EsCasa;
        // Null means success. Callers read the new session from the properties set just above.
        return null;
    }

    public async Task<string?> CambiarPasswordAsync(string actual, string nueva)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/cambiar-password", new CambiarPasswordRequest(actual, nueva), Json);
        // Clearing the flag locally lets the forced-change screen close without another login.
        if (resp.IsSuccessStatusCode) { DebeCambiarPassword = false; return null; }
        // object is used only so LeerConError extracts the server's error text; the data half is
        // discarded.
        return (await LeerConError<object>(resp)).Error;
    }

    /// <summary>
    /// This and the account-recovery calls below share one shape. Each posts a small request and
    /// returns either the server's MensajeResponse or its error text.
    /// </summary>
    public async Task<(MensajeResponse? Data, string? Error)> RegistrarAsync(RegistroRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/registro", req, Json);
        return await LeerConError<MensajeResponse>(resp);
    }

    public async Task<(MensajeResponse? Data, string? Error)> ConfirmarCorreoAsync(string email, string codigo)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/confirmar", new CodigoRequest(email, codigo), Json);
        return await LeerConError<MensajeResponse>(resp);
    }

    public async Task<(MensajeResponse? Data, string? Error)> ReenviarCodigoAsync(string email)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/reenviar-codigo", new EmailRequest(email), Json);
        return await LeerConError<MensajeResponse>(resp);
    }

    public async Task<(MensajeResponse? Data, string? Error)> RecuperarPasswordAsync(string email)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/recuperar", new EmailRequest(email), Json);
        return await LeerConError<MensajeResponse>(resp);
    }

    public async Task<(MensajeResponse? Data, string? Error)> RestablecerPasswordAsync(string email, string codigo, string passwordNueva)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/restablecer", new RestablecerRequest(email, codigo, passwordNueva), Json);
        return await LeerConError<MensajeResponse>(resp);
    }

    /// <summary>
    /// List methods built on Get throw HttpRequestException on a non-success status instead of
    /// returning an error string, so callers must catch.
    /// </summary>
    public Task<List<UsuarioResumen>?> ListarUsuariosAsync() => Get<List<UsuarioResumen>>("/api/usuarios");

    public Task<List<CuentaResumen>?> ListarCuentasAsync() => Get<List<CuentaResumen>>("/api/cuentas");

    public async Task<(CuentaResumen? Data, string? Error)> CrearCuentaAsync(CrearCuentaRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/cuentas", req, Json);
        return await LeerConError<CuentaResumen>(resp);
    }

    public async Task<(CuentaResumen? Data, string? Error)> CambiarActivaCuentaAsync(int id, bool activa)
    {
        // A bool interpolates as "True" or "False", so the query reads like "?activa=False". The
        // POST body is empty.
        var resp = await _http.PostAsync($"/api/cuentas/{id}/activo?activa={activa}", null);
        return await LeerConError<CuentaResumen>(resp);
    }

    public async Task<(UsuarioResumen? Data, string? Error)> CrearUsuarioAsync(CrearUsuarioRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/usuarios", req, Json);
        return await LeerConError<UsuarioResumen>(resp);
    }

    public async Task<(UsuarioResumen? Data, string? Error)> CambiarActivoUsuarioAsync(int id, bool activo)
    {
        var resp = await _http.PostAsync($"/api/usuarios/{id}/activo?activo={activo}", null);
        return await LeerConError<UsuarioResumen>(resp);
    }

    public async Task<(ResetPasswordResponse? Data, string? Error)> ResetPasswordUsuarioAsync(int id)
    {
        // Always sends ResetPasswordRequest with a null argument.
        var resp = await _http.PostAsJsonAsync($"/api/usuarios/{id}/reset-password", new ResetPasswordRequest(null), Json);
        return await LeerConError<ResetPasswordResponse>(resp);
    }

    /// <summary>
    /// top defaults to 20. q is added only when it has non-whitespace text, and it is escaped: tipo
    /// "x" with q "a b" gives "/api/catalogos/x?top=20&amp;q=a%20b".
    /// </summary>
    public Task<List<CatalogoItem>?> BuscarCatalogoAsync(string tipo, string? q = null, int top = 20)
        => Get<List<CatalogoItem>>($"/api/catalogos/{tipo}?top={top}" + (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q)));

    public Task<List<FacturaResumen>?> ListarFacturasAsync(int cuantas = 100, string? q = null, string? tipo = null, string? estado = null,
        DateTime? desde = null, DateTime? hasta = null)
    {
        // cuantas is always sent, and each filter is appended only when given. Here a
        // whitespace-only q is still sent, because only null or empty skip it.
        var ruta = $"/api/facturas?cuantas={cuantas}";
        if (!string.IsNullOrEmpty(q)) ruta += "&q=" + Uri.EscapeDataString(q);
        if (!string.IsNullOrEmpty(tipo)) ruta += "&tipo=" + tipo;
        if (!string.IsNullOrEmpty(estado)) ruta += "&estado=" + estado;
        // Only the date part goes out as yyyy-MM-dd; any time of day is dropped.
        if (desde.HasValue) ruta += $"&desde={desde.Value:yyyy-MM-dd}";
        if (hasta.HasValue) ruta += $"&hasta={hasta.Value:yyyy-MM-dd}";
        return Get<List<FacturaResumen>>(ruta);
    }

    public async Task<(EmitirFacturaResponse? Data, string? Error)> EmitirAsync(EmitirFacturaRequest req)
    {
        // A rejected invoice yields null Data and the server's message rather than an exception.
        var resp = await _http.PostAsJsonAsync("/api/facturas", req, Json);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    public async Task<(EmitirFacturaResponse? Data, string? Error)> EmitirGlobalAsync(EmitirFacturaGlobalRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/facturas/global", req, Json);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    /// <summary>Precarga los datos para generar la factura que sustituye a una cancelada.</summary>
    public Task<EmitirFacturaRequest?> BorradorSustitucionAsync(Guid id) => Get<EmitirFacturaRequest>($"/api/facturas/{id}/borrador");

    public async Task<(CancelarFacturaResponse? Data, string? Error)> CancelarAsync(Guid id, CancelarFacturaRequest req)
    {
        var resp = await _http.PostAsJsonAsync($"/api/facturas/{id}/cancelar", req, Json);
        return await LeerConError<CancelarFacturaResponse>(resp);
    }

    /// <summary>Nota de crédito contra una CFDI ya timbrada.</summary>
    public async Task<(EmitirFacturaResponse? Data, string? Error)> NotaCreditoAsync(Guid id, NotaCreditoRequest req)
    {
        // The id in the route is the stamped invoice the credit note is issued against.
        var resp = await _http.PostAsJsonAsync($"/api/facturas/{id}/nota-credito", req, Json);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    public async Task<(PagoResponse? Data, string? Error)> RegistrarPagoAsync(Guid id, RegistrarPagoRequest req)
    {
        // The payment is posted under the invoice it settles, and a PagoResponse comes back.
        var resp = await _http.PostAsJsonAsync($"/api/facturas/{id}/pagos", req, Json);
        return await LeerConError<PagoResponse>(resp);
    }

    public async Task<(FacturaResumen? Data, string? Error)> MarcarCobroAsync(Guid id, MarcarCobroRequest req)
    {
        var resp = await _http.PostAsJsonAsync($"/api/facturas/{id}/cobro", req, Json);
        return await LeerConError<FacturaResumen>(resp);
    }

    /// <summary>
    /// q is required. Uri.EscapeDataString throws ArgumentNullException on null.
    /// </summary>
    public Task<List<ConceptoFrecuenteResumen>?> BuscarConceptosAsync(string q, int top = 15)
        => Get<List<ConceptoFrecuenteResumen>>($"/api/conceptos?q={Uri.EscapeDataString(q)}&top={top}");

    public async Task<(EnviarFacturaResponse? Data, string? Error)> EnviarFacturaAsync(Guid id, string? email)
    {
        // A null email is still sent as a null field, because web defaults keep nulls.
        var resp = await _http.PostAsJsonAsync($"/api/facturas/{id}/enviar", new EnviarFacturaRequest(email), Json);
        return await LeerConError<EnviarFacturaResponse>(resp);
    }

    // --- Timbrado diferido ---

    /// <summary>Reintenta el timbrado de una factura diferida.</summary>
    public async Task<(EmitirFacturaResponse? Data, string? Error)> ReintentarTimbradoAsync(Guid id)
    {
        // Empty POST. The retry result has the same shape as a normal emission.
        var resp = await _http.PostAsync($"/api/facturas/{id}/timbrar", null);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    /// <summary>Consulta el estado de la CFDI en el SAT.</summary>
    public async Task<(EstadoSatResultado? Data, string? Error)> VerificarSatAsync(Guid id)
    {
        // Empty POST. The check itself runs on the server, and this only relays its result or
        // error.
        var resp = await _http.PostAsync($"/api/facturas/{id}/verificar-sat", null);
        return await LeerConError<EstadoSatResultado>(resp);
    }

    // --- Recibidas ---

    public Task<List<FielResumen>?> ListarFielAsync() => Get<List<FielResumen>>("/api/recibidas/fiel");

    /// <summary>Guarda el certificado y la llave (base64) de la e.firma del emisor.</summary>
    public async Task<(FielResumen? Data, string? Error)> SubirFielAsync(int empresaId, string cerBase64, string keyBase64, string password)
    {
        // Certificate, key and password travel in the JSON body exactly as given, so the caller
        // must already have base64-encoded the files. The route sits under the emisor, not under
        // recibidas.
        var resp = await _http.PostAsJsonAsync($"/api/emisores/{empresaId}/fiel", new { cerBase64, keyBase64, password }, Json);
        return await LeerConError<FielResumen>(resp);
    }

    // --- Configuración fiscal del Emisor ---

    public async Task<(EmisorResumen?, string?)> GuardarFiscalEmisorAsync(int id, ConfigFiscalEmisorRequest req)
    {
        // PUT replaces the emisor's fiscal settings. The tuple elements are unnamed, so callers
        // read Item1 and Item2.
        var resp = await _http.PutAsJsonAsync($"/api/emisores/{id}/fiscal", req, Json);
        return await LeerConError<EmisorResumen>(resp);
    }

    public async Task<(SolicitudDescargaResumen? Data, string? Error)> CrearSolicitudDescargaAsync(DateTime desde, DateTime hasta, int? empresaId)
    {
        // These dates are written by System.Text.Json in ISO 8601 form with their time, unlike the
        // date-only query strings elsewhere. A null empresaId is sent as null.
        var resp = await _http.PostAsJsonAsync("/api/recibidas/solicitudes", new { desde, hasta, empresaId }, Json);
        return await LeerConError<SolicitudDescargaResumen>(resp);
    }

    /// <summary>
    /// Only the success flag is returned; the response body and any error text are discarded.
    /// </summary>
    public async Task<bool> MarcarDeducibleRecibidaAsync(Guid id, bool deducible)
        => (await _http.PostAsync($"/api/recibidas/{id}/deducible?deducible={deducible}", null)).IsSuccessStatusCode;

    /// <summary>
    /// A null fecha is sent as a null field; as above, only the status is kept.
    /// </summary>
    public async Task<bool> MarcarPagadaRecibidaAsync(Guid id, DateTime? fecha)
        => (await _http.PostAsJsonAsync($"/api/recibidas/{id}/pago", new { fecha }, Json)).IsSuccessStatusCode;

    public Task<List<SolicitudDescargaResumen>?> ListarSolicitudesDescargaAsync() => Get<List<SolicitudDescargaResumen>>("/api/recibidas/solicitudes");

    public async Task<(SolicitudDescargaResumen? Data, string? Error)> VerificarSolicitudDescargaAsync(Guid id)
    {
        // Empty POST asking the server to re-check the download request; the updated summary comes
        // back.
        var resp = await _http.PostAsync($"/api/recibidas/solicitudes/{id}/verificar", null);
        return await LeerConError<SolicitudDescargaResumen>(resp);
    }

    /// <summary>
    /// cuantas is always sent, defaulting to 200. q and receptorRfc are escaped, and each is
    /// appended only when non-empty.
    /// </summary>
    public Task<List<FacturaRecibidaResumen>?> ListarRecibidasAsync(string? q = null, int cuantas = 200, string? receptorRfc = null)
        => Get<List<FacturaRecibidaResumen>>($"/api/recibidas?cuantas={cuantas}"
            + (string.IsNullOrEmpty(q) ? "" : "&q=" + Uri.EscapeDataString(q))
            + (string.IsNullOrEmpty(receptorRfc) ? "" : "&receptorRfc=" + Uri.EscapeDataString(receptorRfc)));

    /// <summary>
    /// GetByteArrayAsync throws HttpRequestException on a non-success status. The XML comes back as
    /// unparsed bytes.
    /// </summary>
    public Task<byte[]> DescargarXmlRecibidaAsync(Guid id) => _http.GetByteArrayAsync($"/api/recibidas/{id}/xml");

    public Task<TimbresResumen?> ObtenerTimbresAsync() => Get<TimbresResumen>("/api/timbres");

    public async Task<(TimbresResumen?, string?)> RegistrarTimbresAsync(int cantidad, string? nota)
    {
        // cantidad and an optional nota go in the body; the updated balance comes back.
        var resp = await _http.PostAsJsonAsync("/api/timbres", new { cantidad, nota }, Json);
        return await LeerConError<TimbresResumen>(resp);
    }

    public async Task<(TimbresResumen?, string?)> GuardarUmbralTimbresAsync(int umbral)
    {
        // PUT with no body; the threshold travels in the query string.
        var resp = await _http.PutAsync($"/api/timbres/umbral?umbral={umbral}", null);
        return await LeerConError<TimbresResumen>(resp);
    }

    public Task<ConfigRecibidasResponse?> ObtenerConfigRecibidasAsync() => Get<ConfigRecibidasResponse>("/api/recibidas/configuracion");

    public async Task<(ConfigRecibidasResponse?, string?)> GuardarConfigRecibidasAsync(bool verificacionAutomatica, int intervaloMinutos)
    {
        // Both settings are sent together on every save, so the caller must pass the current value
        // of the one it is not changing.
        var resp = await _http.PutAsJsonAsync("/api/recibidas/configuracion",
            new { verificacionAutomatica, intervaloMinutos }, Json);
        return await LeerConError<ConfigRecibidasResponse>(resp);
    }

    /// <summary>Verifica contra el SAT el estado de una recibida.</summary>
    public async Task<(EstadoSatResultado? Data, string? Error)> VerificarSatRecibidaAsync(Guid id)
    {
        // Same relay as VerificarSatAsync, but on the received-invoice route.
        var resp = await _http.PostAsync($"/api/recibidas/{id}/verificar-sat", null);
        return await LeerConError<EstadoSatResultado>(resp);
    }

    // --- Reportes ---

    private static string RutaReporte(string tipo, DateTime desde, DateTime hasta, string? emisorRfc) =>
        $"/api/reportes/{tipo}?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}" + (emisorRfc is null ? "" : "&emisorRfc=" + Uri.EscapeDataString(emisorRfc));

    /// <summary>
    /// RutaReporte, shared by all four report calls, formats both dates as yyyy-MM-dd. It adds
    /// emisorRfc only when it is not null, so an empty string still adds "&amp;emisorRfc=". With a
    /// null RFC, "por-mes" becomes "/api/reportes/por-mes?desde=…&amp;hasta=…".
    /// </summary>
    public Task<ReporteResumen?> ReporteResumenAsync(DateTime desde, DateTime hasta, string? emisorRfc) =>
        Get<ReporteResumen>(RutaReporte("resumen", desde, hasta, emisorRfc));

    public Task<List<ReporteRenglon>?> ReportePorClienteAsync(DateTime desde, DateTime hasta, string? emisorRfc) =>
        Get<List<ReporteRenglon>>(RutaReporte("por-cliente", desde, hasta, emisorRfc));

    public Task<List<ReporteRenglon>?> ReportePorMesAsync(DateTime desde, DateTime hasta, string? emisorRfc) =>
        Get<List<ReporteRenglon>>(RutaReporte("por-mes", desde, hasta, emisorRfc));

    /// <summary>
    /// Spreadsheet bytes for the same period and filter; a non-success status throws.
    /// </summary>
    public Task<byte[]> ReporteExcelAsync(DateTime desde, DateTime hasta, string? emisorRfc) =>
        _http.GetByteArrayAsync(RutaReporte("excel", desde, hasta, emisorRfc));

    // --- Fiscal SAT ---

    public Task<ResumenFiscalResicoAnual?> FiscalResicoAnualAsync(string emisorRfc, int anio) =>
        Get<ResumenFiscalResicoAnual>($"/api/fiscal/anual?emisorRfc={Uri.EscapeDataString(emisorRfc)}&anio={anio}");

    /// <summary>
    /// Both emisorRfc and anio always go in the query; the workbook comes back as bytes.
    /// </summary>
    public Task<byte[]> FiscalPapelTrabajoAsync(string emisorRfc, int anio) =>
        _http.GetByteArrayAsync($"/api/fiscal/resico/papel-trabajo?emisorRfc={Uri.EscapeDataString(emisorRfc)}&anio={anio}");

    /// <summary>
    /// mes is sent as a plain integer next to anio and emisorRfc.
    /// </summary>
    public Task<byte[]> FiscalDiotExcelAsync(string emisorRfc, int anio, int mes) =>
        _http.GetByteArrayAsync($"/api/fiscal/diot/excel?emisorRfc={Uri.EscapeDataString(emisorRfc)}&anio={anio}&mes={mes}");

    /// <summary>
    /// Year-only query, one summary row per emisor.
    /// </summary>
    public Task<List<ResumenFiscalEmisor>?> FiscalPorEmisorAsync(int anio) =>
        Get<List<ResumenFiscalEmisor>>($"/api/fiscal/emisores?anio={anio}");

    // --- Pre-Facturación ---

    public async Task<(PrefacturaResumen? Data, string? Error)> CrearPrefacturaAsync(EmitirFacturaRequest req)
    {
        // A draft takes the same request as a real invoice, so one form can save either way.
        var resp = await _http.PostAsJsonAsync("/api/prefacturas", req, Json);
        return await LeerConError<PrefacturaResumen>(resp);
    }

    public Task<List<PrefacturaResumen>?> ListarPrefacturasAsync() => Get<List<PrefacturaResumen>>("/api/prefacturas");

    public async Task<(EnviarFacturaResponse? Data, string? Error)> EnviarPrefacturaAsync(Guid id, string? email)
    {
        var resp = await _http.PostAsJsonAsync($"/api/prefacturas/{id}/enviar", new EnviarFacturaRequest(email), Json);
        return await LeerConError<EnviarFacturaResponse>(resp);
    }

    public async Task<(EmitirFacturaResponse? Data, string? Error)> FacturarPrefacturaAsync(Guid id, bool enviarCorreo)
    {
        // The second argument of FacturarPrefacturaRequest is always null from here; only
        // enviarCorreo varies.
        var resp = await _http.PostAsJsonAsync($"/api/prefacturas/{id}/facturar", new FacturarPrefacturaRequest(enviarCorreo, null), Json);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    public async Task<(PrefacturaResumen? Data, string? Error)> DescartarPrefacturaAsync(Guid id)
    {
        // Empty POST; the updated draft summary comes back.
        var resp = await _http.PostAsync($"/api/prefacturas/{id}/descartar", null);
        return await LeerConError<PrefacturaResumen>(resp);
    }

    /// <summary>Descarga el PDF de presentación de la prefactura.</summary>
    public Task<byte[]> DescargarPdfPrefacturaAsync(Guid id) => _http.GetByteArrayAsync($"/api/prefacturas/{id}/pdf");

    /// <summary>
    /// q is required, since EscapeDataString throws on null. top caps the results at 15 by default.
    /// </summary>
    public Task<List<ClienteResumen>?> BuscarClientesAsync(string q, int top = 15) => Get<List<ClienteResumen>>($"/api/clientes?q={Uri.EscapeDataString(q)}&top={top}");

    /// <summary>
    /// Unfiltered list with a fixed cap of 100.
    /// </summary>
    public Task<List<ClienteResumen>?> ListarClientesAsync() => Get<List<ClienteResumen>>("/api/clientes?top=100");

    public async Task<(ClienteResumen? Data, string? Error)> GuardarClienteAsync(GuardarClienteRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/clientes", req, Json);
        return await LeerConError<ClienteResumen>(resp);
    }

    public async Task<(ClienteResumen? Data, string? Error)> CambiarActivoClienteAsync(int id, bool activo)
    {
        var resp = await _http.PostAsync($"/api/clientes/{id}/activo?activo={activo}", null);
        return await LeerConError<ClienteResumen>(resp);
    }

    public Task<List<ConceptoFrecuenteResumen>?> ListarConceptosAsync() => Get<List<ConceptoFrecuenteResumen>>("/api/conceptos/todos");

    public async Task<(ConceptoFrecuenteResumen? Data, string? Error)> GuardarConceptoAsync(GuardarConceptoRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/conceptos", req, Json);
        return await LeerConError<ConceptoFrecuenteResumen>(resp);
    }

    public async Task<(ConceptoFrecuenteResumen? Data, string? Error)> CambiarActivoConceptoAsync(int id, bool activo)
    {
        var resp = await _http.PostAsync($"/api/conceptos/{id}/activo?activo={activo}", null);
        return await LeerConError<ConceptoFrecuenteResumen>(resp);
    }

    public Task<List<EmisorResumen>?> ListarEmisoresAsync() => Get<List<EmisorResumen>>("/api/emisores");

    public async Task<(EmisorResumen? Data, string? Error)> CrearEmisorAsync(CrearEmisorRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/emisores", req, Json);
        return await LeerConError<EmisorResumen>(resp);
    }

    /// <summary>
    /// The certificate request is posted as-is; the updated emisor summary comes back.
    /// </summary>
    public async Task<(EmisorResumen? Data, string? Error)> SubirCsdAsync(int id, SubirCsdRequest req)
    {
        var resp = await _http.PostAsJsonAsync($"/api/emisores/{id}/csd", req, Json);
        return await LeerConError<EmisorResumen>(resp);
    }

    public async Task<(EmisorResumen? Data, string? Error)> CambiarActivaEmisorAsync(int id, bool activo)
    {
        var resp = await _http.PostAsync($"/api/emisores/{id}/activo?activo={activo}", null);
        return await LeerConError<EmisorResumen>(resp);
    }

    /// <summary>Configuración de timbrado.</summary>
    public Task<ConfigTimbradoResponse?> ObtenerConfigTimbradoAsync() =>
        Get<ConfigTimbradoResponse>("/api/configuracion/timbrado");

    /// <summary>Cambia el ambiente de timbrado.</summary>
    public async Task<(ConfigTimbradoResponse? Data, string? Error)> CambiarAmbienteTimbradoAsync(string ambiente)
    {
        // Empty POST; the environment name goes into the query string as passed.
        var resp = await _http.PostAsync($"/api/configuracion/timbrado/ambiente?ambiente={ambiente}", null);
        return await LeerConError<ConfigTimbradoResponse>(resp);
    }

    /// <summary>Guarda la configuración de timbrado.</summary>
    public async Task<(ConfigTimbradoResponse? Data, string? Error)> GuardarConfigTimbradoAsync(ConfigTimbradoRequest req)
    {
        // PUT with the whole configuration, which the server returns after saving.
        var resp = await _http.PutAsJsonAsync("/api/configuracion/timbrado", req, Json);
        return await LeerConError<ConfigTimbradoResponse>(resp);
    }

    public Task<List<AnticipoResumen>?> ListarAnticiposAsync() => Get<List<AnticipoResumen>>("/api/anticipos");

    public async Task<(EmitirFacturaResponse? Data, string? Error)> CrearAnticipoAsync(CrearAnticipoRequest req)
    {
        // Creating an advance returns an EmitirFacturaResponse, the same shape as any emission.
        var resp = await _http.PostAsJsonAsync("/api/anticipos", req, Json);
        return await LeerConError<EmitirFacturaResponse>(resp);
    }

    /// <summary>Aplica un anticipo.</summary>
    public async Task<(AplicarAnticipoResponse? Data, string? Error)> AplicarAnticipoAsync(Guid id, AplicarAnticipoRequest req)
    {
        // The advance id goes in the route and the details in the body.
        var resp = await _http.PostAsJsonAsync($"/api/anticipos/{id}/aplicar", req, Json);
        return await LeerConError<AplicarAnticipoResponse>(resp);
    }

    /// <summary>
    /// Both downloads throw on a non-success status and return bytes for the caller to save or
    /// open.
    /// </summary>
    public Task<byte[]> DescargarXmlAsync(Guid id) => _http.GetByteArrayAsync($"/api/facturas/{id}/xml");

    public Task<byte[]> DescargarPdfAsync(Guid id) => _http.GetByteArrayAsync($"/api/facturas/{id}/pdf");

    /// <summary>
    /// Shared reader for plain queries. Any non-2xx status throws HttpRequestException through
    /// EnsureSuccessStatusCode before the body is read, so no server message reaches the caller. A
    /// JSON null body yields null.
    /// </summary>
    private async Task<T?> Get<T>(string ruta)
    {
        var resp = await _http.GetAsync(ruta);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<T>(Json);
    }

    /// <summary>
    /// On failure Data is always default and Error always non-null; on success Error is null. A
    /// success body that fails to deserialize throws to the caller instead of becoming an error
    /// string.
    /// </summary>
    private static async Task<(T? Data, string? Error)> LeerConError<T>(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
            return (await resp.Content.ReadFromJsonAsync<T>(Json), null);

        try
        {
            var err = await resp.Content.ReadFromJsonAsync<ErrorResponse>(Json);
            // Error wins over Errores, and Errores is joined with newlines only when it has items.
            // A 422 with {"errores":["a","b"]} gives "a\nb"; with neither field the text is "Error
            // 422.".
            var msg = err?.Error ?? (err?.Errores is { Count: > 0 } ls ? string.Join("\n", ls) : null);
            return (default, msg ?? $"Error {(int)resp.StatusCode}.");
        }
        catch
        {
            // Reached when the error body cannot be read as ErrorResponse, such as a plain-text or
            // HTML page. Only the status code is reported.
            return (default, $"Error {(int)resp.StatusCode}.");
        }
    }
}
