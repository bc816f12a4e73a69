namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>Señal para despertar antes de tiempo los ciclos en espera del agente.</summary>
public interface IAgentResumeSignal
{
    /// <summary>
    /// Waits up to delay. Signal can end the wait before the delay elapses.
    /// </summary>
    Task<bool> WaitAsync(TimeSpan delay, CancellationToken stoppingToken);

    void Signal(string reason);
}
