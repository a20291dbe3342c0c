/*
 * Fills a Comprobante from a list of concept specs in one pass and produces its concepts, header
 * tax block and totals. AgregarConceptos drives the whole process. For each spec it rounds the
 * line amount and computes the transferred taxes through CalculaTraslado and NuevoTraslado.
 * AcumulaTraslado folds those taxes into a grouping dictionary, while withholdings are summed per
 * tax code. After the loop both dictionaries become the header Traslados and Retenciones and feed
 * Total. Concepts are appended to comprobante.Conceptos, but SubTotal, Descuento and Total are
 * overwritten, so a second call on the same comprobante keeps the concepts of both calls and the
 * totals of the second only.
 */
namespace SolneNo.Core.Cfdi;

/// <summary>
/// Llena un <see cref="Comprobante"/> a partir de la especificación: calcula los importes de
/// cada concepto, los traslados agrupados (un <c>Traslado</c> por impuesto+tipo factor+tasa)
/// y los totales <c>SubTotal</c> / <c>Descuento</c> / <c>Total</c>.
/// </summary>
public static class ConstructorComprobante
{
    public static void AgregarConceptos(Comprobante comprobante, IEnumerable<ConceptoSpec> specs)
    {
        decimal subTotal = 0;
        decimal descuentoTotal = 0;
        // Header transfers are grouped by tax, factor type and rate. Exento entries use a null
        // rate in the key, so all exempt lines of one tax fall into a single group.
        var trasladados = new Dictionary<(string Impuesto, string TipoFactor, decimal? Tasa), (decimal Base, decimal Importe)>();
        // Withholdings are grouped by tax code alone, adding up their amounts.
        var retenidos = new Dictionary<string, decimal>();

        foreach (var spec in specs)
        {
            // Rounded to two decimals, half away from zero: 3 × 10.555 = 31.665 becomes 31.67, and
            // SubTotal is the sum of these rounded amounts.
            var importe = Redondea(spec.Cantidad * spec.ValorUnitario);
            // A zero or negative discount counts as no discount and becomes null, so the concept
            // carries no Descuento.
            var descuento = spec.Descuento is > 0 ? (decimal?)Redondea(spec.Descuento.Value) : null;
            // With a null discount the comparison is false and nothing is thrown. A discount equal
            // to or above the amount is rejected, so the discount never brings the base to zero or
            // below.
            if (descuento >= importe)
            {
                throw new InvalidOperationException(
                    $"El descuento ({descuento:0.00}) debe ser menor al importe ({importe:0.00}) en '{spec.Descripcion}'.");
            }
            // Taxes are taken on the amount after discount: importe 100.00 with descuento 10.00
            // gives a base of 90.00.
            var baseLinea = importe - (descuento ?? 0);

            subTotal += importe;
            descuentoTotal += descuento ?? 0;

            var concepto = new Concepto
            {
                ClaveProdServ = spec.ClaveProdServ,
                NoIdentificacion = string.IsNullOrWhiteSpace(spec.NoIdentificacion) ? null : spec.NoIdentificacion.Trim(),
                Cantidad = spec.Cantidad,
                ClaveUnidad = spec.ClaveUnidad,
                Unidad = string.IsNullOrWhiteSpace(spec.Unidad) ? null : spec.Unidad.Trim(),
                Descripcion = spec.Descripcion,
                ValorUnitario = spec.ValorUnitario,
                Importe = importe,
                Descuento = descuento,
                ObjetoImp = spec.ObjetoImp ?? (spec.Impuestos.Count > 0 ? "02" : "01"),
                ACuentaTerceros = spec.Tercero is { } tercero
                    ? new ACuentaTerceros
                    {
                        RfcACuentaTercero = tercero.Rfc.Trim().ToUpperInvariant(),
                        NombreACuentaTercero = tercero.Nombre.Trim().ToUpperInvariant(),
                        RegimenFiscalACuentaTercero = tercero.RegimenFiscal.Trim(),
                        DomicilioFiscalACuentaTercero = tercero.CodigoPostal.Trim(),
                    }
                    : null,
                CuentaPredial = NormalizaPredial(spec.CuentaPredial),
            };

            if (spec.Impuestos.Count > 0)
            {
                var impuestos = new ConceptoImpuestos();
                // El IEPS (003) se calcula primero: su importe forma parte de la base del IVA.
                decimal ajusteIeps = 0;
                foreach (var linea in spec.Impuestos.Where(x => !x.EsRetencion && x.Impuesto == "003"))
                {
                    // For a Cuota factor the returned base is the quantity, not money, and that
                    // quantity goes into both the concept node and the header group.
                    var (baseTraslado, importeTraslado) = CalculaTraslado(linea, baseLinea, spec.Cantidad);
                    // Exempt IEPS adds nothing here because its importe is null.
                    ajusteIeps += importeTraslado ?? 0;
                    impuestos.Traslados.Add(NuevoTraslado(linea, baseTraslado, importeTraslado));
                    AcumulaTraslado(trasladados, linea, baseTraslado, importeTraslado);
                }
                // Después van los demás traslados, cuya base incluye el IEPS del mismo concepto.
                foreach (var linea in spec.Impuestos.Where(x => !x.EsRetencion && x.Impuesto != "003"))
                {
                    // Trace: with base 100.00 and IEPS at Tasa 0.08, ajusteIeps is 8.00, so IVA at
                    // Tasa 0.16 is computed on 108.00 and yields 17.28.
                    var (baseTraslado, importeTraslado) = CalculaTraslado(linea, baseLinea + ajusteIeps, spec.Cantidad);
                    impuestos.Traslados.Add(NuevoTraslado(linea, baseTraslado, importeTraslado));
                    AcumulaTraslado(trasladados, linea, baseTraslado, importeTraslado);
                }
                foreach (var linea in spec.Impuestos.Where(x => x.EsRetencion))
                {
                    // This throws partway through the call, so concepts already appended for
                    // earlier specs stay in comprobante.Conceptos while the totals are not set.
                    if (linea.TipoFactor == "Exento" || linea.TasaOCuota is null)
                    {
                        throw new InvalidOperationException("Las retenciones requieren tasa (no aplica Exento).");
                    }
                    // La retención de IVA (002) usa la base con IEPS; las demás, la base del concepto.
                    var baseRetencion = linea.Impuesto == "002" ? baseLinea + ajusteIeps : baseLinea;
                    // Rounded per concept, e.g. 1000.00 × 0.106667 = 106.667 becomes 106.67; the
                    // header later adds these rounded values.
                    var importeRetencion = Redondea(baseRetencion * linea.TasaOCuota.Value);
                    impuestos.Retenciones.Add(new ConceptoRetencion
                    {
                        Base = baseRetencion,
                        Impuesto = linea.Impuesto,
                        TipoFactor = linea.TipoFactor,
                        TasaOCuota = linea.TasaOCuota.Value,
                        Importe = importeRetencion,
                    });
                    // GetValueOrDefault returns 0 for a tax not seen yet, so this line both
                    // creates and adds.
                    retenidos[linea.Impuesto] = retenidos.GetValueOrDefault(linea.Impuesto) + importeRetencion;
                }
                // Impuestos is assigned only when the spec lists taxes, so untaxed concepts get no
                // per-concept tax node.
                concepto.Impuestos = impuestos;
            }

            comprobante.Conceptos.Add(concepto);
        }

        // SubTotal is before discounts; Descuento is kept apart and is null when no line had one.
        comprobante.SubTotal = subTotal;
        comprobante.Descuento = descuentoTotal > 0 ? descuentoTotal : null;

        var totalTrasladados = trasladados.Values.Sum(x => x.Importe);
        var totalRetenidos = retenidos.Values.Sum();
        // Everything here is already rounded: 100.00 − 10.00 + 14.40 − 0 = 104.40. Exempt groups
        // add 0 because their null importes were accumulated as zero.
        comprobante.Total = subTotal - descuentoTotal + totalTrasladados - totalRetenidos;

        // The header node is built only when some concept had a tax; otherwise
        // comprobante.Impuestos is left as it was.
        if (trasladados.Count > 0 || retenidos.Count > 0)
        {
            var cabecera = new ComprobanteImpuestos
            {
                TotalImpuestosTrasladados = trasladados.Keys.Any(k => k.TipoFactor != "Exento") ? totalTrasladados : null,
                TotalImpuestosRetenidos = retenidos.Count > 0 ? totalRetenidos : null,
            };

            // Groups are sorted by tax code and then by rate, with a null (exempt) rate ordered
            // before any number, so the output does not depend on the order of the specs.
            foreach (var ((impuesto, tipoFactor, tasa), (baseGrupo, importe)) in
                trasladados.OrderBy(x => x.Key.Impuesto).ThenBy(x => x.Key.Tasa))
            {
                cabecera.Traslados.Add(new ImpuestosTraslado
                {
                    Base = baseGrupo,
                    Impuesto = impuesto,
                    TipoFactor = tipoFactor,
                    TasaOCuota = tasa,
                    Importe = tipoFactor == "Exento" ? null : importe,
                });
            }

            foreach (var (impuesto, importe) in retenidos.OrderBy(x => x.Key))
            {
                cabecera.Retenciones.Add(new ImpuestosRetencion { Impuesto = impuesto, Importe = importe });
            }

            comprobante.Impuestos = cabecera;
        }
    }

