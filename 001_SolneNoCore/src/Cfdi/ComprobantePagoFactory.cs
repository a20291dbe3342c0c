/*
 * Builds a type P Comprobante holding a single payment that covers a list of documents.
 * LineasDelDocumento prorates each document's taxes, which are written into its DoctoRelacionado
 * and accumulated into two dictionaries: transfers grouped by tax, factor type and rate, and
 * withholdings grouped by tax. After the loop, those dictionaries produce the payment's ImpuestosP
 * in the payment currency and, through Mxn, the Totales in pesos. The receipt itself carries zero
 * amounts, currency XXX and one fixed concept.
 */
using System.Linq;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Monta el <see cref="Comprobante"/> del REP a partir de los datos de negocio del pago. El <see cref="Emisor"/> se usa tal cual;
/// el <see cref="Receptor"/> se copia con UsoCfdi «CP01».
/// </summary>
public static class ComprobantePagoFactory
{
    public static Comprobante Crear(
        Emisor emisor, Receptor receptor, string lugarExpedicion,
        DateTime fechaPago, string formaDePagoP, IReadOnlyList<DocumentoPagado> documentos,
        string? serie = null, string? folio = null,
        string moneda = "MXN", decimal? tipoCambio = null)
    {
        if (documentos.Count == 0) throw new ArgumentException("El pago necesita al menos un documento relacionado.", nameof(documentos));
        var esMn = moneda == "MXN";
        // A foreign currency needs a positive rate. MXN ignores any tipoCambio passed and uses a
        // factor of 1.
        if (!esMn && (tipoCambio == null || tipoCambio <= 0))
            throw new InvalidOperationException($"El pago en {moneda} requiere el tipo de cambio a MXN (TipoCambioP).");
        // Used only by Mxn. For USD at 17.5, a base of 1293.10 becomes 22629.25 in the Totales.
        var factorMxn = esMn ? 1m : tipoCambio!.Value;

        var pago = new Cfdi.Pago
        {
            FechaPago = fechaPago, FormaDePagoP = formaDePagoP, MonedaP = moneda,
            TipoCambioP = esMn ? 1m : tipoCambio,
        };

        decimal monto = 0;
        // (impuesto, tipo factor, tasa) -> base e importe acumulados del pago;
        // las retenciones se acumulan por impuesto.
        var trasladosP = new Dictionary<(string Impuesto, string Tipo, decimal? Tasa), (decimal Base, decimal Importe)>();
        var retencionesP = new Dictionary<string, decimal>();

        // These local functions read the dictionaries when they are called, which happens only for
        // the Totales after the loop has filled them. Each returns null for an absent key.
        decimal? IvaBase(decimal tasa) => trasladosP.TryGetValue(("002", "Tasa", tasa), out var g) ? Mxn(g.Base) : null;
        decimal? IvaImporte(decimal tasa) => trasladosP.TryGetValue(("002", "Tasa", tasa), out var g) ? Mxn(g.Importe) : null;
        decimal? Retencion(string impuesto) => retencionesP.TryGetValue(impuesto, out var r) ? Mxn(r) : null;

        foreach (var doc in documentos)
        {
            monto += doc.MontoPagado;
            // The count of returned lines decides ObjetoImpDR and whether ImpuestosDR is created.
            var lineas = LineasDelDocumento(doc);

            // Every document is recorded in the payment currency with EquivalenciaDR fixed at 1.
            var dr = new Cfdi.DoctoRelacionado
            {
                IdDocumento = doc.Uuid, Serie = doc.Serie, Folio = doc.Folio,
                MonedaDR = moneda,
                EquivalenciaDR = 1m,
                NumParcialidad = doc.NumParcialidad, ImpSaldoAnt = doc.ImpSaldoAnterior,
                ImpPagado = doc.MontoPagado, ImpSaldoInsoluto = doc.ImpSaldoAnterior - doc.MontoPagado,
                ObjetoImpDR = lineas.Count > 0 ? "02" : "01",
            };

            if (lineas.Count > 0)
            {
                dr.Impuestos = new Cfdi.ImpuestosDR();
                foreach (var (linea, baseProrr, importeProrr) in lineas)
                {
                    // Exento lines get a null TasaOCuotaDR, and that same value goes into the
                    // transfer key. All exempt lines of one tax therefore merge under a null rate,
                    // which is the key the exempt total looks up.
                    var registro = new Cfdi.TrasladoRetencionDR
                    {
                        BaseDR = baseProrr, ImpuestoDR = linea.Impuesto, TipoFactorDR = linea.TipoFactor,
                        TasaOCuotaDR = linea.TipoFactor != "Exento" ? linea.TasaOCuota : null,
                        ImporteDR = importeProrr,
                    };
                    if (linea.EsRetencion)
                    {
                        dr.Impuestos.Retenciones.Add(registro);
                        // Withholdings are summed per tax code only, so two rates of one tax end
                        // in a single RetencionP. A null amount counts as zero.
                        retencionesP[linea.Impuesto] = retencionesP.GetValueOrDefault(linea.Impuesto) + (importeProrr ?? 0m);
                    }
                    else
                    {
                        dr.Impuestos.Traslados.Add(registro);
                        var key = (linea.Impuesto, linea.TipoFactor, registro.TasaOCuotaDR);
                        var acum = trasladosP.GetValueOrDefault(key);
                        // GetValueOrDefault yields (0, 0) for a new key, so the first line of a
                        // group simply sets it.
                        trasladosP[key] = (acum.Base + baseProrr, acum.Importe + (importeProrr ?? 0m));
                    }
                }
            }

            pago.DoctosRelacionados.Add(dr);
        }

        pago.Monto = monto;

        // A payment whose documents all carry no taxes gets no ImpuestosP.
        if (trasladosP.Count > 0 || retencionesP.Count > 0)
        {
            pago.Impuestos = new Cfdi.ImpuestosP();
            foreach (var (impuesto, importe) in retencionesP.OrderBy(x => x.Key))
                pago.Impuestos.Retenciones.Add(new Cfdi.RetencionP { ImpuestoP = impuesto, ImporteP = importe });
            // Transfers are ordered by tax code, then by rate, and a null Exento rate sorts before
            // any rate of the same tax. Exento groups keep their base but get no amount.
            foreach (var ((impuesto, tipo, tasa), (baseT, importe)) in trasladosP.OrderBy(x => x.Key.Impuesto).ThenBy(x => x.Key.Tasa))
                pago.Impuestos.Traslados.Add(new Cfdi.TrasladoP
                {
                    BaseP = baseT, ImpuestoP = impuesto, TipoFactorP = tipo, TasaOCuotaP = tasa,
                    ImporteP = tipo != "Exento" ? importe : null,
                });
        }

        var totales = new Cfdi.PagosTotales
        {
            TotalRetencionesIVA = Retencion("002"),
            TotalRetencionesISR = Retencion("001"),
            TotalRetencionesIEPS = Retencion("003"),
            TotalTrasladosBaseIVA16 = IvaBase(0.16m), TotalTrasladosImpuestoIVA16 = IvaImporte(0.16m),
            TotalTrasladosBaseIVA8 = IvaBase(0.08m), TotalTrasladosImpuestoIVA8 = IvaImporte(0.08m),
            TotalTrasladosBaseIVA0 = IvaBase(0m), TotalTrasladosImpuestoIVA0 = IvaImporte(0m),
            TotalTrasladosBaseIVAExento = trasladosP.TryGetValue(("002", "Exento", null), out var exento) ? Mxn(exento.Base) : null,
            MontoTotalPagos = Mxn(monto),
        };

        // Fecha takes the local clock at build time; the payment date goes only into
        // Pago.FechaPago.
        return new Cfdi.Comprobante
        {
            SchemaLocation = CfdiConstantes.SchemaLocation + " " + CfdiConstantes.SchemaLocationPago20,
            Serie = serie, Folio = folio, Fecha = DateTime.Now,
            TipoDeComprobante = "P", Moneda = "XXX", SubTotal = 0m, Total = 0m,
            Exportacion = "01",
            LugarExpedicion = lugarExpedicion,
            Emisor = emisor,
            Receptor = new Cfdi.Receptor
            {
                Rfc = receptor.Rfc, Nombre = receptor.Nombre,
                DomicilioFiscalReceptor = receptor.DomicilioFiscalReceptor,
                RegimenFiscalReceptor = receptor.RegimenFiscalReceptor,
                UsoCfdi = "CP01",
            },
            Conceptos = new List<Cfdi.Concepto>
            {
                new()
                {
                    // Because EsConceptoPago is true, the decimals set here do not reach the XML.
                    // ObjetoImp 01 replaces the class default of 02.
                    EsConceptoPago = true,
                    ClaveProdServ = "84111506", Cantidad = 1m, ClaveUnidad = "ACT",
                    Descripcion = "Pago", ValorUnitario = 0m, Importe = 0m, ObjetoImp = "01",
                },
            },
            Complemento = new Cfdi.Complemento
            {
                // Los cuatro helpers de arriba ya convirtieron a MXN con el
                // tipo de cambio del pago, así que los Totales siempre van
                // en MXN, aunque el pago sea en USD.
                Pagos = new Cfdi.Pagos { Totales = totales, ListaPagos = new List<Cfdi.Pago> { pago } },
            },
        };

        // Prorratea por la proporción del monto pagado sobre el
        // Total del documento que se está pagando.
        static List<(ImpuestoDocumento Linea, decimal Base, decimal? Importe)> LineasDelDocumento(DocumentoPagado doc)
        {
            // Static, so it works only on the document passed in and cannot touch the
            // accumulators.
            var lineas = new List<(ImpuestoDocumento, decimal, decimal?)>();

            if (doc.Impuestos is null)
            {
                // With no source taxes and AplicaIva16 false, the method returns no lines and the
                // document becomes ObjetoImpDR 01.
                if (!doc.AplicaIva16) return lineas;
                // Otherwise the payment is treated as including IVA at 16 %: 100.00 paid gives a
                // base of 86.21 and IVA of 13.79. IVA is the remainder, so the two always add up
                // to MontoPagado, and TotalDocumento is not needed on this path.
                var baseIva = Math.Round(doc.MontoPagado / 1.16m, 2, MidpointRounding.AwayFromZero);
                var ivaProrr = Math.Round(doc.MontoPagado - baseIva, 2, MidpointRounding.AwayFromZero);
                lineas.Add((new ImpuestoDocumento(false, "002", "Tasa", 0.16m, baseIva, ivaProrr), baseIva, ivaProrr));
                return lineas;
            }

            // The pattern is true for a null, zero or negative total, so the division below never
            // divides by zero.
            if (doc.TotalDocumento is not > 0)
                throw new InvalidOperationException($"Para prorratear los impuestos del documento {doc.Uuid} se necesita su Total (TotalDocumento).");
            // Share of the document covered by this payment: 1160 paid on a total of 2320 gives
            // 0.5.
            var proporcion = doc.MontoPagado / doc.TotalDocumento.Value;

            foreach (var linea in doc.Impuestos)
            {
                // Each line is rounded on its own to two decimals, away from zero. With a 0.5
                // share, base 2000 gives 1000.00 and importe 320 gives 160.00, but sums of rounded
                // lines can differ by cents from rounding a whole.
                var baseProrr = Math.Round(linea.Base * proporcion, 2, MidpointRounding.AwayFromZero);
                // Las líneas de tipo Exento no llevan Importe.
                decimal? importeProrr = linea.TipoFactor != "Exento" && linea.Importe is not null
                    ? Math.Round(linea.Importe.Value * proporcion, 2, MidpointRounding.AwayFromZero)
                    : null;
                lineas.Add((linea, baseProrr, importeProrr));
            }

            return lineas;
        }

        // Applies the payment's rate and rounds half away from zero to two decimals. For MXN the
        // factor is 1, so it only rounds.
        decimal Mxn(decimal importe) => Math.Round(importe * factorMxn, 2, MidpointRounding.AwayFromZero);
    }
}
