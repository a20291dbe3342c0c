/*
 * States of an issued CFDI, stored by name: sealed but not yet stamped, stamped, cancelled, or
 * with its cancellation refused (it stays valid and may be cancelled again).
 */
namespace SolneNo.Data.Entidades;

/// <summary>Estado de una factura emitida.</summary>
public enum EstadoFactura
{
    Sellada,
    Timbrada,
    Cancelada,
    CancelacionRechazada,
}
