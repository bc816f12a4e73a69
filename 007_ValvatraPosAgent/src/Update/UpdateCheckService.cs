using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// Runs the update check on demand (diagnostics check-update) and, when updates are enabled,
/// every <see cref="AgentUpdateOptions.IntervalSeconds"/> (at least 60). A staged version is
/// applied only when the local outbox is empty and the agent runs as the service that the applier
/// starts again; otherwise it stays staged.
/// </summary>
public sealed class UpdateCheckService : BackgroundService
{
    private readonly IAgentUpdater _updater;
    private readonly IUpdateStatusTracker _tracker;
    private readonly IOutboxStatus _outbox;
    private readonly UpdateRuntimeContext _context;
    private readonly IOptions<AgentUpdateOptions> _options;
    private readonly ILogger<UpdateCheckService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateCheckService(
        IAgentUpdater updater,
        IUpdateStatusTracker tracker,
        IOutboxStatus outbox,
        UpdateRuntimeContext context,
        IOptions<AgentUpdateOptions> options,
        ILogger<UpdateCheckService> logger)
    {
        _updater = updater;
        _tracker = tracker;
        _outbox = outbox;
        _context = context;
        _options = options;
        _logger = logger;
    }

    /// <summary>One check now; a check already running is waited for instead of started twice.</summary>
    public async Task RunOnDemandAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await CheckOnceAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Value.Enabled) return;
        var interval = TimeSpan.FromSeconds(Math.Max(60, _options.Value.IntervalSeconds));
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(interval, stoppingToken);
            try
            {
                await RunOnDemandAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "update: la comprobación periódica falló.");
            }
        }
    }

    private async Task CheckOnceAsync(CancellationToken cancellationToken)
    {
        if (await _updater.CheckAndStageAsync(cancellationToken) != UpdateStageResult.Staged) return;

        var pending = _outbox.PendingCount + _outbox.DeadLetterCount;
        if (pending > 0)
        {
            _tracker.Record(UpdateCheckOutcome.StagedDeferredOutbox,
                $"Versión preparada; se aplicará cuando la cola local esté vacía ({pending} pendientes).",
                _tracker.Snapshot.LastManifestVersion);
            return;
        }

        // A console run has no service manager to start the new version, so it keeps it staged.
        if (!_context.IsServiceHosted) return;
        _updater.ApplyStagedAndRestart();
    }
}
