namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Solicitud de cobro con tarjeta. Montos en unidades mayores (2 decimales),
/// la conversión al formato del terminal (céntimos) es responsabilidad del adaptador.
/// </summary>
public sealed record ChargeRequest(
    decimal Total,
    decimal TaxableBase,
    decimal ZeroBase,
    decimal Tax,
    string? Mid = null,
    string? Tid = null,
    int? DeferredInstallments = null,
    bool HasInterest = false,
    string? CardType = null,
    bool Simulate = false);
