/*
 * ISR per regime on figures worked by hand against the 2026 tariff and RESICO table.
 */
using SolneNo.Core.Fiscal;

namespace SolneNo.Tests.Core;

/// <summary>
/// Expected figures are worked by hand in the comments next to each case.
/// </summary>
public class IsrTests
{
    [Theory]
    [InlineData(0, 0)]
    // (10,000 − 7,168.52) × 10.88 % + 420.95 = 729.015
    [InlineData(10000, 729.02)]
    // Último renglón: (500,000 − 425,642) × 35 % + 133,488.54
    [InlineData(500000, 159513.84)]
    public void TarifaMensual(decimal baseGravable, decimal isr) => Assert.Equal(isr, TarifaIsr.Mensual(baseGravable));

    [Fact]
    public void TarifaElevadaAlPeriodo()
    {
        // Limits and fixed fees are stretched over two months. Each row's lower limit sits one
        // cent above the previous row's upper limit: 1,689.18 then 1,689.19.
        var dosMeses = TarifaIsr.ElevadaAlPeriodo(2);

        Assert.Equal((1689.18m, 1689.19m, 32.44m), (dosMeses[0].LimiteSuperior, dosMeses[1].LimiteInferior, dosMeses[1].CuotaFija));
        Assert.Equal(decimal.MaxValue, TarifaIsr.ElevadaAlPeriodo(12)[^1].LimiteSuperior);
        // (40,000 − 35,067.29) × 21.36 % + 3,713.68 = 4,767.3066
        Assert.Equal(4767.31m, TarifaIsr.AlPeriodo(40000m, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => TarifaIsr.AlPeriodo(1000m, 13));
    }

    [Fact]
    public void ResicoTasaDelEscalonSobreTodoElIngreso()
    {
        // One rate applies to the whole income, not in slices: 25,000 × 1 % = 250, but one cent
        // more moves into the next bracket and 25,000.01 × 1.1 % rounds to 275.
        Assert.Equal(250m, CalculadoraResico.IsrCausado(25000m));
        Assert.Equal(275m, CalculadoraResico.IsrCausado(25000.01m));
        Assert.Equal(0.025m, CalculadoraResico.TasaMensual(300000m));
        // Causado is 30,000 × 1.1 % = 330. Against 375 retained, nothing is owed and 45 is in
        // favor.
        Assert.Equal((0m, 45m), (CalculadoraResico.IsrACargo(30000m, 375m), CalculadoraResico.SaldoAFavorRetenciones(30000m, 375m)));
        // 600,000 over 4 months projected to 12 is 1,800,000.
        Assert.Equal(1800000m, CalculadoraResico.ProyeccionAnual(600000m, 4));
    }

    [Theory]
    [InlineData("626", true, MetodoIsr.ResicoPersonaFisica)]
    [InlineData("626", false, MetodoIsr.ResicoPersonaMoral)]
    [InlineData("606", true, MetodoIsr.PersonaFisicaArrendamiento)]
    [InlineData("605", true, MetodoIsr.NoSoportado)]
    public void MetodoPorRegimen(string regimen, bool personaFisica, MetodoIsr metodo) =>
        Assert.Equal(metodo, CalculadoraIsr.Metodo(regimen, personaFisica));

    [Fact]
    public void PagosProvisionalesPorRegimen()
    {
        var resico = CalculadoraIsr.ResicoPersonaFisica(30000m, 375m);
        Assert.Equal((330m, 0m, 45m), (resico.IsrDeterminado, resico.ACargo, resico.AFavor));

        // Base 60,000 − 20,000 = 40,000 over two months gives 4,767.31 from the scaled tariff. The
        // 2,000 argument is subtracted, leaving 2,767.31 to pay.
        var actividad = CalculadoraIsr.PersonaFisicaActividad(60000m, 20000m, 0m, 0m, 2000m, 0m, 2);
        Assert.Equal((40000m, 4767.31m, 2767.31m), (actividad.BaseGravable, actividad.IsrDeterminado, actividad.ACargo));

        // Deducción ciega: 35 % de 20,000 + 500 de predial = 7,500; base 12,500.
        var renta = CalculadoraIsr.PersonaFisicaArrendamiento(20000m, 999m, true, 500m, 0m);
        // The 999 argument does not enter Deducciones when the blind-deduction flag is true.
        Assert.Equal((7500m, 12500m, 1001.02m), (renta.Deducciones, renta.BaseGravable, renta.IsrDeterminado));

        // 1,000,000 × 0.1234 = 123,400, so Deducciones are the remaining 876,600. Base = 123,400 −
        // 23,400 = 100,000, ISR at 30 % = 30,000, minus 10,000 and 5,000 leaves 15,000.
        var moral = CalculadoraIsr.PersonaMoralGeneral(1000000m, 0.1234m, 23400m, 10000m, 5000m);
        Assert.Equal((876600m, 100000m, 30000m, 15000m), (moral.Deducciones, moral.BaseGravable, moral.IsrDeterminado, moral.ACargo));
        // A profit coefficient of 1.5 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculadoraIsr.PersonaMoralGeneral(1000m, 1.5m, 0m, 0m, 0m));

        // 500,000 − 200,000 − 10,000 − 40,000 = 250,000 base, and 30 % of that is 75,000.
        // Subtracting 50,000 and 5,000 leaves 20,000.
        var resicoMoral = CalculadoraIsr.ResicoPersonaMoral(500000m, 200000m, 10000m, 40000m, 50000m, 5000m);
        Assert.Equal((250000m, 75000m, 20000m), (resicoMoral.BaseGravable, resicoMoral.IsrDeterminado, resicoMoral.ACargo));
    }
}
