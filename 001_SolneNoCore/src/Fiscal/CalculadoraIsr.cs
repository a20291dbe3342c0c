/*
 * Computes a monthly tax payment for each regime. Metodo maps a regime code to a MetodoIsr: any
 * unlisted code becomes NoSoportado, and only code 626 depends on the personaFisica flag. The
 * caller then calls the matching engine method, passing monthly or year-to-date amounts as that
 * engine expects. Each engine builds its own base and tax, using TarifaIsr for the progressive
 * tariff and CalculadoraResico for the simplified-regime rate. It then hands everything to Cierra,
 * which nets prior payments and withholdings into a PagoProvisional. No state is shared between
 * calls; every method depends only on its arguments.
 */
using System;

namespace SolneNo.Core.Fiscal
{
    /// <summary>
    /// Resultado de un pago provisional mensual. Todo en decimal.
    /// </summary>
    public sealed record PagoProvisional(
        decimal Ingresos,
        decimal Deducciones,
        decimal BaseGravable,
        decimal IsrDeterminado,
        decimal PagosPrevios,
        decimal Retenciones,
        decimal ACargo,
        decimal AFavor);

    /// <summary>
    /// Motores de ISR por régimen. Cada importe calculado redondea a centavo.
    /// No calculan el anual del art. 152.
    /// </summary>
    public static class CalculadoraIsr
    {
        /// <summary>Tasa de ISR de persona moral.</summary>
        public const decimal TasaPersonaMoral = 0.30m;

        /// <summary>Deducción ciega de arrendamiento, 35 %.</summary>
        public const decimal DeduccionCiegaArrendamiento = 0.35m;

        /// <summary>Retención RESICO: 1.25 %.</summary>
        public const decimal RetencionResico = 0.0125m;

        /// <summary>UMA mensual 2026.</summary>
        public const decimal UmaMensual2026 = 3566.22m;

        public const decimal RetencionHonorariosArrendamiento = 0.10m; // art. 106 LISR

        /// <summary>
        /// Recomputed on each access from UmaMensual2026: 3566.22 × 10 = 35,662.20.
        /// </summary>
        public static decimal TopeArrendamientoTrimestral => UmaMensual2026 * 10;

        /// <summary>Método de cálculo según el código SAT de régimen fiscal del emisor.</summary>
        public static MetodoIsr Metodo(string regimenFiscal, bool personaFisica)
            => regimenFiscal switch
            {
                "626" => personaFisica ? MetodoIsr.ResicoPersonaFisica : MetodoIsr.ResicoPersonaMoral,
                "612" => MetodoIsr.PersonaFisicaActividad,
                "606" => MetodoIsr.PersonaFisicaArrendamiento,
                "601" => MetodoIsr.PersonaMoralGeneral,
                "603" => MetodoIsr.SinIsr,
                _ => MetodoIsr.NoSoportado,
            };

        /// <summary>Etiqueta para la UI.</summary>
        public static string Descripcion(MetodoIsr metodo) => metodo switch
        {
            MetodoIsr.ResicoPersonaFisica => "RESICO persona física (art. 113-E): tasa plana 1 %–2.5 % sobre lo cobrado, pago mensual definitivo",
            MetodoIsr.PersonaFisicaActividad => "Actividad empresarial y profesional (art. 106): pago provisional acumulado con tarifa elevada al periodo",
            MetodoIsr.PersonaFisicaArrendamiento => "Arrendamiento (art. 116): pago provisional mensual con tarifa del art. 96; deducción real o 35 % + predial",
            MetodoIsr.PersonaMoralGeneral => "Persona moral régimen general (art. 14): coeficiente de utilidad × ingresos nominales acumulados, tasa 30 %",
            MetodoIsr.ResicoPersonaMoral => "RESICO persona moral (art. 211): (cobrado − deducciones pagadas) acumulado × 30 %",
            MetodoIsr.SinIsr => "Persona moral sin fines de lucro (603): no causa ISR",
            _ => "Régimen no modelado por el sistema: consulta a tu contador",
        };

