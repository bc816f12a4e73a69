/*
 * Immutable log record with id, UTC timestamp, integer level, message and optional fields.
 */
namespace Valvatra.Pos.Agent.Data;

public sealed record AgentLogEntry(
    long Id,
    DateTime TimestampUtc,
    int Level,
    string? Category,
    string Message,
    string? Exception,
    string? CorrelationId,
    string Source)
{
    /// <summary>
    /// The two Source values; the record itself does not check Source.
    /// </summary>
    public const string SourceAgent = "agent";
    public const string SourceWeb = "web";
}
