namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Staleness thresholds, in seconds, for one synced collection.
/// </summary>
public sealed class CollectionStaleness
{
    /// <summary>
    /// Fallback for collection names that GetStaleness does not map.
    /// </summary>
    public int MaxStaleSeconds { get; set; } = 300;

    public int BlockAfterSeconds { get; set; } = 900;
}
