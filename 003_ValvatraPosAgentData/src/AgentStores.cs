/*
 * Declares the storage contracts the station agent relies on: its identity and credential, its
 * lifecycle state, a structured log, its printer settings, and a checkpoint for shipping
 * telemetry. These interfaces only name the operations. The SQLite classes below implement the
 * printing and telemetry contracts.
 */
namespace Valvatra.Pos.Agent.Data;

/// <summary>Estado del ciclo de vida de la estación.</summary>
public enum AgentLifecycleState
{
    /// <summary>
    /// The values are explicit, so reordering the members does not change the number each one maps
    /// to.
    /// </summary>
    Enrolled = 0,
    Quarantined = 1,
    Unpaired = 2,
}

/// <summary>Persiste la identidad de la estación y su credencial.</summary>
public interface IAgentIdentityStore
{
    bool IsEnrolled { get; }
    AgentIdentity? GetIdentity();
    string? GetCredentialSecret();
    void Save(AgentIdentity identity, string credentialSecret);
    void Clear();
}

public interface IAgentLifecycleStore
{
    AgentLifecycleState GetState();
    void SetState(AgentLifecycleState state);
}

/// <summary>Bitácora estructurada de la estación.</summary>
public interface IAgentLogStore
{
    void Append(IReadOnlyList<AgentLogEntry> entries);
    AgentLogPage Query(AgentLogQuery query);
    IReadOnlyList<AgentLogEntry> ReadForShipping(long afterId, int minLevel, int take);
    int Purge(DateTime cutoffUtc, int maxRows);
    long Count();
}

public interface IPrintingSettingsStore
{
    PrintingSettings Get();
    void SetPrinter(string? printerName, string? kind);
    void RecordSelfTest(PrintingSelfTestRecord test);
    /// <summary>
    /// The SQLite implementation returns false when nothing matches the challenge, when no code has
    /// been recorded, or when the table is unavailable.
    /// </summary>
    bool ConfirmSelfTest(string challengeCode, bool confirmed, DateTime atUtc);
}

public interface ITelemetryStateStore
{
    TelemetryPushState GetState();
    /// <summary>
    /// The checkpoint and the push outcome are set separately; the SQLite implementation writes
    /// only its own columns in each method.
    /// </summary>
    void SetShippedUpTo(long lastShippedLogId);
    void RecordPush(bool ok, string? error, DateTime atUtc);
}
