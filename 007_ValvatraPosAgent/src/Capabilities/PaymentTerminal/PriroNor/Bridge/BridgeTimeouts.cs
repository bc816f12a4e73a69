namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>The host-side timeouts, set once at construction.</summary>
public sealed record BridgeTimeouts(TimeSpan ResponseTimeout, TimeSpan Margin)
{
  public TimeSpan Operation => ResponseTimeout + Margin;
  /// <summary>
  /// A batch close gets two response timeouts plus one margin; with a 60 s timeout and a 5 s margin
  /// that is 125 s, against 65 s for Operation.
  /// </summary>
  public TimeSpan BatchClose => (2 * ResponseTimeout) + Margin;
}
