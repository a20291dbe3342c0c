/*
 * Reading the stamp (TFD 1.1) from stamped XML, and opening a CSD pair made by the test.
 */
using SolneNo.Core.Cfdi;

namespace SolneNo.Tests.Core;

public class TimbreYCsdTests
{
    /// <summary>
    /// The UUID is lowercase here so the test can show Leer upper-cases it.
    /// </summary>
    private const string XmlTimbrado =
        "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\"><cfdi:Complemento>" +
        "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" Version=\"1.1\" " +
        "UUID=\"5fb2822e-396d-4725-8521-cdc4bdd20ccf\" FechaTimbrado=\"2026-03-01T10:15:30\" RfcProvCertif=\"SPR190613I52\" " +
        "SelloCFD=\"ABC=\" NoCertificadoSAT=\"30001000000500003456\" SelloSAT=\"XYZ=\" /></cfdi:Complemento></cfdi:Comprobante>";

    [Fact]
    public void LeeElTimbreYArmaSuCadenaOriginal()
    {
        var tfd = TimbreFiscalDigital.Leer(XmlTimbrado)!;

        Assert.Equal("5FB2822E-396D-4725-8521-CDC4BDD20CCF", tfd.Uuid);
        Assert.Equal(new DateTime(2026, 3, 1, 10, 15, 30), tfd.Fecha);
        // The cadena joins version, UUID, date, provider RFC, SelloCFD and NoCertificadoSAT
        // between || marks. SelloSAT is left out.
        Assert.Equal("||1.1|5FB2822E-396D-4725-8521-CDC4BDD20CCF|2026-03-01T10:15:30|SPR190613I52|ABC=|30001000000500003456||", tfd.CadenaOriginal);
        var conLeyenda = TimbreFiscalDigital.Leer(XmlTimbrado.Replace("SelloCFD=", "Leyenda=\"L\" SelloCFD="))!;
        // An optional Leyenda, when present, goes between the provider RFC and SelloCFD.
        Assert.Contains("|SPR190613I52|L|ABC=|", conLeyenda.CadenaOriginal);
        // XML with no stamp gives null.
        Assert.Null(TimbreFiscalDigital.Leer("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" />"));
    }

    [Fact]
    public void AbreElCsdYSellaConSuLlave()
    {
        var par = ParCsdPrueba.Crear();
        using var csd = par.Abrir();

        Assert.Equal(("EKU9003173C9", ParCsdPrueba.NoCertificado), (csd.Rfc, csd.NoCertificado));
        Assert.Equal(Convert.ToBase64String(par.Cer), csd.CertificadoBase64);
        // A seal verifies only against the exact cadena it was made from.
        var sello = csd.Sellar("||4.0|A|1||");
        Assert.True(csd.VerificarSello("||4.0|A|1||", sello));
        Assert.False(csd.VerificarSello("||4.0|A|2||", sello));
    }

    [Fact]
    public void ContrasenaIncorrectaYParesDistintosSeRechazan()
    {
        var par = ParCsdPrueba.Crear();
        var otro = ParCsdPrueba.Crear();

        // A wrong password and a key from a different pair both surface as
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new CsdCredencial(par.Cer, par.Key, "otra"));
        Assert.Throws<InvalidOperationException>(() => new CsdCredencial(par.Cer, otro.Key, otro.Password));
    }
}
