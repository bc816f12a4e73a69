namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Pedido de chamada do host para controle de lote. Mid, Tid e Lote são
/// opcionais.
/// </summary>
public sealed record BatchControlRequest(
    string? Mid = null,
    string? Tid = null,
    string? Lote = null,
    bool Simulate = false,
    bool Confirmed = false);
