using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Summary of a session drain: the pending count, the dead-letter count and
/// the pending results.
/// </summary>
public sealed record SessionDrainSummary(
    int PendingCount,
    int DeadLetterCount,
    IReadOnlyList<SessionStatusResult> Pending);
