namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary><c>diagnostics.logs</c>. El filtro de nivel es nombre canónico (nivel
/// mínimo).</summary>
public sealed record LogQueryRequest(
    string? MinLevel,
    string? Category,
    string? CorrelationId,
    string? Search,
    DateTime? SinceUtc,
    string? Source,
    long? Cursor,
    int? PageSize);
