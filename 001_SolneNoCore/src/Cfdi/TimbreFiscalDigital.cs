/*
 * Models the stamp complement that the stamping provider adds, and reads it from stamped XML by
 * namespace and local name. Leer(string) parses the text and hands off to Leer(XmlDocument). That
 * overload returns null when no stamp element or UUID is present. The record also rebuilds the
 * stamp's original string and parses its timestamp, giving null if the format does not match.
 */
using System.Globalization;
using System.Xml;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Complemento de Timbrado (tfd:TimbreFiscalDigital v1.1) que el PAC agrega al XML timbrado.
/// </summary>
public sealed record TimbreFiscalDigital(
  string Version,
  string Uuid,
  string FechaTimbrado,
  string RfcProvCertif,
  string? Leyenda,
  string SelloCFD,
  string NoCertificadoSAT,
  string SelloSAT)
{
  public const string Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital";

  /// <summary>Fecha de timbrado como <see cref="DateTime"/>.</summary>
  public DateTime? Fecha =>
    DateTime.TryParseExact(FechaTimbrado, "yyyy-MM-ddTHH:mm:ss",
      CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
      ? fecha
      : null;

  /// <summary>Cadena original del timbre: ||Version|UUID|FechaTimbrado|RfcProvCertif|[Leyenda|]SelloCFD|NoCertificadoSAT||.</summary>
  public string CadenaOriginal =>
    $"||{Version}|{Uuid}|{FechaTimbrado}|{RfcProvCertif}|" +
    (string.IsNullOrEmpty(Leyenda) ? "" : Leyenda + "|") +
    $"{SelloCFD}|{NoCertificadoSAT}||";

  /// <summary>Lee el timbre fiscal digital desde el XML timbrado.</summary>
  public static TimbreFiscalDigital? Leer(string xml)
  {
    var doc = new XmlDocument { PreserveWhitespace = false };
    doc.LoadXml(xml);
    return Leer(doc);
  }

  /// <summary>Lee el TFD desde un XML ya cargado.</summary>
  public static TimbreFiscalDigital? Leer(XmlDocument doc)
  {
    var nodos = doc.GetElementsByTagName("TimbreFiscalDigital", Namespace);
    // Only the first matching element is read, wherever it sits in the document.
    if (nodos.Count == 0 || nodos[0] is not XmlElement el)
      return null;

    // GetAttribute returns an empty string for a missing attribute, so the fields read with "!"
    // may be empty but not null.
    string? Atributo(string nombre) => el.GetAttribute(nombre);
    var uuid = Atributo("UUID");
    if (string.IsNullOrEmpty(uuid))
      return null;

    // Version falls back to "1.1" and the UUID is uppercased. An empty Leyenda becomes null, so
    // CadenaOriginal leaves out its segment.
    return new TimbreFiscalDigital(
      Atributo("Version") is { Length: > 0 } version ? version : "1.1",
      uuid.ToUpperInvariant(),
      Atributo("FechaTimbrado")!,
      Atributo("RfcProvCertif")!,
      Atributo("Leyenda") is { Length: > 0 } leyenda ? leyenda : null,
      Atributo("SelloCFD")!,
      Atributo("NoCertificadoSAT")!,
      Atributo("SelloSAT")!);
  }
}