    /// <summary>
    /// Calcula la base y el importe de un traslado. Con Tasa la base es el monto del concepto;
    /// con Cuota es la cantidad. El importe se redondea a dos decimales por renglón; Exento no
    /// lleva importe.
    /// </summary>
    private static (decimal Base, decimal? Importe) CalculaTraslado(ImpuestoSpec linea, decimal baseMonetaria, decimal cantidad) => linea.TipoFactor switch
    {
        "Exento" => (baseMonetaria, null),
        "Cuota" => (cantidad, Redondea(cantidad * (linea.TasaOCuota ?? throw new InvalidOperationException("TipoFactor Cuota requiere la cuota por unidad.")))),
        "Tasa" => (baseMonetaria, Redondea(baseMonetaria * (linea.TasaOCuota ?? throw new InvalidOperationException("TipoFactor Tasa requiere la tasa.")))),
        _ => throw new InvalidOperationException($"TipoFactor desconocido: {linea.TipoFactor}."),
    };

    /// <summary>
    /// The importe is passed through as CalculaTraslado returned it, so it is null for Exento.
    /// </summary>
    private static ConceptoTraslado NuevoTraslado(ImpuestoSpec linea, decimal baseLinea, decimal? importe) => new()
    {
        Base = baseLinea,
        Impuesto = linea.Impuesto,
        TipoFactor = linea.TipoFactor,
        // Exento no lleva tasa.
        TasaOCuota = linea.TipoFactor == "Exento" ? null : linea.TasaOCuota,
        Importe = importe,
    };

