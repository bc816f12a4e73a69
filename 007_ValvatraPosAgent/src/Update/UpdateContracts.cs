/*
 * Contracts for the agent update flow: a feed reads the manifest and downloads the package, the
 * updater checks and stages a version and can apply it and restart, a launcher starts applying a
 * staged version directory, and a tracker records the last check outcome.
 */
namespace Valvatra.Pos.Agent.Update;

/// <summary>Actualización del agente.</summary>
public interface IAgentUpdater
{
    bool IsOperational { get; }

    Task<UpdateStageResult> CheckAndStageAsync(CancellationToken cancellationToken);

    void ApplyStagedAndRestart();
}

/// <summary>Lanza la aplicación de una versión preparada.</summary>
public interface IUpdateApplyLauncher
{
    void Launch(string stagedVersionDir, UpdateRuntimeContext context);
}

/// <summary>Origen de las actualizaciones.</summary>
public interface IUpdateFeed
{
    Task<string> ReadManifestAsync(string feedUrl, CancellationToken cancellationToken);

    Task DownloadPackageAsync(string feedUrl, string package, string destinationFile, CancellationToken cancellationToken);
}

/// <summary>Registro del último resultado de la comprobación de actualizaciones.</summary>
public interface IUpdateStatusTracker
{
    UpdateCheckSnapshot Snapshot { get; }

    void Record(UpdateCheckOutcome outcome, string? detail = null, string? manifestVersion = null, string? error = null);
}

public enum UpdateCheckOutcome
{
    NotOperational,
    UpToDate,
    Staged,
    DeferredOutbox,
    StagedDeferredOutbox,
    Quarantined,
    Error,
    Applying
}

/// <summary>
/// Narrower than UpdateCheckOutcome: the staging step only reports none, staged or error.
/// </summary>
public enum UpdateStageResult
{
    None,
    Staged,
    Error
}
