using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Resultado de reimprimir un comprobante offline: si había snapshot, si salió a la impresora y cuántas páginas.</summary>
public sealed record ReprintOutcome(bool Found, bool Printed, int Pages);

/// <summary>Estado de una venta local y de su envío al servidor.</summary>
public sealed record SaleStatusResult(
    string ClientReference,
    string? DocumentNumber,
    string State,
    bool Drained,
    int AttemptCount,
    bool DeadLettered,
    string? LastError);

/// <summary>Resumen del drenaje: cuántas ventas quedan por enviar, cuántas en dead-letter y las no drenadas.</summary>
public sealed record SaleDrainSummary(
    int PendingCount,
    int DeadLetterCount,
    IReadOnlyList<SaleStatusResult> Pending);

/// <summary>commit-number / release-number: la reserva de esta venta.</summary>
public sealed record SettleNumberRequest(Guid ClientReference);

/// <summary>Estado en que quedó la reserva; Returned = el número volvió al bloque.</summary>
public sealed record SettleNumberResult(string ClientReference, string State, bool Returned, string? Note);

public sealed record ReprintDocumentRequest(Guid ClientReference);

public sealed record ReprintDocumentResult(bool Printed, int Pages);

/// <summary>Próximo número del bloque local (null sin bloque) y los secuenciales que quedan.</summary>
public sealed record NextNumberResult(string? NextDocumentNumber, int Remaining);

/// <summary>Despacho de lotes que el servidor devuelve al drenar una venta, listo para renderizar.</summary>
public sealed record LotDispatchDocument(LotDispatchReceiptModel Model, ReceiptRenderOptions Options);