    private static void AcumulaTraslado(
        Dictionary<(string Impuesto, string TipoFactor, decimal? Tasa), (decimal Base, decimal Importe)> acumulado,
        ImpuestoSpec linea,
        decimal baseLinea,
        decimal? importe)
    {
        // Applies the same null-rate rule as NuevoTraslado, so exempt lines group together
        // whatever rate the spec carried.
        var llave = (linea.Impuesto, linea.TipoFactor, linea.TipoFactor == "Exento" ? null : linea.TasaOCuota);
        var (baseActual, importeActual) = acumulado.GetValueOrDefault(llave);
        // A missing key starts from (0, 0), so the first line of a group creates it, and null
        // amounts add nothing.
        acumulado[llave] = (baseActual + baseLinea, importeActual + (importe ?? 0));
    }

    /// <summary>
    /// Deja en la cuenta predial sólo letras y dígitos (se eliminan espacios, guiones y
    /// demás separadores). Sin número no se genera el nodo.
    /// </summary>
    private static CuentaPredial NormalizaPredial(string? numero)
    {
        // Null, empty or blank input yields null, so the concept carries no CuentaPredial.
        if (string.IsNullOrWhiteSpace(numero))
        {
            return null!;
        }
        // Example: "12-345 67" becomes "1234567".
        var limpio = new string(numero.Where(char.IsLetterOrDigit).ToArray());
        // Input made only of separators, such as "--", is rejected rather than producing an empty
        // number.
        if (limpio.Length == 0)
        {
            throw new InvalidOperationException("La cuenta predial debe contener letras o números.");
        }
        return new CuentaPredial { Numero = limpio };
    }

    /// <summary>
    /// Half away from zero: 2.345 becomes 2.35 and −2.345 becomes −2.35, where the default banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Redondea(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
