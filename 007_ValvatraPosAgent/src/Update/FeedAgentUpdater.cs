using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// The agent's updater over a feed: reads the manifest <c>{version, package, sha256}</c>, and when
/// it offers a newer version that is not quarantined, downloads the package, checks its SHA-256 and
/// unpacks it under <see cref="UpdateRuntimeContext.StagingRoot"/>. Each check records its outcome
/// in the tracker. Applying hands the staged folder to the launcher and stops the agent.
/// </summary>
public sealed class FeedAgentUpdater : IAgentUpdater
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so "version", "package" and "sha256"
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

    private readonly IUpdateFeed _feed;
    private readonly IUpdateApplyLauncher _launcher;
    private readonly IUpdateStatusTracker _tracker;
    private readonly UpdateRuntimeContext _context;
    private readonly IOptions<AgentUpdateOptions> _options;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<FeedAgentUpdater> _logger;
    /// <summary>
    /// Kept in memory only. After a restart, an already extracted folder is downloaded again before
    /// it counts as staged.
    /// </summary>
    private (string Version, string Dir)? _staged;

    public FeedAgentUpdater(
        IUpdateFeed feed,
        IUpdateApplyLauncher launcher,
        IUpdateStatusTracker tracker,
        UpdateRuntimeContext context,
        IOptions<AgentUpdateOptions> options,
        IHostApplicationLifetime lifetime,
        ILogger<FeedAgentUpdater> logger)
    {
        _feed = feed;
        _launcher = launcher;
        _tracker = tracker;
        _context = context;
        _options = options;
        _lifetime = lifetime;
        _logger = logger;
    }

    public bool IsOperational => DescribeNotOperational() is null;

    /// <summary>Why the updater cannot check, or null when it can.</summary>
    public string? DescribeNotOperational()
    {
        var options = _options.Value;
        if (!options.Enabled)
            return "Las actualizaciones automáticas están desactivadas (Agent:Update:Enabled).";
        // A null, empty or relative FeedUrl makes the updater not operational.
        if (!Uri.TryCreate(options.FeedUrl, UriKind.Absolute, out _))
            return "No hay una dirección de feed de actualizaciones válida (Agent:Update:FeedUrl).";
        return null;
    }

    public async Task<UpdateStageResult> CheckAndStageAsync(CancellationToken cancellationToken)
    {
        // Being switched off is recorded as its own outcome, not as an error.
        if (DescribeNotOperational() is { } reason)
        {
            _tracker.Record(UpdateCheckOutcome.NotOperational, reason);
            return UpdateStageResult.None;
        }

        var feedUrl = _options.Value.FeedUrl!;
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(
                await _feed.ReadManifestAsync(feedUrl, cancellationToken), ManifestJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "update: no se pudo leer el manifiesto de {FeedUrl}.", feedUrl);
            _tracker.Record(UpdateCheckOutcome.Error, "No se pudo leer el manifiesto del feed.", error: ex.Message);
            return UpdateStageResult.Error;
        }

        // A JSON "null" manifest, a version that System.Version cannot parse, or a blank package
        // is incomplete. A missing Sha256 fails the hash comparison later.
        if (manifest is null || !Version.TryParse(manifest.Version, out var offered) || string.IsNullOrWhiteSpace(manifest.Package))
        {
            _tracker.Record(UpdateCheckOutcome.Error, "El manifiesto del feed está incompleto.", error: "manifest");
            return UpdateStageResult.Error;
        }

        if (offered <= _context.CurrentVersion)
        {
            _tracker.Record(UpdateCheckOutcome.UpToDate, $"La versión {_context.CurrentVersion} está al día.", manifest.Version);
            return UpdateStageResult.None;
        }

        // The comparison is on the raw version string, ignoring case, so "1.5" and "1.5.0" are
        // different versions here.
        if (string.Equals(UpdateApplier.ReadQuarantinedVersion(_context.InstallDir), manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            _tracker.Record(UpdateCheckOutcome.Quarantined, $"La versión {manifest.Version} está en cuarentena: no se vuelve a preparar.", manifest.Version);
            return UpdateStageResult.None;
        }

        var dir = Path.Combine(_context.StagingRoot, manifest.Version);
        // A version is reused only if this process staged it and its folder still exists.
        if (_staged?.Version == manifest.Version && Directory.Exists(dir))
        {
            _tracker.Record(UpdateCheckOutcome.Staged, $"La versión {manifest.Version} ya está preparada.", manifest.Version);
            return UpdateStageResult.Staged;
        }

        // The zip sits beside the staging folders and is deleted in the finally block on every
        // path.
        var package = Path.Combine(_context.StagingRoot, manifest.Version + ".zip");
        try
        {
            Directory.CreateDirectory(_context.StagingRoot);
            await _feed.DownloadPackageAsync(feedUrl, manifest.Package, package, cancellationToken);
            string hash;
            await using (var file = File.OpenRead(package))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
            }

            // ToHexString yields uppercase, so case is ignored and whitespace around the manifest
            // hash is trimmed.
            if (!string.Equals(hash, manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _tracker.Record(UpdateCheckOutcome.Error, $"El paquete de la versión {manifest.Version} no coincide con su huella SHA-256.", manifest.Version, "sha256");
                return UpdateStageResult.Error;
            }

            // A leftover folder is removed first because ExtractToDirectory throws when a target
            // file already exists.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            ZipFile.ExtractToDirectory(package, dir);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "update: no se pudo preparar la versión {Version}.", manifest.Version);
            _tracker.Record(UpdateCheckOutcome.Error, $"No se pudo preparar la versión {manifest.Version}.", manifest.Version, ex.Message);
            return UpdateStageResult.Error;
        }
        finally
        {
            File.Delete(package);
        }

        // This is set only after a verified, complete extraction.
        _staged = (manifest.Version, dir);
        _logger.LogInformation("update: versión {Version} preparada en {Dir}.", manifest.Version, dir);
        _tracker.Record(UpdateCheckOutcome.Staged, $"La versión {manifest.Version} está preparada.", manifest.Version);
        return UpdateStageResult.Staged;
    }

    public void ApplyStagedAndRestart()
    {
        // Only a version staged by this process can be applied.
        var staged = _staged ?? throw new InvalidOperationException("No hay ninguna versión preparada.");
        _tracker.Record(UpdateCheckOutcome.Applying, $"Aplicando la versión {staged.Version}; el agente se reinicia.", staged.Version);
        // The launcher starts before the host stops, so the staged folder is handed over while the
        // agent is still running.
        _launcher.Launch(staged.Dir, _context);
        _lifetime.StopApplication();
    }

    private sealed record UpdateManifest(string? Version, string? Package, string? Sha256);
}