        /// <summary>Todos los métodos trabajan sobre flujo de efectivo salvo el régimen general de persona moral.</summary>
        public static bool EsFlujoDeEfectivo(MetodoIsr metodo) => metodo != MetodoIsr.PersonaMoralGeneral;

        /// <summary>
        /// 626 persona física (art. 113-E LISR): el ISR del mes es el ingreso cobrado por la tasa
        /// de la tabla según ese ingreso, sin deducciones ni pagos previos; la retención se acredita.
        /// </summary>
        public static PagoProvisional ResicoPersonaFisica(decimal ingresosCobradosDelMes, decimal retencionesDelMes)
        {
            // The rate comes from the tier of this month's income alone and applies to the whole
            // amount; e.g. 30,000 collected gives 1.1 % and 330.00, and a 375.00 withholding then
            // leaves ACargo 0 and AFavor 45.00.
            decimal isr = CalculadoraResico.IsrCausado(ingresosCobradosDelMes);
            // No prior payments enter because each month stands alone; the base is clamped so a
            // negative income reports zero, matching the zero tax IsrCausado returns for it.
            return Cierra(ingresosCobradosDelMes, deducciones: 0m,
                baseGravable: Math.Max(0m, ingresosCobradosDelMes), isr, pagosPrevios: 0m, retenciones: retencionesDelMes);
        }

        /// <summary>
        /// Actividad empresarial y profesional (art. 106 LISR): base = ingresos acumulados menos
        /// deducciones, PTU pagada y pérdidas pendientes; se aplica la tarifa elevada al número de
        /// meses del periodo.
        /// </summary>
        public static PagoProvisional PersonaFisicaActividad(
            decimal ingresosAcumulados, decimal deduccionesAcumuladas, decimal ptuPagada,
            decimal perdidasPendientes, decimal pagosPrevios, decimal retencionesAcumuladas, int meses)
        {
            // PTU and pending losses reduce the base but are not part of the Deducciones reported
            // in the result, so Ingresos minus Deducciones equals BaseGravable only when both are
            // zero.
            decimal deducciones = deduccionesAcumuladas + ptuPagada + perdidasPendientes;
            decimal baseGravable = Math.Max(0m, ingresosAcumulados - deducciones);
            // meses must be 1 to 12 or TarifaIsr throws; e.g. income 60,000, deductions 20,000,
            // meses 2: base 40,000 falls in the doubled row starting at 35,067.29 with quota
            // 3,713.68 at 21.36 %, giving 4,767.31, and 2,000 of prior payments leave 2,767.31 a
            // cargo.
            decimal isr = TarifaIsr.AlPeriodo(baseGravable, meses);
            return Cierra(ingresosAcumulados, deduccionesAcumuladas, baseGravable, isr, pagosPrevios, retencionesAcumuladas);
        }

        /// <summary>
        /// Arrendamiento (art. 116 LISR): pago provisional mensual con la tarifa del art. 96;
        /// deducción real o deducción ciega del 35 % más el predial del mes.
        /// </summary>
        public static PagoProvisional PersonaFisicaArrendamiento(
            decimal ingresosDelMes, decimal deduccionesDelMes, bool deduccionCiega, decimal predialDelMes, decimal retencionesDelMes)
        {
            // With the blind deduction, deduccionesDelMes is ignored and the rounded 35 % plus
            // predial is used; otherwise predialDelMes is ignored. E.g. 20,000 income and 500
            // predial give 7,500 of deductions, base 12,500 and tax 1,001.02 on the monthly
            // tariff.
            decimal deducciones = deduccionCiega
                ? Math.Round(ingresosDelMes * DeduccionCiegaArrendamiento, 2, MidpointRounding.AwayFromZero) + predialDelMes
                : deduccionesDelMes;
            decimal baseGravable = Math.Max(0m, ingresosDelMes - deducciones);
            decimal isr = TarifaIsr.Mensual(baseGravable);
            // Prior payments are always zero here: each rental month is taxed on its own base, not
            // accumulated.
            return Cierra(ingresosDelMes, deducciones, baseGravable, isr, pagosPrevios: 0m, retenciones: retencionesDelMes);
        }

