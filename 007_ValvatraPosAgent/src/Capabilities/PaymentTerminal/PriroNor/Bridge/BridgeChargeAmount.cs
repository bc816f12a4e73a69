namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>The amounts of a charge.</summary>
public sealed record BridgeChargeAmount(decimal Total, decimal TaxableBase, decimal ZeroBase, decimal Tax);
