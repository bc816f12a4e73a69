namespace Valvatra.Pos.Agent.Capabilities;

/// <summary>
/// One capability the agent serves to the browser POS. The host maps its operations once per
/// supported version, under /v{version}/{Name}/{operation}.
/// </summary>
public interface IPosCapabilityModule
{
    string Name { get; }
    IReadOnlyList<int> SupportedVersions { get; }
    CapabilityKind Kind { get; }
    CapabilityDescriptor Describe();
    Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken);
    void MapOperations(ICapabilityRouteBuilder routes);
}

public enum CapabilityKind
{
    Query,
    Command,
    Job,
}

/// <summary>What the handshake lists for each module; Kind is "query", "command" or "job".</summary>
public sealed record CapabilityDescriptor(
    string Name,
    IReadOnlyList<int> Versions,
    string Kind,
    string Status,
    IReadOnlyList<string> RequiresSession,
    string? StatusReason = null,
    object? Limits = null);

public sealed record CapabilityHealth(string Status, string? Notes = null);

public delegate Task<object?> CapabilityHandler(CapabilityContext context, CancellationToken cancellationToken);

/// <summary>
/// Collects a module's operations for one version. Queries answer GET and POST, commands and jobs
/// POST, and a stream serves the capability's events.
/// </summary>
public interface ICapabilityRouteBuilder
{
    int Version { get; }
    void MapQuery(string operation, CapabilityHandler handler);
    void MapCommand(string operation, CapabilityHandler handler);
    void MapJob(string operation, CapabilityHandler handler);
    void MapStream(string operation);
}
