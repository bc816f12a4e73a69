/*
 * Wire shape of one log row returned by the diagnostics logs query.
 */
namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

public sealed record LogEntryDto(
    long Id,
    DateTime TimestampUtc,
    string Level,
    string Category,
    string Message,
    string? Exception,
    string? CorrelationId,
    string Source);
