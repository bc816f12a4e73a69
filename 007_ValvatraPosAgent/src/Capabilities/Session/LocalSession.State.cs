namespace Valvatra.Pos.Agent.Capabilities.Session;

public sealed partial record LocalSession
{
    /// <summary>
    /// Each flag is true exactly when its timestamp is set. Setting the timestamp is the only way
    /// to raise a flag.
    /// </summary>
    public bool OpenDrained => OpenDrainedAtUtc is not null;

    public bool CloseRegistered => CloseRegisteredAtUtc is not null;

    public bool CloseDrained => CloseDrainedAtUtc is not null;

    public bool DeadLettered => DeadLetteredAtUtc is not null;

    public bool Superseded => SupersededAtUtc is not null;
}
