/*
 * Parte del stand-in del web API de facturación: reportes de ventas, Excel y resúmenes fiscales (RESICO, papel de trabajo, DIOT).
 */
namespace SolneNo.Api.Rutas;

public static class ReportesRutas
{
    public static void MapReportes(this WebApplication app)
    {
    }
}
