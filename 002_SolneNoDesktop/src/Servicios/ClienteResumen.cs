/*
 * Immutable records exchanged with the invoicing service: customer summaries and catalog entries
 * for display, save requests for customers and invoice items, and error replies. Being records,
 * they compare by value.
 */
namespace SolneNo.Desktop.Servicios;

// ────────────────────────────────────────────────────────────────────────────
// DTOs
// ────────────────────────────────────────────────────────────────────────────
public sealed record ClienteResumen(int Id, string Rfc, string Nombre, string CodigoPostal,
    string RegimenFiscal, string UsoCfdiDefault, string? Email, bool Activo)
{
    /// <summary>
    /// Lets list controls that have no template show the customer as the name followed by Rfc in
    /// parentheses.
    /// </summary>
    public override string ToString() => $"{Nombre} ({Rfc})";
}

public sealed record GuardarClienteRequest(
    string Rfc, string Nombre, string CodigoPostal, string RegimenFiscal,
    string UsoCfdiDefault = "G03", string? Email = null);

/// <summary>
/// Tax fields left null stay unset, and Iva is text that defaults to "16".
/// </summary>
public sealed record GuardarConceptoRequest(
    int Id, string ClaveProdServ, string ClaveUnidad, string Descripcion,
    decimal ValorUnitario, string Iva = "16",
    decimal? RetIsrTasa = null, decimal? RetIvaTasa = null,
    decimal? IepsTasa = null, decimal? IepsCuota = null,
    string? NoIdentificacion = null, string? Unidad = null);

public sealed record CatalogoItem(string Clave, string Descripcion)
{
    public override string ToString() => $"{Clave} — {Descripcion}";
}

public sealed record ErrorResponse(List<string>? Errores, string? Error);
