/*
 * Provides the pieces of a consolidated ticket invoice. Crear validates and builds the global
 * period information, and CrearReceptor returns the fixed general-public receiver.
 * ConceptoDeTicket turns one ticket total into a ConceptoSpec whose single IVA line is recomputed
 * on the net value when ConstructorComprobante.AgregarConceptos builds the concepts. The class
 * keeps no state, and the only outside input is the local clock that Crear reads when no date is
 * given.
 */
namespace SolneNo.Core.Cfdi;

/// <summary>
/// Constructor de la factura global de tickets: un CFDI 4.0 contra el receptor público en
/// general <c>XAXX010101000</c>, con un concepto por cada ticket del periodo.
/// </summary>
public static class FacturaGlobal
{
    /// <summary>RFC genérico del público en general.</summary>
    public const string RfcPublicoGeneral = "XAXX010101000";

    /// <summary>Nombre genérico obligatorio cuando el RFC es el genérico de público en general.</summary>
    public const string NombrePublicoGeneral = "PUBLICO EN GENERAL";

    /// <summary>Régimen del receptor de la factura global: 616 Sin obligaciones fiscales.</summary>
    public const string RegimenSinObligaciones = "616";

    /// <summary>Uso del CFDI para el público en general.</summary>
    public const string UsoSinEfectosFiscales = "S01";

    /// <summary>Clave de producto de los conceptos genéricos de venta.</summary>
    public const string ClaveProdServVenta = "01010101";

    /// <summary>
    /// Unit key and description shared by every ticket concept.
    /// </summary>
    public const string ClaveUnidadActividad = "ACT";

    public const string DescripcionVenta = "Venta";

    /// <summary>Valida y arma la información global (periodicidad, meses y año) de la factura.</summary>
    public static InformacionGlobal Crear(string periodicidad, string meses, int anio, string regimenEmisor, DateTime? hoy = null)
    {
        // Sin fecha explícita se usa el reloj local.
        var reloj = hoy ?? DateTime.Now;
        // Input is trimmed and left-padded, so "4" becomes "04". Null becomes empty and then fails
        // the periodicity check or the parse of meses.
        periodicidad = periodicidad?.Trim().PadLeft(2, '0') ?? string.Empty;
        meses = meses?.Trim().PadLeft(2, '0') ?? string.Empty;
        // 05 (bimestral) es exclusivo del régimen 621 (RIF).
        if (periodicidad is not ("01" or "02" or "03" or "04" or "05"))
        {
            throw new InvalidOperationException($"Periodicidad inválida '{periodicidad}': 01 diario, 02 semanal, 03 quincenal, 04 mensual o 05 bimestral.");
        }
        if (periodicidad == "05" && regimenEmisor != "621")
        {
            throw new InvalidOperationException("La periodicidad 05 (bimestral) es exclusiva del régimen 621 (RIF).");
        }
        // Meses must parse as an integer after padding; its allowed range depends on the
        // periodicity checked below.
        if (!int.TryParse(meses, out var claveMeses))
        {
            throw new InvalidOperationException($"Meses inválido '{meses}'.");
        }
        // The pattern binds as claveMeses is (< 13 or > 18), so with 05 only values 13 to 18 pass,
        // for example 14.
        if (periodicidad == "05" && claveMeses is < 13 or > 18)
        {
            throw new InvalidOperationException("Con periodicidad bimestral usa los meses 13 (ene-feb) a 18 (nov-dic).");
        }
        if (periodicidad != "05" && claveMeses is < 1 or > 12)
        {
            throw new InvalidOperationException($"Meses inválido '{meses}': con periodicidad {periodicidad} usa 01 a 12.");
        }
        // With a clock year Y, only Y and Y − 1 are accepted.
        if (anio != reloj.Year && anio != reloj.Year - 1)
        {
            throw new InvalidOperationException($"El año ({anio}) debe ser el actual ({reloj.Year}) o el inmediato anterior.");
        }
        // Meses is stored as the padded text rather than the parsed number, so "3" is kept as
        // "03".
        return new InformacionGlobal
        {
            Periodicidad = periodicidad,
            Meses = meses,
            Anio = anio,
        };
    }

    /// <summary>Receptor obligatorio de la factura global: público en general, uso S01.</summary>
    public static Receptor CrearReceptor(string lugarExpedicion) => new()
    {
        Rfc = RfcPublicoGeneral,
        Nombre = NombrePublicoGeneral,
        // El domicilio del receptor con RFC genérico es el del lugar de expedición.
        DomicilioFiscalReceptor = lugarExpedicion,
        RegimenFiscalReceptor = RegimenSinObligaciones,
        UsoCfdi = UsoSinEfectosFiscales,
    };

    /// <summary>
    /// Un ticket = un concepto. El total del ticket incluye el IVA: con 16 u 8 el valor
    /// unitario es total ÷ (1 + tasa), redondeado a centavos; con tasa 0 o exento es el
    /// mismo total.
    /// </summary>
    public static ConceptoSpec ConceptoDeTicket(string folioTicket, decimal total, string iva)
    {
        if (string.IsNullOrWhiteSpace(folioTicket))
        {
            throw new InvalidOperationException("Cada ticket necesita su folio (NoIdentificacion).");
        }
        if (total <= 0)
        {
            throw new InvalidOperationException($"El total del ticket {folioTicket} debe ser mayor a cero.");
        }
        // A null iva defaults to "16", but an empty or blank string becomes "" and is rejected by
        // the switch. Lowercase "ex" is accepted because of the upper-casing.
        iva = iva?.Trim().ToUpperInvariant() ?? "16";
        var (divisor, impuesto) = iva switch
        {
            "16" => (1.16m, new ImpuestoSpec(false, "002", "Tasa", 0.16m)),
            "8" => (1.08m, new ImpuestoSpec(false, "002", "Tasa", 0.08m)),
            "0" => (1m, new ImpuestoSpec(false, "002", "Tasa", 0m)),
            "EX" => (1m, new ImpuestoSpec(false, "002", "Exento", null)),
            _ => throw new InvalidOperationException($"IVA inválido '{iva}' en el ticket {folioTicket}: usa 16, 8, 0 o EX."),
        };
        // A 116.00 ticket at 16 gives 116.00 ÷ 1.16 = 100.00. A 100.00 ticket gives 86.2068…
        // rounded to 86.21, and the IVA later computed as 13.79 brings it back to 100.00.
        var valorUnitario = Math.Round(total / divisor, 2, MidpointRounding.AwayFromZero);
        // Quantity is always 1, so the unit value is also the line amount, and the trimmed folio
        // becomes NoIdentificacion.
        return new ConceptoSpec(
            ClaveProdServVenta,
            1,
            ClaveUnidadActividad,
            DescripcionVenta,
            valorUnitario,
            Descuento: null,
            CuentaPredial: null,
            Impuestos: [impuesto],
            NoIdentificacion: folioTicket.Trim());
    }
}
