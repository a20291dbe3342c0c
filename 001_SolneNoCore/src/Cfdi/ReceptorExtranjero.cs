/*
 * Builds a Receptor for a customer whose fiscal residence is outside Mexico. It checks and
 * normalizes the input, then fills in the generic RFC, the no-obligations regime and the
 * no-fiscal-effects use.
 */
using System.Linq;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Ayudantes para el receptor extranjero. El receptor se considera extranjero cuando
/// su residencia fiscal es distinta de MEX, y en ese caso el RFC es siempre el
/// genérico de extranjero.
/// </summary>
public static class ReceptorExtranjero
{
    public const string RfcGenerico = "XEXX010101000";
    public const string RegimenSinObligaciones = "616";
    public const string UsoSinEfectosFiscales = "S01";

    /// <summary>
    /// Throws InvalidOperationException on bad input instead of returning a partial Receptor;
    /// IsNullOrWhiteSpace also catches a null name.
    /// </summary>
    public static Receptor Crear(string nombre, string lugarExpedicion, string residenciaFiscal, string? numRegIdTrib)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            throw new InvalidOperationException("Falta el nombre del receptor extranjero.");

        // A null country becomes empty and then fails the length check; " usa " becomes "USA" and
        // passes.
        residenciaFiscal = residenciaFiscal?.Trim().ToUpperInvariant() ?? string.Empty;

        // Clave de 3 letras del catálogo c_Pais.
        if (residenciaFiscal.Length != 3 || !residenciaFiscal.All(char.IsLetter))
            throw new InvalidOperationException("La residencia fiscal debe ser la clave de 3 letras del catálogo c_Pais (USA, CAN, ESP…).");

        // char.IsLetter accepts any Unicode letter, so the earlier check only tests the shape.
        // Upper-casing runs first, so "mex" is rejected here as well.
        if (residenciaFiscal == "MEX")
            throw new InvalidOperationException("Un receptor con residencia fiscal MEX no es extranjero: captura su RFC real.");

        // Whitespace-only input becomes null, which leaves the attribute out. The 40-character
        // limit is checked after trimming.
        numRegIdTrib = string.IsNullOrWhiteSpace(numRegIdTrib) ? null : numRegIdTrib.Trim();
        if (numRegIdTrib is not null && numRegIdTrib.Length > 40)
            throw new InvalidOperationException("El NumRegIdTrib (tax ID del país de residencia) admite máximo 40 caracteres.");

        // The name is trimmed and upper-cased. DomicilioFiscalReceptor takes the lugarExpedicion
        // argument, since no customer address is passed in.
        return new Receptor
        {
            Rfc = RfcGenerico,
            Nombre = nombre.Trim().ToUpperInvariant(),
            DomicilioFiscalReceptor = lugarExpedicion,
            ResidenciaFiscal = residenciaFiscal,
            NumRegIdTrib = numRegIdTrib,
            RegimenFiscalReceptor = RegimenSinObligaciones,
            UsoCfdi = UsoSinEfectosFiscales
        };
    }
}
