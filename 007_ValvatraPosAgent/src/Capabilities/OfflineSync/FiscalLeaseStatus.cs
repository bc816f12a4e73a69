using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Presentation shape of the per-agent fiscal-number lease: the remaining numbers and whether the lease
/// blocks readiness.
/// </summary>
public sealed record FiscalLeaseStatus(
    [property: JsonPropertyName("remaining")] int Remaining,
    [property: JsonPropertyName("blocksReadiness")] bool BlocksReadiness);
