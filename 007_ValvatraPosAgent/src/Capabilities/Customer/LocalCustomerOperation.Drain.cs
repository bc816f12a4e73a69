namespace Valvatra.Pos.Agent.Capabilities.Customer;

public sealed partial record LocalCustomerOperation
{
    /// <summary>El hub ya aceptó la operación.</summary>
    public bool Drained => DrainedAtUtc is not null;

    /// <summary>La operación quedó en cuarentena y ya no se reintenta.</summary>
    public bool DeadLettered => DeadLetteredAtUtc is not null;
}
