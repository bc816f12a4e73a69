using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Corre los jobs <c>sync</c> de offline-sync (reclama el job, <see cref="ICatalogSyncService.SyncAsync"/>,
/// log de sync, eventos <c>started</c>/<c>progress</c>/<c>succeeded</c>/<c>failed</c> y cierre del job) y el
/// ciclo periódico de <c>Agent:Sync</c>: sync completo cada <c>IntervalSeconds</c>, delta de productos cada
/// <c>ChangeProbeSeconds</c> y, sin conexión, verificación de la política de la caja cada
/// <c>ReconnectProbeSeconds</c> hasta volver. Quieto mientras el agente no está enrolado. Una corrida a la vez.
/// </summary>
public sealed class CatalogSyncJobExecutor : BackgroundService, ICatalogSyncJobExecutor
{
    private const string Capability = OfflineSyncCapability.CapabilityName;

    private readonly ICatalogSyncService _sync;
    private readonly ICatalogStore _store;
    private readonly IJobRegistry _jobs;
    private readonly ICapabilityEventBus _bus;
    private readonly IAgentIdentityStore _identity;
    private readonly IAgentResumeSignal _resume;
    private readonly OfflineSyncOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<CatalogSyncJobExecutor> _logger;
    /// <summary>
    /// Unbounded, and the writer is never completed, so TryWrite in EnqueueSync always succeeds.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Allows one run at a time. Queued jobs, scheduled full syncs, deltas and probes all pass
    /// through this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogSyncJobExecutor(
        ICatalogSyncService sync,
        ICatalogStore store,
        IJobRegistry jobs,
        ICapabilityEventBus bus,
        IAgentIdentityStore identity,
        IAgentResumeSignal resume,
        IOptions<OfflineSyncOptions> options,
        TimeProvider clock,
        ILogger<CatalogSyncJobExecutor> logger)
    {
        _sync = sync;
        _store = store;
        _jobs = jobs;
        _bus = bus;
        _identity = identity;
        _resume = resume;
        _options = options.Value;
        _clock = clock;
        _logger = logger;
    }

    public void EnqueueSync(string jobId) => _queue.Writer.TryWrite(jobId);

    /// <summary>
    /// The queue and the schedule run side by side. The gate keeps their work from overlapping.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(RunQueueAsync(stoppingToken), RunScheduleAsync(stoppingToken));

    private async Task RunQueueAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var jobId in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                await RunJobAsync(jobId, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // apagado del worker
        }
    }

    private async Task RunScheduleAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("offline-sync: ciclo periódico desactivado (Agent:Sync:Enabled=false).");
            return;
        }

        var now = Now();
        var nextFull = now;
        // A full sync is due at once. The first delta waits one ChangeProbeSeconds.
        var nextDelta = now.AddSeconds(_options.ChangeProbeSeconds);
        var nextProbe = now;
        var offline = false;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // While the agent is not enrolled nothing runs. The loop only waits, at least 1 s
                // per pass, for the next deadline or a resume signal.
                if (_identity.IsEnrolled)
                {
                    now = Now();
                    // When offline, only the config probe runs, at most once per
                    // ReconnectProbeSeconds. A success clears offline, so a step already due can
                    // run in the same pass.
                    if (offline && now >= nextProbe)
                    {
                        nextProbe = now.AddSeconds(_options.ReconnectProbeSeconds);
                        offline = !await TryAsync("verificación de conexión", ct => _sync.ProbeDeviceConfigAsync(ct), stoppingToken);
                    }

                    if (!offline && now >= nextFull)
                    {
                        // A scheduled run creates its own job with no idempotency key.
                        var job = await _jobs.CreateAsync(Capability, "sync", null, cancellationToken: stoppingToken);
                        offline = !await RunJobAsync(job.JobId, stoppingToken);
                        // A failed run leaves nextFull due now, so the full sync repeats right
                        // after the first successful probe. For example, IntervalSeconds 900 after
                        // a success puts the next full sync 15 minutes out.
                        nextFull = Now().AddSeconds(offline ? 0 : _options.IntervalSeconds);
                        // A full sync restarts the delta and probe clocks as well.
                        nextDelta = Now().AddSeconds(_options.ChangeProbeSeconds);
                        nextProbe = Now().AddSeconds(_options.ReconnectProbeSeconds);
                    }
                    else if (!offline && now >= nextDelta)
                    {
                        // The next delta is set from the start of this pass before the delta runs,
                        // so a slow delta does not shift the cadence.
                        nextDelta = now.AddSeconds(_options.ChangeProbeSeconds);
                        offline = !await TryAsync("delta de productos", ct => _sync.SyncProductsDeltaAsync(ct), stoppingToken);
                        nextProbe = Now().AddSeconds(_options.ReconnectProbeSeconds);
                    }
                }

                // Offline, the loop waits only for the probe. Online, it waits for whichever of
                // the full sync and the delta comes first.
                var due = offline ? nextProbe : (nextFull < nextDelta ? nextFull : nextDelta);
                // The wait is held to at least 1 s even when a step is overdue, so a step that
                // keeps failing cannot spin the loop.
                var delay = due - Now();
                // Enrolment, a rotated credential or a changed operating mode wake the loop for a full sync now.
                if (await _resume.WaitAsync(delay > TimeSpan.FromSeconds(1) ? delay : TimeSpan.FromSeconds(1), stoppingToken))
                {
                    // A resume signal clears the offline state and makes a full sync due at once.
                    offline = false;
                    nextFull = Now();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // apagado del worker
        }
    }

    /// <summary>Runs one sync job to its end; true when it succeeded.</summary>
    private async Task<bool> RunJobAsync(string jobId, CancellationToken stoppingToken)
    {
        await _gate.WaitAsync(stoppingToken);
        try
        {
            // A job that cannot be claimed is not run and counts as not succeeded.
            if (!await _jobs.TryClaimRunningAsync(jobId, stoppingToken))
            {
                return false;
            }

            var startedAtUtc = Now();
            await _bus.PublishAsync(new CapabilityEvent(Capability, "started", null, jobId), stoppingToken);
            try
            {
                var result = await _sync.SyncAsync(
                    (progress, ct) => _bus.PublishAsync(new CapabilityEvent(Capability, "progress", progress, jobId), ct),
                    stoppingToken);

                _store.AppendSyncLog(jobId, startedAtUtc, Now(), SyncLogResults.Succeeded,
                    result.ProductsUpserted, result.ProductsDeactivated, result.Taxes, result.Units, null, null);
                // Once the sync has returned, the job is closed and announced even if shutdown has
                // started.
                await _jobs.UpdateAsync(jobId, JobState.Succeeded, result, null, CancellationToken.None);
                await _bus.PublishAsync(new CapabilityEvent(Capability, "succeeded", result, jobId), CancellationToken.None);
                return true;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Apagado a mitad de corrida: el job queda Running y el arranque siguiente lo cierra.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "offline-sync: el sync {JobId} falló", jobId);
                // Every other failure, including a cancellation that did not come from shutdown,
                // closes the job as Failed and retryable.
                var error = new CapabilityError(OfflineSyncErrors.SyncFailed, ex.Message, Retryable: true);
                _store.AppendSyncLog(jobId, startedAtUtc, Now(), SyncLogResults.Failed, 0, 0, 0, 0, error.Code, ex.Message);
                await _jobs.UpdateAsync(jobId, JobState.Failed, null, error, CancellationToken.None);
                await _bus.PublishAsync(new CapabilityEvent(Capability, "failed", error, jobId), CancellationToken.None);
                return false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> TryAsync<T>(string what, Func<CancellationToken, Task<T>> run, CancellationToken stoppingToken)
    {
        // Probes and deltas also wait for the gate, so they never overlap a job run.
        await _gate.WaitAsync(stoppingToken);
        try
        {
            // A failure while shutdown is under way is not caught and ends the schedule loop.
            await run(stoppingToken);
            return true;
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning("offline-sync: {What} falló ({Message}); sin conexión hasta la próxima verificación.", what, ex.Message);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Times are UTC from the injected TimeProvider. The schedule never reads the system clock
    /// directly.
    /// </summary>
    private DateTime Now() => _clock.GetUtcNow().UtcDateTime;
}
