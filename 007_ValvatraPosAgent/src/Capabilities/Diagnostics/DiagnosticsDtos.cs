namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary>
/// A page of log rows (<see cref="LogEntryDto"/>). <see cref="NextCursor"/> is the cursor for the next page.
/// </summary>
public sealed record LogPageDto(
    System.Collections.Generic.IReadOnlyList<LogEntryDto> Entries,
    long? NextCursor);

/// <summary>
/// Update-checker status. <paramref name="Operational"/> tells whether the checker is running;
/// <paramref name="ServiceHosted"/> tells whether the agent runs as the installed service.
/// <paramref name="QuarantinedVersion"/> names a held bundle, and <paramref name="OutboxPending"/>
/// is the number of pending outbox entries.
/// </summary>
public sealed record UpdateStatusDto(
    string CurrentVersion,
    bool Enabled,
    string? FeedUrl,
    bool Operational,
    string? NotOperationalReason,
    int IntervalSeconds,
    System.DateTime? LastCheckAtUtc,
    System.DateTime? NextCheckDueUtc,
    string? LastOutcome,
    string? LastDetail,
    string? LastManifestVersion,
    string? LastError,
    System.DateTime? LastFeedContactAtUtc,
    string? QuarantinedVersion,
    int OutboxPending,
    bool ServiceHosted);

/// <summary>
/// Process facts plus the update-checker status. <paramref name="DbSizeBytes"/> is the
/// audit database file size; <paramref name="Update"/> is the update-checker status.
/// </summary>
public sealed record DiagnosticsStatusDto(
    string AgentVersion,
    System.DateTime StartedAtUtc,
    long UptimeSeconds,
    string LogDirectory,
    long LogRowCount,
    long DbSizeBytes,
    UpdateStatusDto Update);

/// <summary>
/// One web log row with its level, category, message, correlation id and stack.
/// </summary>
public sealed record WebLogEntryDto(
    System.DateTime? TimestampUtc,
    string? Level,
    string? Category,
    string? Message,
    string? CorrelationId,
    string? Stack);