        /// <summary>
        /// Régimen general PM (art. 14 LISR): ingresos nominales acumulados × coeficiente de
        /// utilidad (de 0 a 1), menos pérdidas pendientes, por la tasa del 30 %.
        /// </summary>
        public static PagoProvisional PersonaMoralGeneral(
            decimal ingresosNominalesAcumulados, decimal coeficienteUtilidad,
            decimal perdidasPendientes, decimal pagosPrevios, decimal retencionesAcumuladas)
        {
            // Both ends are allowed: 0 gives zero tax, and 1 treats all accumulated income as
            // profit.
            if (coeficienteUtilidad < 0m || coeficienteUtilidad > 1m)
                throw new ArgumentOutOfRangeException(nameof(coeficienteUtilidad),
                    "El coeficiente de utilidad va de 0 a 1 (p. ej. 0.1234).");
            // E.g. 1,000,000 × 0.1234 = 123,400; with 23,400 of pending losses the base is 100,000
            // and the tax 30,000.00.
            decimal resultadoFiscal = Math.Round(ingresosNominalesAcumulados * coeficienteUtilidad, 2, MidpointRounding.AwayFromZero);
            decimal baseGravable = Math.Max(0m, resultadoFiscal - perdidasPendientes);
            decimal isr = Math.Round(baseGravable * TasaPersonaMoral, 2, MidpointRounding.AwayFromZero);
            // The reported Deducciones is the income not counted as profit (876,600 in the example
            // above), not an amount the caller supplied.
            return Cierra(ingresosNominalesAcumulados, ingresosNominalesAcumulados - resultadoFiscal,
                baseGravable, isr, pagosPrevios, retencionesAcumuladas);
        }

        /// <summary>
        /// RESICO persona moral: (cobrado − deducciones pagadas − PTU − pérdidas pendientes)
        /// acumulado × 30 %.
        /// </summary>
        public static PagoProvisional ResicoPersonaMoral(
            decimal ingresosCobradosAcumulados, decimal deduccionesPagadasAcumuladas, decimal ptuPagada,
            decimal perdidasPendientes, decimal pagosPrevios, decimal retencionesAcumuladas)
        {
            // All four subtractions happen before the clamp, so losses larger than the remaining
            // amount yield a zero base rather than a negative one.
            decimal baseGravable = Math.Max(0m, ingresosCobradosAcumulados - deduccionesPagadasAcumuladas - ptuPagada
                - perdidasPendientes);
            decimal isr = Math.Round(baseGravable * TasaPersonaMoral, 2, MidpointRounding.AwayFromZero);
            // As in PersonaFisicaActividad, PTU and losses reduce the base but are left out of the
            // reported Deducciones.
            return Cierra(ingresosCobradosAcumulados, deduccionesPagadasAcumuladas, baseGravable, isr,
                pagosPrevios, retencionesAcumuladas);
        }

        /// <summary>
        /// Shared closing step: splits the tax minus prior payments and withholdings into two
        /// non-negative amounts, at most one of them above zero. E.g. tax 1,000, prior 600,
        /// withheld 500 gives a difference of −100, so ACargo 0 and AFavor 100.
        /// </summary>
        private static PagoProvisional Cierra(decimal ingresos, decimal deducciones, decimal baseGravable,
            decimal isr, decimal pagosPrevios, decimal retenciones)
        {
            decimal diferencia = isr - pagosPrevios - retenciones;
            return new PagoProvisional(ingresos, deducciones, baseGravable, isr, pagosPrevios, retenciones,
                Math.Max(0m, diferencia), Math.Max(0m, -diferencia));
        }
    }
}
