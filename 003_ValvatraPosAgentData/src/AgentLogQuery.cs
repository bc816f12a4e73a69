/*
 * Immutable log filters set only at initialization: every filter and the cursor are optional, and
 * PageSize defaults to 50.
 */
namespace Valvatra.Pos.Agent.Data;

public sealed record AgentLogQuery
{
    public int? MinLevel { get; init; }
    public string? Category { get; init; }
    public string? CorrelationId { get; init; }
    public string? Search { get; init; }
    public DateTime? SinceUtc { get; init; }
    public string? Source { get; init; }
    public long? Cursor { get; init; }
    public int PageSize { get; init; } = 50;
}
