/*
 * Seals a Comprobante in place: it sets the certificate fields, clears the seal, builds the
 * original string from the serialized XML, signs it, then serializes again with the seal.
 */
namespace SolneNo.Core.Cfdi;

public static class SelladorCfdi
{
  public static ResultadoSellado Sellar(Comprobante comprobante, CsdCredencial csd)
  {
    comprobante.NoCertificado = csd.NoCertificado;
    comprobante.Certificado = csd.CertificadoBase64;
    // Clearing the seal keeps any earlier value out of the XML that the original string is built
    // from.
    comprobante.Sello = null;

    var cadena = CadenaOriginal.Generar(CfdiXmlSerializer.Serializar(comprobante));
    var sello = csd.Sellar(cadena);
    comprobante.Sello = sello;

    return new ResultadoSellado(CfdiXmlSerializer.Serializar(comprobante), cadena, sello);
  }
}
