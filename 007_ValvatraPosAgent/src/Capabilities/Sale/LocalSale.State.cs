namespace Valvatra.Pos.Agent.Capabilities.Sale;

public sealed partial record LocalSale
{
    /// <summary>The server accepted the sale (MarkDrained).</summary>
    public bool Drained => DrainedAtUtc is not null;

    /// <summary>Failed for good (MarkDeadLettered); kept for inspection, never re-offered.</summary>
    public bool DeadLettered => DeadLetteredAtUtc is not null;
}
