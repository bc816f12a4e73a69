/*
 * Pairs a read-only list of log entries with an optional cursor value.
 */
namespace Valvatra.Pos.Agent.Data;

public sealed record AgentLogPage(
    IReadOnlyList<AgentLogEntry> Entries,
    long? NextCursor);
