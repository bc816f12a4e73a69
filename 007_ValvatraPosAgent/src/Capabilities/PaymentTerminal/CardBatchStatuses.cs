namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Estados del lote por terminal (<see cref="ICardBatchStore"/>).
/// </summary>
public static class CardBatchStatuses
{
    /// <summary>
    /// Uppercase strings used as status in ICardBatchStore.UpsertAsync and ListByStatusAsync.
    /// </summary>
    public const string Open = "OPEN";
    public const string PendingSettle = "PENDING_SETTLE";
}
