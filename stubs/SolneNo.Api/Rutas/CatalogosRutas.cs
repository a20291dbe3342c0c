/*
 * Parte del stand-in del web API de facturación: catálogos SAT, clientes y conceptos frecuentes.
 */
namespace SolneNo.Api.Rutas;

public static class CatalogosRutas
{
    public static void MapCatalogos(this WebApplication app)
    {
    }
}
