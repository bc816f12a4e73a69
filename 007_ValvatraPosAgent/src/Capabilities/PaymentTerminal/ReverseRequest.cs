namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>Pedido de cancelar transação pendente.</summary>
public sealed record ReverseRequest(
    string ReferenceNumber,
    string? Mid = null,
    string? Tid = null,
    bool Simulate = false);
