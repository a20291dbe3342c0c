/*
 * Request data for issuing one global invoice: EmitirFacturaGlobalRequest holds the period, year
 * and a list of TicketGlobalRequest entries, each a ticket folio with its total and a tax rate
 * defaulting to "16".
 */
using System.Collections.Generic;

namespace SolneNo.Desktop.Servicios;

// ============================================================
// REQUESTS
// ============================================================

public sealed record TicketGlobalRequest(
    string Folio,
    decimal Total,
    string Iva = "16"
);

/// <summary>
/// Serie and EmpresaId stay null unless given, and FormaPago defaults to "01"; the record applies
/// no check, so a null or empty Tickets list passes through unchanged.
/// </summary>
public sealed record EmitirFacturaGlobalRequest(
    string Periodicidad,
    string Meses,
    int Anio,
    List<TicketGlobalRequest> Tickets,
    string? Serie = null,
    string FormaPago = "01",
    int? EmpresaId = null
);
