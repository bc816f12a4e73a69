namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>Pedido de estorno; o <c>ReferenceNumber</c> (NSU de referência) é
/// obrigatório.</summary>
public sealed record VoidRequest(
    string ReferenceNumber,
    string? AuthorizationCode,
    string? Mid = null,
    string? Tid = null,
    bool Simulate = false);
