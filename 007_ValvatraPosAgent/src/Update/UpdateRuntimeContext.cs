namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// What the update pieces know of the running agent: its version, the folder it runs from, whether
/// it runs as the installed Windows service, and where staged versions are unpacked.
/// </summary>
public sealed record UpdateRuntimeContext(
    Version CurrentVersion,
    string InstallDir,
    bool IsServiceHosted,
    string StagingRoot);
