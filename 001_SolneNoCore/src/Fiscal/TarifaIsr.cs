/*
 * Applies the progressive monthly tariff to a taxable base. Calcular finds the row containing the
 * base, applies the marginal rate to the excess over the row's lower limit and adds the row's
 * fixed quota. For year-to-date bases, ElevadaAlPeriodo first builds a copy of Mensual2026 scaled
 * to the number of months, which AlPeriodo then passes to Calcular.
 */
using System;
using System.Collections.Generic;

namespace SolneNo.Core.Fiscal
{
    /// <summary>
    /// Un renglón de la tabla del art. 96 LISR: sobre el excedente del límite inferior se aplica
    /// la tasa marginal y se suma la cuota fija.
    /// </summary>
    public sealed record RenglonTarifa(
        decimal LimiteInferior,
        decimal LimiteSuperior,
        decimal CuotaFija,
        decimal Porcentaje);

    /// <summary>
    /// Tablas del art. 96 LISR. Todo en decimal puro.
    /// </summary>
    public static class TarifaIsr
    {
        public const int Anio = 2026;

        /// <summary>
        /// Tarifa mensual elevada al número de meses del periodo: los límites superiores y las
        /// cuotas fijas se multiplican por los meses; las tasas marginales no cambian.
        /// </summary>
        public static IReadOnlyList<RenglonTarifa> ElevadaAlPeriodo(int meses)
        {
            if (meses is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(meses), "El periodo va de 1 a 12 meses.");
            // One month returns the shared Mensual2026 instance itself; any other valid value
            // builds a new list on each call.
            if (meses == 1) return Mensual2026;

            List<RenglonTarifa> elevada = new(Mensual2026.Count);
            // Lower limits are rebuilt rather than scaled: each row starts one cent above the
            // previous scaled upper limit, keeping the rows contiguous; e.g. for 2 months the
            // first row ends at 1,689.18 and the second starts at 1,689.19 with quota 32.44.
            decimal inferior = 0.01m;
            foreach (RenglonTarifa renglon in Mensual2026)
            {
                // The open-ended last row keeps MaxValue, since multiplying it by meses would
                // overflow decimal and throw.
                decimal superior = renglon.LimiteSuperior == decimal.MaxValue
                    ? decimal.MaxValue
                    : Math.Round(renglon.LimiteSuperior * meses, 2, MidpointRounding.AwayFromZero);
                elevada.Add(new RenglonTarifa(inferior, superior, Math.Round(renglon.CuotaFija * meses, 2, MidpointRounding.AwayFromZero), renglon.Porcentaje));
                inferior = superior == decimal.MaxValue ? superior : superior + 0.01m;
            }
            return elevada;
        }

        /// <summary>ISR de una base gravable contra la tabla indicada (mensual o elevada al periodo).</summary>
        public static decimal Calcular(decimal baseGravable, IReadOnlyList<RenglonTarifa> tarifa)
        {
            // Zero or negative bases owe nothing.
            if (baseGravable <= 0m) return 0m;
            foreach (RenglonTarifa renglon in tarifa)
            {
                // Rows are searched in order for the first inclusive upper limit; e.g. a monthly
                // base of 10,000 lands in the row starting at 7,168.52: (10,000 − 7,168.52) ×
                // 10.88 % + 420.95 = 729.02.
                if (baseGravable <= renglon.LimiteSuperior)
                    return Math.Round((baseGravable - renglon.LimiteInferior) * renglon.Porcentaje + renglon.CuotaFija, 2, MidpointRounding.AwayFromZero);
            }
            // Reached only when the base exceeds the last row's upper limit, so the top row's rate
            // then applies.
            RenglonTarifa ultimo = tarifa[^1];
            return Math.Round((baseGravable - ultimo.LimiteInferior) * ultimo.Porcentaje + ultimo.CuotaFija, 2, MidpointRounding.AwayFromZero);
        }

        public static decimal Mensual(decimal baseGravable) => Calcular(baseGravable, Mensual2026);

        public static decimal AlPeriodo(decimal baseAcumulada, int meses) => Calcular(baseAcumulada, ElevadaAlPeriodo(meses));

        /// <summary>Tabla mensual art. 96 vigente 2026.</summary>
        public static readonly IReadOnlyList<RenglonTarifa> Mensual2026 = new[]
        {
            new RenglonTarifa(0.01m, 844.59m, 0.00m, 0.0192m),
            new RenglonTarifa(844.60m, 7168.51m, 16.22m, 0.0640m),
            new RenglonTarifa(7168.52m, 12598.02m, 420.95m, 0.1088m),
            new RenglonTarifa(12598.03m, 14644.64m, 1011.68m, 0.1600m),
            new RenglonTarifa(14644.65m, 17533.64m, 1339.14m, 0.1792m),
            new RenglonTarifa(17533.65m, 35362.83m, 1856.84m, 0.2136m),
            new RenglonTarifa(35362.84m, 55736.68m, 5665.16m, 0.2352m),
            new RenglonTarifa(55736.69m, 106410.50m, 10457.09m, 0.3000m),
            new RenglonTarifa(106410.51m, 141880.66m, 25659.23m, 0.3200m),
            new RenglonTarifa(141880.67m, 425641.99m, 37009.69m, 0.3400m),
            new RenglonTarifa(425642.00m, decimal.MaxValue, 133488.54m, 0.3500m),
        };
    }
}
