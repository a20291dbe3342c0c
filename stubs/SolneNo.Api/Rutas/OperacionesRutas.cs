/*
 * Parte del stand-in del web API de facturación: cancelación, notas de crédito, complementos de pago, cobranza, anticipos y prefacturas.
 */
namespace SolneNo.Api.Rutas;

public static class OperacionesRutas
{
    public static void MapOperaciones(this WebApplication app)
    {
    }
}
