/*
 * Parte del stand-in del web API de facturación: el servicio de emisión que comparten las rutas de
 * facturas y de operaciones (notas de crédito, pagos, anticipos, prefacturas). Traduce las
 * peticiones del escritorio a ConceptoSpec/ImpuestoSpec y Receptor, toma serie y folio, sella con el
 * CSD de la empresa, valida contra el XSD, timbra con el PAC (ITimbradoProvider), guarda la
 * FacturaEmitida con su XML y arma el FacturaResumen con su cobranza, el PDF y el correo.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SolneNo.Api.Rutas;
using SolneNo.Core.Cfdi;
using SolneNo.Core.Timbrado;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api;

/// <summary>
/// Lo que deja <see cref="Emision.SellarTimbrarYGuardarAsync"/>: la factura guardada (null cuando no
/// se guardó: CSD o esquema la rechazaron, y Errores dice por qué) y las advertencias (p. ej. el PAC
/// no timbró y la factura quedó Sellada).
/// </summary>
public sealed record ResultadoEmision(FacturaEmitida? Factura, List<string> Errores, List<string> Advertencias);

/// <summary>Servicio de emisión (scoped): armar, sellar, validar, timbrar, guardar y resumir CFDI.</summary>
public sealed class Emision(FacturaDbContext db, ITimbradoProvider pac, Correo correo)
{
    /// <summary>Días sin cobrar tras los que una factura de ingreso se marca con alerta de cobranza.</summary>
    public const int DiasAlertaCobranza = 30;

    // ---- Peticiones del escritorio a las especificaciones del Core ----

    /// <summary>
    /// Impuestos de un concepto: IVA por clave (16, 8, 0, EX o Exento; NO sin IVA; sin clave,
    /// 16 con AplicaIva y NO sin él), IEPS por tasa o cuota y retenciones de ISR, IVA e IEPS.
    /// </summary>
    public static List<ImpuestoSpec> ArmarImpuestos(ConceptoRequest c)
    {
        var lista = new List<ImpuestoSpec>();
        var iva = c.Iva ?? (c.AplicaIva ? "16" : "NO");
        switch (iva)
        {
            case "16": lista.Add(new(false, "002", "Tasa", 0.16m)); break;
            case "8": lista.Add(new(false, "002", "Tasa", 0.08m)); break;
            case "0": lista.Add(new(false, "002", "Tasa", 0m)); break;
            case "EX" or "Exento": lista.Add(new(false, "002", "Exento", null)); break;
            case "NO": break;
            default: throw new InvalidOperationException($"IVA inválido '{iva}' en '{c.Descripcion}': usa 16, 8, 0, EX o NO.");
        }
        if (c.IepsTasa is > 0) lista.Add(new(false, "003", "Tasa", c.IepsTasa));
        if (c.IepsCuota is > 0) lista.Add(new(false, "003", "Cuota", c.IepsCuota));
        if (c.RetIsrTasa is > 0) lista.Add(new(true, "001", "Tasa", c.RetIsrTasa));
        if (c.RetIvaTasa is > 0) lista.Add(new(true, "002", "Tasa", c.RetIvaTasa));
        if (c.RetIepsTasa is > 0) lista.Add(new(true, "003", "Tasa", c.RetIepsTasa));
        return lista;
    }

    /// <summary>Un ConceptoRequest como línea del Core (descuento, predial, tercero incluidos).</summary>
    public static ConceptoSpec ArmarConcepto(ConceptoRequest c) => new(
        c.ClaveProdServ.Trim(), c.Cantidad, c.ClaveUnidad.Trim().ToUpperInvariant(), c.Descripcion.Trim(), c.ValorUnitario,
        c.Descuento, c.CuentaPredial, ArmarImpuestos(c), NoIdentificacion: c.NoIdentificacion, Unidad: c.Unidad,
        Tercero: c.Tercero is { } t ? new TerceroSpec(t.Rfc, t.Nombre, t.RegimenFiscal, t.CodigoPostal) : null);

    /// <summary>
    /// El receptor: con ResidenciaFiscal es extranjero (ReceptorExtranjero.Crear, con el lugar de
    /// expedición como domicilio); si no, el nacional con RFC y nombre en mayúsculas.
    /// </summary>
    public static Receptor ArmarReceptor(ReceptorRequest r, string lugarExpedicion) =>
        string.IsNullOrWhiteSpace(r.ResidenciaFiscal)
            ? new Receptor
            {
                Rfc = r.Rfc.Trim().ToUpperInvariant(),
                Nombre = r.Nombre.Trim().ToUpperInvariant(),
                DomicilioFiscalReceptor = r.CodigoPostal.Trim(),
                RegimenFiscalReceptor = r.RegimenFiscal,
                UsoCfdi = r.UsoCfdi,
            }
            : ReceptorExtranjero.Crear(r.Nombre, lugarExpedicion, r.ResidenciaFiscal, r.NumRegIdTrib);

    /// <summary>
    /// Comprobante (ingreso por defecto) con encabezado, receptor y conceptos de la petición; emisor,
    /// folio, fecha y sello los pone <see cref="SellarTimbrarYGuardarAsync"/>. Las reglas del Core
    /// (descuento mayor al importe, extranjero con MEX…) salen como InvalidOperationException.
    /// </summary>
    public static Comprobante ArmarComprobante(EmitirFacturaRequest req, EmpresaEmisora empresa, string tipo = "I")
    {
        var comprobante = new Comprobante
        {
            Serie = req.Serie,
            FormaPago = req.FormaPago,
            MetodoPago = req.MetodoPago,
            TipoDeComprobante = tipo,
            Moneda = req.Moneda,
            TipoCambio = req.Moneda == "MXN" ? null : req.TipoCambio,
            CondicionesDePago = req.CondicionesDePago,
            Receptor = ArmarReceptor(req.Receptor, empresa.LugarExpedicion),
        };
        ConstructorComprobante.AgregarConceptos(comprobante, req.Conceptos.Select(ArmarConcepto));
        return comprobante;
    }

    // ---- Empresa emisora ----

    /// <summary>
    /// La empresa que emite: la pedida o, sin id, la primera activa con CSD que ve la sesión. Error
    /// si no existe, está desactivada o su CSD falta o venció.
    /// </summary>
    public async Task<(EmpresaEmisora? Empresa, string? Error)> EmpresaParaEmitirAsync(int? empresaId)
    {
        var empresa = empresaId is int id
            ? await db.EmpresasEmisoras.FirstOrDefaultAsync(e => e.Id == id)
            : await db.EmpresasEmisoras.Where(e => e.Activa && e.CsdCer != null).OrderBy(e => e.Id).FirstOrDefaultAsync();
        if (empresa is null) return (null, "No hay empresa emisora; regístrala en EMPRESAS.");
        if (!empresa.Activa) return (null, $"La empresa {empresa.Rfc} está desactivada.");
        return RevisarCsd(empresa) is { } error ? (null, error) : (empresa, null);
    }

    /// <summary>
    /// La empresa que emite la petición y su comprobante armado (sin sellar); error si falta la
    /// empresa o su CSD, no hay conceptos o una regla del Core lo rechaza.
    /// </summary>
    public async Task<(EmpresaEmisora? Empresa, Comprobante? Comprobante, string? Error)> ArmarAsync(EmitirFacturaRequest req, string tipo = "I")
    {
        var (empresa, error) = await EmpresaParaEmitirAsync(req.EmpresaId);
        if (empresa is null) return (null, null, error);
        if (req.Conceptos is not { Count: > 0 }) return (null, null, "Agrega al menos un concepto.");
        try { return (empresa, ArmarComprobante(req, empresa, tipo), null); }
        catch (InvalidOperationException ex) { return (null, null, ex.Message); }
    }

    /// <summary>Null si la empresa tiene CSD vigente; si no, el motivo del rechazo.</summary>
    public static string? RevisarCsd(EmpresaEmisora empresa) =>
        empresa.CsdCer is null || empresa.CsdKey is null ? $"La empresa {empresa.Rfc} no tiene CSD; súbelo en EMPRESAS."
        : empresa.CsdVigenteHasta < DateTime.Now ? $"El CSD de {empresa.Rfc} venció el {empresa.CsdVigenteHasta:dd/MM/yyyy}; sube uno vigente."
        : null;

    // ---- Sellar, timbrar y guardar ----

    /// <summary>
    /// El camino único de emisión. Pone al comprobante el emisor y lugar de expedición de la
    /// empresa, la fecha (si no trae) y el siguiente folio de su serie (SerieFolio); lo sella con el
    /// CSD de la empresa y lo valida contra el XSD. Con errores (CSD faltante o vencido, mensajes
    /// del esquema) no guarda nada. Si no, llena <paramref name="factura"/> con lo del CFDI (tipo,
    /// receptor, serie, folio, moneda, totales, impuestos, XML; lo demás, como FacturaRelacionadaId,
    /// MontoPago o EsAnticipo, lo deja como venga), la guarda Sellada y la timbra con
    /// <see cref="TimbrarAsync"/>; si el PAC falla queda Sellada con una advertencia.
    /// </summary>
    public async Task<ResultadoEmision> SellarTimbrarYGuardarAsync(EmpresaEmisora empresa, Comprobante comprobante, FacturaEmitida factura, CancellationToken ct = default)
    {
        if (RevisarCsd(empresa) is { } rechazo) return new(null, [rechazo], []);
        CsdCredencial csd;
        try { csd = new CsdCredencial(empresa.CsdCer!, empresa.CsdKey!, empresa.CsdPassword ?? ""); }
        catch (InvalidOperationException ex) { return new(null, [ex.Message], []); }
        using (csd)
        {
            var serie = comprobante.Serie?.Trim() ?? "";
            var consecutivo = await db.SerieFolios.FirstOrDefaultAsync(s => s.EmisorRfc == empresa.Rfc && s.Serie == serie, ct);
            if (consecutivo is null) db.SerieFolios.Add(consecutivo = new SerieFolio { EmisorRfc = empresa.Rfc, Serie = serie });
            consecutivo.UltimoFolio++;
            comprobante.Serie = serie.Length > 0 ? serie : null;
            comprobante.Folio = consecutivo.UltimoFolio.ToString();
            comprobante.Emisor = new Emisor { Rfc = empresa.Rfc, Nombre = empresa.Nombre, RegimenFiscal = empresa.RegimenFiscal };
            comprobante.LugarExpedicion = empresa.LugarExpedicion;
            if (comprobante.Fecha == default) comprobante.Fecha = DateTime.Now;

            var sellado = SelladorCfdi.Sellar(comprobante, csd);
            var errores = ValidadorXsd.Validar(sellado.Xml).ToList();
            if (errores.Count > 0)
            {
                // Nada se guarda: el folio tomado tampoco.
                db.Entry(consecutivo).State = EntityState.Detached;
                return new(null, errores, []);
            }

            if (factura.Id == Guid.Empty) factura.Id = Guid.NewGuid();
            factura.Tipo = comprobante.TipoDeComprobante;
            factura.EmisorRfc = empresa.Rfc;
            factura.ReceptorRfc = comprobante.Receptor.Rfc;
            factura.ReceptorNombre = comprobante.Receptor.Nombre;
            factura.Serie = serie;
            factura.Folio = comprobante.Folio;
            factura.Moneda = comprobante.Moneda;
            factura.TipoCambio = comprobante.TipoCambio;
            factura.MetodoPago = comprobante.MetodoPago;
            factura.SubTotal = comprobante.SubTotal;
            factura.Descuento = comprobante.Descuento ?? 0;
            factura.Total = comprobante.Total;
            factura.ImpuestosTrasladados = comprobante.Impuestos?.TotalImpuestosTrasladados ?? 0;
            factura.ImpuestosRetenidos = comprobante.Impuestos?.TotalImpuestosRetenidos ?? 0;
            factura.RetenidoIsr = comprobante.Impuestos?.Retenciones.Where(r => r.Impuesto == "001").Sum(r => r.Importe) ?? 0;
            factura.RetenidoIva = comprobante.Impuestos?.Retenciones.Where(r => r.Impuesto == "002").Sum(r => r.Importe) ?? 0;
            factura.Estado = EstadoFactura.Sellada;
            factura.FechaEmision = comprobante.Fecha;
            factura.Xml = sellado.Xml;
            factura.CreadaPor = db.UsuarioActual;
            db.FacturasEmitidas.Add(factura);
            await db.SaveChangesAsync(ct);
        }
        return new(factura, [], await TimbrarAsync(factura, ct));
    }

    /// <summary>
    /// Timbra una factura guardada y Sellada (también el reintento de POST /{id}/timbrar): manda su
    /// XML al PAC, lee el TFD y la deja Timbrada con su UUID y XML timbrado, con un movimiento
    /// "Consumo" de 1 timbre; si sustituye a otra (relación 04), la cancela con
    /// <see cref="CancelarSustituidaAsync"/>. Devuelve las advertencias: la de esa cancelación si quedó
    /// timbrada; si el PAC falló, su motivo, y la factura sigue Sellada.
    /// </summary>
    public async Task<List<string>> TimbrarAsync(FacturaEmitida factura, CancellationToken ct = default)
    {
        ResultadoTimbrado r;
        try { r = await pac.TimbrarAsync(factura.Xml, ct); }
        catch (Exception ex) { r = new(false, null, null, [ex.Message]); }
        if (!r.Exitoso || r.XmlTimbrado is null || TimbreFiscalDigital.Leer(r.XmlTimbrado) is not { } tfd)
            return [$"El PAC no timbró {Etiqueta(factura)}; quedó sellada, reintenta el timbrado: {string.Join("; ", r.Errores)}"];

        factura.Xml = r.XmlTimbrado;
        factura.Uuid = tfd.Uuid;
        factura.Estado = EstadoFactura.Timbrada;
        factura.TimbradoSimulado = pac.SinValidezFiscal;
        db.MovimientosTimbres.Add(new MovimientoTimbres { Tipo = EmisoresRutas.Consumo, Cantidad = 1, Nota = $"{Etiqueta(factura)} {tfd.Uuid}" });
        await db.SaveChangesAsync(ct);
        return await CancelarSustituidaAsync(factura, ct);
    }

    /// <summary>
    /// La factura vigente que la recién timbrada sustituye (relación 04) se cancela con motivo 01 y el
    /// UUID nuevo; si el PAC no la cancela, queda el folio para cancelarla a mano. Devuelve el aviso.
    /// </summary>
    private async Task<List<string>> CancelarSustituidaAsync(FacturaEmitida factura, CancellationToken ct)
    {
        var uuid = CfdiXmlSerializer.Deserializar(factura.Xml).CfdiRelacionados.FirstOrDefault(r => r.TipoRelacion == "04")?.Relacionados.FirstOrDefault()?.Uuid;
        if (uuid is null || await db.FacturasEmitidas.FirstOrDefaultAsync(f => f.Uuid == uuid
                && (f.Estado == EstadoFactura.Timbrada || f.Estado == EstadoFactura.CancelacionRechazada), ct) is not { } sustituida)
            return [];
        var c = await CancelarAsync(sustituida, "01", factura.Uuid, ct);
        if (sustituida.Estado == EstadoFactura.Cancelada) return [$"{Etiqueta(sustituida)} quedó cancelada (motivo 01), sustituida por {factura.Uuid}."];
        sustituida.FolioSustitucion = factura.Uuid;
        await db.SaveChangesAsync(ct);
        return [$"{Etiqueta(sustituida)} no se pudo cancelar ({c.Error}); cancélala con motivo 01 y folio {factura.Uuid}."];
    }

    /// <summary>
    /// Cancela en el PAC; si el PAC la dio por cancelada (Estado "Cancelada") la anota en la factura
    /// (estado, motivo, folio que la sustituye, acuse, fecha y usuario) y guarda. El resultado del
    /// PAC vuelve tal cual; con otro estado la factura no cambia.
    /// </summary>
    public async Task<ResultadoCancelacion> CancelarAsync(FacturaEmitida factura, string motivo, string? folioSustitucion, CancellationToken ct = default)
    {
        var r = await pac.CancelarAsync(new SolicitudCancelacion(factura.Uuid ?? "", factura.EmisorRfc, factura.ReceptorRfc, factura.Total, motivo, folioSustitucion), ct);
        if (r.Estado != PacSimulado.Cancelada) return r;
        factura.Estado = EstadoFactura.Cancelada;
        factura.MotivoCancelacion = motivo;
        factura.FolioSustitucion = folioSustitucion;
        factura.FechaCancelacionUtc = DateTime.UtcNow;
        factura.AcuseCancelacion = r.Acuse;
        factura.CanceladaPor = db.UsuarioActual;
        await db.SaveChangesAsync(ct);
        return r;
    }

    // ---- Respuestas ----

    /// <summary>422 con los errores si no se guardó; si no, EmitirFacturaResponse con el resumen y el XML.</summary>
    public IResult Responder(ResultadoEmision r) => r.Factura is null
        ? Respuestas.Errores(r.Errores)
        : Results.Ok(new EmitirFacturaResponse(Resumen(r.Factura), r.Factura.Xml, r.Errores, r.Advertencias));

    public FacturaResumen Resumen(FacturaEmitida factura) => Resumenes([factura])[0];

    /// <summary>Resúmenes de varias facturas con una sola consulta de sus pagos y notas de crédito.</summary>
    public List<FacturaResumen> Resumenes(IReadOnlyList<FacturaEmitida> facturas)
    {
        var ppd = facturas.Where(f => f.MetodoPago == "PPD").Select(f => (Guid?)f.Id).ToList();
        // Las notas de crédito no canceladas restan como en el saldo (OperacionesRutas.SaldoAsync).
        var pagos = ppd.Count == 0 ? new Dictionary<Guid, decimal>() : db.FacturasEmitidas
            .Where(p => (p.Tipo == "P" && (p.Estado == EstadoFactura.Timbrada || p.Estado == EstadoFactura.CancelacionRechazada)
                         || p.Tipo == "E" && p.Estado != EstadoFactura.Cancelada) && ppd.Contains(p.FacturaRelacionadaId))
            .Select(p => new { p.FacturaRelacionadaId, Monto = p.Tipo == "P" ? p.MontoPago ?? 0 : p.Total }).AsEnumerable()
            .GroupBy(p => p.FacturaRelacionadaId!.Value).ToDictionary(g => g.Key, g => g.Sum(p => p.Monto));
        return facturas.Select(f => Resumen(f, pagos.GetValueOrDefault(f.Id))).ToList();
    }

    /// <summary>El resumen con lo ya pagado (complementos de pago vigentes y notas de crédito) de una factura PPD.</summary>
    public static FacturaResumen Resumen(FacturaEmitida f, decimal pagado)
    {
        var (cobranza, alerta) = Cobranza(f, pagado, DateTime.Now);
        return new FacturaResumen(f.Id, f.Tipo, f.Serie, f.Folio, f.ReceptorRfc, f.ReceptorNombre, f.SubTotal, f.Total,
            f.Estado.ToString(), f.Uuid!, f.FechaEmision, f.TimbradoSimulado, f.MotivoCancelacion, f.FechaCancelacionUtc,
            f.MontoPago, f.FacturaRelacionadaId, f.MetodoPago, cobranza, alerta, f.Moneda, f.EstadoSat, f.UltimaConsultaSatUtc,
            f.FolioSustitucion, f.CreadaPor, f.CanceladaPor, f.CobradaPor);
    }

    /// <summary>
    /// Cobranza de una factura de ingreso vigente: PPD "Pagada" cuando los pagos y notas de crédito
    /// cubren el total, "Parcial, saldo …" con menos; PUE "Cobrada dd/MM/yyyy" con su fecha de cobro; si no,
    /// "Por cobrar". La alerta se prende cuando sigue sin cobrarse completa pasados
    /// <see cref="DiasAlertaCobranza"/> días. Otros tipos, selladas y canceladas: "—" sin alerta.
    /// </summary>
    public static (string Estado, bool Alerta) Cobranza(FacturaEmitida f, decimal pagado, DateTime hoy)
    {
        if (f.Tipo != "I" || f.Estado is EstadoFactura.Sellada or EstadoFactura.Cancelada) return ("—", false);
        var estado = f.MetodoPago == "PPD"
            ? pagado >= f.Total ? "Pagada" : pagado > 0 ? $"Parcial, saldo {f.Total - pagado:0.00}" : "Por cobrar"
            : f.FechaCobroUtc is { } cobro ? $"Cobrada {cobro:dd/MM/yyyy}" : "Por cobrar";
        var cobrada = estado == "Pagada" || estado.StartsWith("Cobrada");
        return (estado, !cobrada && (hoy - f.FechaEmision).TotalDays > DiasAlertaCobranza);
    }

    /// <summary>"Serie-Folio", o solo el folio sin serie.</summary>
    public static string Etiqueta(FacturaEmitida f) => f.Serie.Length > 0 ? $"{f.Serie}-{f.Folio}" : f.Folio;

    // ---- PDF y correo ----

    /// <summary>Representación impresa plana con los datos del CFDI guardado y su timbre.</summary>
    public static byte[] Pdf(FacturaEmitida f)
    {
        var c = CfdiXmlSerializer.Deserializar(f.Xml);
        var tfd = TimbreFiscalDigital.Leer(f.Xml);
        var tipo = f.Tipo switch { "I" => "Factura", "E" => "Nota de crédito", "P" => "Complemento de pago", _ => "CFDI" };
        var lineas = new List<string>
        {
            $"CFDI 4.0 - {tipo} {Etiqueta(f)}" + (f.Estado == EstadoFactura.Cancelada ? " - CANCELADA" : ""),
            $"Emisor: {c.Emisor.Nombre}  RFC {c.Emisor.Rfc}  Régimen {c.Emisor.RegimenFiscal}",
            $"Receptor: {c.Receptor.Nombre}  RFC {c.Receptor.Rfc}  Uso {c.Receptor.UsoCfdi}  C.P. {c.Receptor.DomicilioFiscalReceptor}",
            $"Fecha {c.Fecha:yyyy-MM-dd HH:mm:ss}  Lugar de expedición {c.LugarExpedicion}",
            $"Forma de pago {c.FormaPago}  Método de pago {c.MetodoPago}  Moneda {c.Moneda}" + (c.TipoCambio is { } tc ? $"  Tipo de cambio {tc}" : ""),
            "",
            "Cantidad  Clave  Unidad  Descripción  Valor unitario  Importe",
        };
        lineas.AddRange(c.Conceptos.Select(x => $"{x.Cantidad:0.######}  {x.ClaveProdServ}  {x.ClaveUnidad}  {x.Descripcion}  {x.ValorUnitario:0.00####}  {x.Importe:0.00}"));
        lineas.Add("");
        lineas.Add($"Subtotal {f.SubTotal:0.00}" + (f.Descuento > 0 ? $"  Descuento {f.Descuento:0.00}" : ""));
        lineas.Add($"Impuestos trasladados {f.ImpuestosTrasladados:0.00}  Retenidos {f.ImpuestosRetenidos:0.00}");
        lineas.Add($"Total {f.Total:0.00} {f.Moneda}");
        lineas.Add("");
        lineas.Add(tfd is null ? "Sin timbrar: comprobante solo sellado." : $"UUID {tfd.Uuid}  Timbrado {tfd.FechaTimbrado}  Certificado SAT {tfd.NoCertificadoSAT}");
        if (f.TimbradoSimulado) lineas.Add("Timbrado simulado: SIN VALIDEZ FISCAL.");
        return PdfSimple.Crear(lineas);
    }

    /// <summary>
    /// Manda por correo el XML y el PDF de una factura timbrada a <paramref name="email"/> o, sin él,
    /// al correo del cliente con el RFC del receptor en la cuenta de la factura.
    /// </summary>
    public async Task<(EnviarFacturaResponse? Data, string? Error)> EnviarAsync(FacturaEmitida f, string? email)
    {
        if (f.Uuid is null) return (null, $"{Etiqueta(f)} no está timbrada; timbrala antes de enviarla.");
        var (para, error) = await DestinoAsync(email, f.CuentaId, f.ReceptorRfc);
        if (para is null) return (null, error);
        var nombre = Etiqueta(f);
        correo.Enviar(para, $"CFDI {nombre} de {f.EmisorRfc}",
            $"Le enviamos el CFDI {nombre} (UUID {f.Uuid}) por {f.Total:0.00} {f.Moneda}. Se adjuntan el XML y el PDF.",
            ($"{nombre}.xml", Encoding.UTF8.GetBytes(f.Xml)), ($"{nombre}.pdf", Pdf(f)));
        return (new EnviarFacturaResponse(para, DateTime.UtcNow), null);
    }

    /// <summary>Tras emitir, manda el correo si la petición lo pide; si no se pudo, queda como advertencia.</summary>
    public async Task EnviarSiSePideAsync(ResultadoEmision r, EmitirFacturaRequest req)
    {
        if (r.Factura is not null && req.EnviarCorreo && (await EnviarAsync(r.Factura, req.EmailEnvio)).Error is { } errorCorreo)
            r.Advertencias.Add("No se envió por correo: " + errorCorreo);
    }

    /// <summary>
    /// El correo dado o, sin él, el del cliente con ese RFC en la cuenta del documento; error si no
    /// hay ninguno.
    /// </summary>
    public async Task<(string? Para, string? Error)> DestinoAsync(string? email, int cuentaId, string? rfc)
    {
        var para = string.IsNullOrWhiteSpace(email)
            ? (await db.Clientes.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.CuentaId == cuentaId && c.Rfc == rfc))?.Email
            : email.Trim();
        return string.IsNullOrWhiteSpace(para) ? (null, $"El cliente {rfc} no tiene correo registrado; captura uno.") : (para, null);
    }
}
