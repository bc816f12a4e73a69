namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Resultado de un flujo con tarjeta (cobro, anulación, liquidación).
/// </summary>
public enum CardOutcome
{
    /// <summary>
    /// Unlike NotSent, the other outcomes may follow a request that did reach the terminal.
    /// </summary>
    Approved,
    Declined,
    Timeout,
    Error,
    Canceled,
    /// <summary>
    /// El pedido no llegó a enviarse al terminal.
    /// </summary>
    NotSent,
    /// <summary>
    /// El pedido pudo llegar al terminal pero no se sabe si se aplicó: se confirma antes de reintentar.
    /// </summary>
    Uncertain,
    /// <summary>
    /// El terminal no encontró la transacción original (RE/39): no se sabe si el cobro quedó aplicado.
    /// </summary>
    OriginalTransactionNotFound,
}
