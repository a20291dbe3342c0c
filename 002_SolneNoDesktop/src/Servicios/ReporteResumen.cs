using System;

namespace SolneNo.Desktop.Servicios;

// ============================================================
// ReporteResumen — KPIs del período
// ============================================================

public sealed record ReporteResumen(
    DateTime Desde,
    DateTime Hasta,
    int FacturasIngreso,
    int NotasCredito,
    int Canceladas,
    decimal SubTotal,
    decimal Descuentos,
    decimal ImpuestosTrasladados,
    decimal ImpuestosRetenidos,
    decimal TotalIngresos,
    decimal TotalNotasCredito,
    decimal VentasNetas
);

// ============================================================
// ReporteRenglon — Fila de la tabla por serie/tipo
// ============================================================

public sealed record ReporteRenglon(
    string Concepto,
    int Facturas,
    int NotasCredito,
    decimal SubTotal,
    decimal ImpuestosTrasladados,
    decimal ImpuestosRetenidos,
    decimal Total
);
