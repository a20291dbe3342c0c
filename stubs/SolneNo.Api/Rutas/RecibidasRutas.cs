/*
 * Parte del stand-in del web API de facturación: CFDI recibidos: solicitudes de descarga, verificación automática, deducibles, pagos y estado SAT.
 */
namespace SolneNo.Api.Rutas;

public static class RecibidasRutas
{
    public static void Servicios(IServiceCollection servicios, IConfiguration cfg)
    {
    }

    public static void MapRecibidas(this WebApplication app)
    {
    }
}
