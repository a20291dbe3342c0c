/*
 * Parte del stand-in del web API de facturación: empresas emisoras con CSD y e.firma, configuración fiscal, configuración de timbrado y saldo de timbres.
 */
namespace SolneNo.Api.Rutas;

public static class EmisoresRutas
{
    public static void MapEmisores(this WebApplication app)
    {
    }
}
