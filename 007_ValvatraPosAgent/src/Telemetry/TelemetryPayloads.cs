using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Telemetry;

/// <summary>The agent's periodic sign of life for the server.</summary>
public sealed record AgentHeartbeatPayload(long CashRegisterId, string AgentVersion, DateTime SentAtUtc);

/// <summary>A batch of the agent's log entries shipped to the server.</summary>
public sealed record AgentLogBatchPayload(long CashRegisterId, IReadOnlyList<AgentLogEntry> Entries);
