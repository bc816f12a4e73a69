namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>
/// Resultado de la llamada de negocio al puente PriroNor integrado.
/// </summary>
public sealed record BridgeCallOutcome(
    BridgeCallStatus Status,
    BridgeTransactionResult Result,
    string Detail,
    bool TimedOut = false);
