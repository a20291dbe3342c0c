/*
 * States of a prefactura, stored by name: waiting for the customer's approval, turned into an
 * invoice, or discarded.
 */
namespace SolneNo.Data.Entidades;

/// <summary>Estado de una prefactura.</summary>
public enum EstadoPrefactura
{
    Pendiente,
    Facturada,
    Descartada,
}
