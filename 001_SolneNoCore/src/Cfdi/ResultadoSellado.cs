/*
 * Pairs the sealed XML with the original string and seal that produced it.
 */
namespace SolneNo.Core.Cfdi;

public sealed record ResultadoSellado(string Xml, string CadenaOriginal, string Sello);
