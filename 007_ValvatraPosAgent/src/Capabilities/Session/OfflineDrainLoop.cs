using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Background drain of the offline queues: session openings and closes, then sales, every
/// interval (or earlier on a resume signal). The services themselves idle while unenrolled.
/// </summary>
public sealed class OfflineDrainLoop : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ISessionDrainService _sessions;
    private readonly ISaleDrainService _sales;
    private readonly IAgentResumeSignal _resume;
    private readonly ILogger<OfflineDrainLoop> _logger;

    public OfflineDrainLoop(ISessionDrainService sessions, ISaleDrainService sales, IAgentResumeSignal resume, ILogger<OfflineDrainLoop> logger)
    {
        _sessions = sessions;
        _sales = sales;
        _resume = resume;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _sessions.DrainPendingAsync(stoppingToken);
                await _sales.DrainPendingAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "offline-drain: fallo en la pasada de drenaje.");
            }

            // Sessions are drained before sales in every pass. Both calls share one try, so an
            // exception in the session drain skips the sale drain until the next pass.
            await _resume.WaitAsync(Interval, stoppingToken);
        }
    }
}
