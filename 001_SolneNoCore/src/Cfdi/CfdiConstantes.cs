/*
 * Holds the namespace URIs, schemaLocation pairs and version string for CFDI 4.0 and the Pagos 2.0
 * complement.
 */
namespace SolneNo.Core.Cfdi;

public static class CfdiConstantes
{
  public const string NamespaceCfdi = "http://www.sat.gob.mx/cfd/4";
  public const string NamespaceXsi = "http://www.w3.org/2001/XMLSchema-instance";
  /// <summary>
  /// Each schemaLocation pairs a namespace with its XSD URL, separated by one space.
  /// </summary>
  public const string SchemaLocation =
    "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd";

  public const string Version = "4.0";

  public const string NamespacePago20 = "http://www.sat.gob.mx/Pagos20";

  public const string SchemaLocationPago20 =
    "http://www.sat.gob.mx/Pagos20 http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd";
}
