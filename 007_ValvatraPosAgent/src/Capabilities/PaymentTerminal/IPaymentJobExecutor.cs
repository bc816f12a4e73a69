namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Cola de payment-jobs del agente.
/// </summary>
public interface IPaymentJobExecutor
{
    /// <summary>
    /// Queues the charge by jobId and returns, so its result does not come back from this call.
    /// </summary>
    void EnqueueCharge(string jobId, ChargeRequest request);

    /// <summary>
    /// Indica si hay un cobro en curso para este terminal (MID+TID).
    /// </summary>
    bool IsTerminalBusy(string mid, string tid);
}
