namespace Valvatra.Pos.Agent.Update;

/// <summary>The latest update check as <see cref="IUpdateStatusTracker"/> keeps it; all null before the first.</summary>
public sealed record UpdateCheckSnapshot(
    DateTime? LastCheckAtUtc,
    UpdateCheckOutcome? LastOutcome,
    string? LastDetail,
    string? LastManifestVersion,
    string? LastError,
    DateTime? LastFeedContactAtUtc)
{
    public static readonly UpdateCheckSnapshot Never = new(null, null, null, null, null, null);
}
