namespace Valvatra.Pos.Agent.Telemetry;

/// <summary>Envío de telemetría del agente al servidor.</summary>
public interface ITelemetryClient
{
    /// <summary>
    /// Heartbeats and log batches are sent separately, each with its own payload type.
    /// </summary>
    Task PushHeartbeatAsync(AgentHeartbeatPayload payload, CancellationToken cancellationToken);

    Task PushLogsAsync(AgentLogBatchPayload payload, CancellationToken cancellationToken);
}
