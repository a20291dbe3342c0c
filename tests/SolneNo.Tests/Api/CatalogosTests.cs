/*
 * El stand-in del web API, por el ApiClient del escritorio: catálogos SAT, clientes y
 * conceptos frecuentes.
 */
using SolneNo.Desktop.Servicios;

namespace SolneNo.Tests.Api;

/// <summary>
/// Checks SAT catalog search, client saving and frequent-concept saving through the desktop
/// ApiClient, each test signing in as the Casa admin first. A client is matched by RFC regardless
/// of case and a concept by its description, so a second save either updates the same record or is
/// rejected instead of adding a duplicate. Deactivated records drop out of search results but stay
/// in the full list with Activo false.
/// </summary>
[Collection("Api")]
public sealed class CatalogosTests(ServidorApi servidor)
{
    private ApiClient Api => servidor.Api;

    [Fact]
    public async Task Catalogo_busca_por_clave_o_descripcion_con_tope()
    {
        await servidor.EntrarAdmin();
        // Search matches descriptions too: the text "gastos en" finds key G03.
        Assert.Contains(await Api.BuscarCatalogoAsync("usos", "gastos en") ?? [], x => x.Clave == "G03");
        // A numeric query works as a key prefix, so every result key starts with it.
        Assert.All(await Api.BuscarCatalogoAsync("prodserv", "8411") ?? [], x => Assert.StartsWith("8411", x.Clave));
        // A null query with a limit of 2 returns exactly two regimes, so the third argument caps
        // the result count.
        Assert.Equal(2, (await Api.BuscarCatalogoAsync("regimenes", null, 2))!.Count);
    }

    [Fact]
    public async Task Cliente_se_guarda_por_rfc_se_busca_y_se_desactiva()
    {
        await servidor.EntrarAdmin();
        var (cliente, error) = await Api.GuardarClienteAsync(new GuardarClienteRequest("cat010101ab1", "Ferretería Norte", "64000", "601"));
        Assert.Null(error);
        // El mismo RFC actualiza al cliente en vez de duplicarlo.
        var (editado, _) = await Api.GuardarClienteAsync(new GuardarClienteRequest("CAT010101AB1", "Ferretería Norte SA", "64000", "601", "G01", "ventas@norte.mx"));
        Assert.Equal((cliente!.Id, "CAT010101AB1", "ventas@norte.mx"), (editado!.Id, editado.Rfc, editado.Email));
        Assert.Equal([cliente.Id], (await Api.BuscarClientesAsync("norte"))!.Select(c => c.Id));
        // A three-digit postal code is rejected even for an existing RFC.
        Assert.NotNull((await Api.GuardarClienteAsync(new GuardarClienteRequest("CAT010101AB1", "X", "640", "601"))).Error);

        await Api.CambiarActivoClienteAsync(cliente.Id, false);
        Assert.Empty((await Api.BuscarClientesAsync("norte"))!);
        Assert.Contains(await Api.ListarClientesAsync() ?? [], c => c.Id == cliente.Id && !c.Activo);
    }

    [Fact]
    public async Task Concepto_frecuente_se_guarda_se_busca_y_no_repite_descripcion()
    {
        await servidor.EntrarAdmin();
        // The unit "e48" is returned as "E48" and the tax text "Exento" as "EX".
        var (concepto, error) = await Api.GuardarConceptoAsync(new GuardarConceptoRequest(0, "84111506", "e48", "Timbrado de nómina", 12.5m, "Exento", RetIsrTasa: 0.10m));
        Assert.Null(error);
        Assert.Equal(("E48", "EX"), (concepto!.ClaveUnidad, concepto.Iva));
        Assert.Contains(await Api.BuscarConceptosAsync("nómina") ?? [], c => c.Id == concepto.Id && c.RetIsrTasa == 0.10m);
        Assert.Contains(await Api.BuscarConceptosAsync("841115") ?? [], c => c.Id == concepto.Id);
        // Id 0 means new, and a new concept with an existing description is rejected.
        Assert.NotNull((await Api.GuardarConceptoAsync(new GuardarConceptoRequest(0, "84111506", "E48", "Timbrado de nómina", 1m))).Error);

        var (editado, _) = await Api.GuardarConceptoAsync(new GuardarConceptoRequest(concepto.Id, "84111506", "E48", "Timbrado de nómina", 15m));
        // The edit leaves out the IVA argument, and the saved concept comes back with "16" in
        // place of EX.
        Assert.Equal((concepto.Id, 15m, "16"), (editado!.Id, editado.ValorUnitario, editado.Iva));
        await Api.CambiarActivoConceptoAsync(concepto.Id, false);
        Assert.DoesNotContain(await Api.BuscarConceptosAsync("nómina") ?? [], c => c.Id == concepto.Id);
        Assert.Contains(await Api.ListarConceptosAsync() ?? [], c => c.Id == concepto.Id && !c.Activo);
    }
}
