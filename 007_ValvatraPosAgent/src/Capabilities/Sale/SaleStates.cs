namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Constantes de estado de una venta local. String abierto en BD, no enum.</summary>
public static class SaleStates
{
    public const string Pending = "Pending";
    /// <summary>
    /// Set through MarkDrained. DeadLetter is set through MarkDeadLettered.
    /// </summary>
    public const string Drained = "Drained";
    public const string DeadLetter = "DeadLetter";
}
