using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// One sync-log row in the shape the Agent Console consumes, using the camelCase counter names
/// productsUpserted/productsDeactivated/taxesUpserted/unitsUpserted.
/// </summary>
public sealed record SyncLogEntry(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("startedAtUtc")] DateTime StartedAtUtc,
    [property: JsonPropertyName("finishedAtUtc")] DateTime? FinishedAtUtc,
    [property: JsonPropertyName("result")] string Result,
    [property: JsonPropertyName("productsUpserted")] int ProductsUpserted,
    [property: JsonPropertyName("productsDeactivated")] int ProductsDeactivated,
    [property: JsonPropertyName("taxesUpserted")] int TaxesUpserted,
    [property: JsonPropertyName("unitsUpserted")] int UnitsUpserted,
    [property: JsonPropertyName("errorCode")] string? ErrorCode,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage);

/// <summary>
/// A paged slice of sync-log rows together with the cursor for the next page.
/// </summary>
public sealed record SyncLogPage(
    [property: JsonPropertyName("entries")] List<SyncLogEntry> Entries,
    [property: JsonPropertyName("nextCursor")] long? NextCursor);
