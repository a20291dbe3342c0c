/*
 * Parte del stand-in del web API de facturación: emisión de facturas (y factura global), consulta, XML, PDF, correo, reintento de timbrado y estado SAT.
 */
namespace SolneNo.Api.Rutas;

public static class FacturasRutas
{
    public static void Servicios(IServiceCollection servicios, IConfiguration cfg)
    {
    }

    public static void MapFacturas(this WebApplication app)
    {
    }
}
