namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>Items of one local queue (<see cref="OutboxQueues"/>) still to be sent.</summary>
public sealed record QueuePendingCount(string Queue, int Count);

/// <summary>
/// An item of a local queue that the server refused for good. <see cref="Id"/> is what a reset
/// lists as acknowledged: the sale's or customer operation's client reference, the session's local id.
/// </summary>
public sealed record DeadLetterEntry(string Queue, string Id, string? LastError, DateTime? DeadLetteredAtUtc);

/// <summary>
/// The answer of <see cref="ILocalResetService.TryReset"/>: what still blocks the reset, or how many
/// rows of tenant state went once it was done.
/// </summary>
public sealed record ResetResult(
    ResetOutcome Outcome,
    IReadOnlyList<QueuePendingCount> Pending,
    IReadOnlyList<DeadLetterEntry> UnacknowledgedDeadLetters,
    int PurgedRows);
