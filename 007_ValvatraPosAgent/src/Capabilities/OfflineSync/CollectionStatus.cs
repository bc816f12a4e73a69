using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Presentation shape of one synced collection's last-pull state for the Readiness endpoint: the last-pull
/// time, that collection's configured thresholds and the derived staleness/blocking flags.
/// </summary>
public sealed record CollectionStatus(
    [property: JsonPropertyName("collection")] string Collection,
    [property: JsonPropertyName("lastSyncAtUtc")] DateTime? LastSyncAtUtc,
    [property: JsonPropertyName("maxStaleSeconds")] int MaxStaleSeconds,
    [property: JsonPropertyName("isStale")] bool IsStale,
    [property: JsonPropertyName("blockAfterSeconds")] int BlockAfterSeconds,
    [property: JsonPropertyName("blocksReadiness")] bool BlocksReadiness);
