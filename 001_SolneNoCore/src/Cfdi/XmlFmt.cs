/*
 * Text forms of the numbers and dates every CFDI part writes as attributes, always in the
 * invariant culture: amounts with two to six decimals, rates with six, exchange rates and
 * equivalences with only the decimals they carry, dates as yyyy-MM-ddTHH:mm:ss without zone.
 */
using System.Globalization;

namespace SolneNo.Core.Cfdi;

public static class XmlFmt
{
    private const string FormatoFecha = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>Importe: al menos dos decimales y hasta seis (100 -> "100.00", 10.555 -> "10.555").</summary>
    public static string Importe(decimal valor) => valor.ToString("0.00####", CultureInfo.InvariantCulture);

    /// <summary>Tasa o cuota con seis decimales (0.16 -> "0.160000").</summary>
    public static string Tasa(decimal valor) => valor.ToString("0.000000", CultureInfo.InvariantCulture);

    /// <summary>Sólo los decimales significativos (1 -> "1", 17.5 -> "17.5").</summary>
    public static string Flexible(decimal valor) => valor.ToString("0.##########", CultureInfo.InvariantCulture);

    public static decimal ParseDecimal(string texto) =>
        decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);

    public static string Fecha(DateTime fecha) => fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture);

    public static DateTime ParseFecha(string texto) =>
        DateTime.ParseExact(texto, FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None);
}
