namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// Keeps the latest check result in memory (singleton). A result that carries a manifest version
/// means the feed answered, so it also moves the last feed contact.
/// </summary>
public sealed class InMemoryUpdateStatusTracker(TimeProvider clock) : IUpdateStatusTracker
{
    private UpdateCheckSnapshot _snapshot = UpdateCheckSnapshot.Never;

    public UpdateCheckSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public void Record(UpdateCheckOutcome outcome, string? detail = null, string? manifestVersion = null, string? error = null)
    {
        var now = clock.GetUtcNow().UtcDateTime;
        var previous = Snapshot;
        Volatile.Write(ref _snapshot, new UpdateCheckSnapshot(
            LastCheckAtUtc: now,
            LastOutcome: outcome,
            LastDetail: detail,
            LastManifestVersion: manifestVersion ?? previous.LastManifestVersion,
            LastError: error,
            LastFeedContactAtUtc: manifestVersion is null ? previous.LastFeedContactAtUtc : now));
    }
}
