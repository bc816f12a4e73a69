namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>Estado de las colas locales pendientes de enviar al servidor.</summary>
public interface IOutboxStatus
{
    int PendingCount { get; }

    IReadOnlyList<QueuePendingCount> GetDrainableBreakdown();

    /// <summary>
    /// Dead letters remain here until handled. A non-zero count is what can hold back a local
    /// reset.
    /// </summary>
    int DeadLetterCount { get; }

    IReadOnlyList<DeadLetterEntry> GetDeadLetterDigest();
}

/// <summary>Nombres de las colas locales.</summary>
public static class OutboxQueues
{
    public const string Session = "session";
    public const string Sale = "sale";
    public const string Customer = "customer";
}
