using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Update;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>The updater's branches over a feed written here: what it stages and what it refuses.</summary>
public class UpdateCheckTests
{
    private sealed class Feed(string manifest) : IUpdateFeed
    {
        public Task<string> ReadManifestAsync(string feedUrl, CancellationToken cancellationToken) => Task.FromResult(manifest);
        public Task DownloadPackageAsync(string feedUrl, string package, string destinationFile, CancellationToken cancellationToken) =>
            File.WriteAllBytesAsync(destinationFile, "not the package"u8.ToArray(), cancellationToken);
    }

    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() { }
    }

    [Theory]
    [InlineData(true, "1.0.0", null, UpdateStageResult.None, UpdateCheckOutcome.UpToDate)]
    [InlineData(true, "2.0.0", "2.0.0", UpdateStageResult.None, UpdateCheckOutcome.Quarantined)]
    [InlineData(true, "2.0.0", null, UpdateStageResult.Error, UpdateCheckOutcome.Error)]
    public async Task Check_stages_only_a_newer_unquarantined_package_that_matches_its_hash(
        bool enabled, string offered, string? quarantined, UpdateStageResult expected, UpdateCheckOutcome outcome)
    {
        var dir = Directory.CreateTempSubdirectory("update-").FullName;
        if (quarantined is not null) File.WriteAllText(Path.Combine(dir, UpdateApplier.QuarantineFileName), quarantined);
        var tracker = new InMemoryUpdateStatusTracker(TimeProvider.System);
        var updater = new FeedAgentUpdater(
            new Feed($$"""{"version":"{{offered}}","package":"p.zip","sha256":"00"}"""),
            null!,
            tracker,
            new UpdateRuntimeContext(new Version(1, 0, 0, 0), dir, false, Path.Combine(dir, "updates")),
            Options.Create(new AgentUpdateOptions { Enabled = enabled, FeedUrl = "http://127.0.0.1:1/feed/" }),
            new Lifetime(),
            NullLogger<FeedAgentUpdater>.Instance);

        Assert.Equal(expected, await updater.CheckAndStageAsync(CancellationToken.None));
        Assert.Equal(outcome, tracker.Snapshot.LastOutcome);
        Assert.False(Directory.Exists(Path.Combine(dir, "updates", offered)));
    }
}
