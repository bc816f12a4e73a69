/*
 * Builds every answer fresh from the session, sale and customer stores, with nothing cached
 * between calls. The pending total is the sum of the per-queue breakdown, and the dead-letter
 * digest lists sessions, then sales, then customer operations.
 */
using Valvatra.Pos.Agent.Capabilities.Customer;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Capabilities.Session;

namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>
/// The local outbox as the sum of its three queues (<see cref="OutboxQueues"/>): cash sessions,
/// sales and customer operations, each read from its own store.
/// </summary>
public sealed class StoreOutboxStatus(ISessionStore sessions, ISaleStore sales, ICustomerStore customers) : IOutboxStatus
{
    /// <summary>
    /// Derived from the breakdown, so it counts the same rows a blocked reset reports; for example,
    /// 2 sessions, 0 sales and 1 customer operation give 3.
    /// </summary>
    public int PendingCount => GetDrainableBreakdown().Sum(q => q.Count);

    public IReadOnlyList<QueuePendingCount> GetDrainableBreakdown() =>
    [
        new(OutboxQueues.Session, sessions.CountDrainable()),
        new(OutboxQueues.Sale, sales.CountDrainable()),
        new(OutboxQueues.Customer, customers.CountDrainable()),
    ];

    public int DeadLetterCount => sessions.CountDeadLetter() + sales.CountDeadLetter() + customers.CountDeadLetter();

    /// <summary>
    /// Sessions are keyed by local session id, sales and customer operations by client reference; a
    /// reset matches these ids, ignoring case, against the acknowledged list.
    /// </summary>
    public IReadOnlyList<DeadLetterEntry> GetDeadLetterDigest() =>
    [
        .. sessions.GetDeadLettered().Select(s => new DeadLetterEntry(OutboxQueues.Session, s.LocalSessionId, s.LastError, s.DeadLetteredAtUtc)),
        .. sales.GetDeadLettered().Select(s => new DeadLetterEntry(OutboxQueues.Sale, s.ClientReference, s.LastError, s.DeadLetteredAtUtc)),
        .. customers.GetDeadLettered().Select(c => new DeadLetterEntry(OutboxQueues.Customer, c.ClientReference, c.LastError, c.DeadLetteredAtUtc)),
    ];
}
