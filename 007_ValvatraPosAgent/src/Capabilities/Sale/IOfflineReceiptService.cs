/*
 * Contract for receipts that are emitted and printed locally while offline, keyed by a Guid client
 * reference, plus printing a lot dispatch receipt.
 */
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Comprobantes emitidos e impresos localmente, sin conexión.</summary>
public interface IOfflineReceiptService
{
    Task<bool> EmitAsync(Guid clientReference, OfflineReceiptSnapshot snapshot, string documentNumber,
        string accessKey, DateTime issuedAtUtc, CancellationToken cancellationToken);

    bool HasReceipt(Guid clientReference);

    Task<ReprintOutcome> ReprintAsync(Guid clientReference, CancellationToken cancellationToken);

    /// <summary>
    /// Paper width in millimetres is given on each call.
    /// </summary>
    Task<bool> TryPrintLotDispatchAsync(LotDispatchReceiptModel model, int paperWidthMm,
        CancellationToken cancellationToken);
}
