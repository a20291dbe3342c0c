/*
 * Looks up the simplified-regime rate for one month's collected income. From it, it derives the
 * month's tax and the payable or refundable balance against withholdings, plus a simple annual
 * projection. Every method reads the ordered Tabla and keeps no other state.
 */
using System;
using System.Collections.Generic;

namespace SolneNo.Core.Fiscal
{
    /// <summary>
    /// ISR del Régimen Simplificado de Confianza, pago mensual definitivo (art. 113-E LISR):
    /// ISR = ingreso cobrado del mes × tasa de la tabla según ese mismo ingreso.
    /// </summary>
    public static class CalculadoraResico
    {
        public const string RegimenFiscal = "626";

        /// <summary>Límite anual de ingresos del régimen.</summary>
        public const decimal LimiteAnual = 3500000m;

        /// <summary>Tasa del mes por ingreso cobrado (tabla vigente 2026).</summary>
        public static decimal TasaMensual(decimal ingresoMensual)
        {
            if (ingresoMensual < 0m) ingresoMensual = 0m;
            foreach (Escalon escalon in Tabla)
            {
                // The first tier whose inclusive upper limit holds the income wins, and its rate
                // applies to the whole amount: 25,000.00 pays 250.00 but 25,000.01 pays 275.00.
                if (ingresoMensual <= escalon.LimiteSuperior) return escalon.Tasa;
            }
            // Reached only if the income exceeds the last tier's limit.
            return Tabla[^1].Tasa;
        }

        /// <summary>
        /// ISR causado del mes: cobrado × tasa (la tasa no se acumula).
        /// </summary>
        public static decimal IsrCausado(decimal ingresoMensual)
        {
            // A zero or negative income yields zero tax before any table lookup.
            if (ingresoMensual <= 0m) return 0m;
            return Math.Round(ingresoMensual * TasaMensual(ingresoMensual), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// ISR a cargo del mes: el causado menos la retención de ISR.
        /// </summary>
        public static decimal IsrACargo(decimal ingresoMensual, decimal retencionIsr)
            => Math.Max(0m, IsrCausado(ingresoMensual) - retencionIsr);

        /// <summary>Retención que no se causó en el mes: saldo a favor del periodo.</summary>
        public static decimal SaldoAFavorRetenciones(decimal ingresoMensual, decimal retencionIsr)
            => Math.Max(0m, retencionIsr - IsrCausado(ingresoMensual));

        /// <summary>Ritmo anual promediado sobre los meses transcurridos.</summary>
        public static decimal ProyeccionAnual(decimal ingresoAcumulado, int mesesTranscurridos)
        {
            // E.g. 600,000 over 4 months projects 1,800,000; from 12 months on, the accumulated
            // amount is returned as is, and zero or negative months give 0.
            if (mesesTranscurridos <= 0) return 0m;
            if (mesesTranscurridos >= 12) return Math.Round(ingresoAcumulado, 2, MidpointRounding.AwayFromZero);
            return Math.Round(ingresoAcumulado / mesesTranscurridos * 12m, 2, MidpointRounding.AwayFromZero);
        }

        public readonly record struct Escalon(decimal LimiteSuperior, decimal Tasa);

        /// <summary>
        /// Tiers must stay in ascending limit order for TasaMensual's first-match search; the
        /// MaxValue ceiling on the last tier catches every larger income.
        /// </summary>
        public static readonly IReadOnlyList<Escalon> Tabla = new[]
        {
            new Escalon(25000.00m, 0.0100m),
            new Escalon(50000.00m, 0.0110m),
            new Escalon(83333.33m, 0.0150m),
            new Escalon(208333.33m, 0.0200m),
            new Escalon(decimal.MaxValue, 0.0250m),
        };
    }
}
