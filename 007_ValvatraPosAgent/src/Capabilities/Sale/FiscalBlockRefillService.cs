using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Keeps the local fiscal block stocked: when fewer than FiscalBlockSize × RefillThresholdPercent
/// / 100 numbers remain, a block of FiscalBlockSize is reserved on the server, applied to the lease
/// (extending the active block when it continues it) and FiscalLeaseChanged is published.
/// Idle while the agent is not enrolled.
/// </summary>
public sealed class FiscalBlockRefillService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    private readonly IFiscalLeaseStore _lease;
    private readonly IFiscalBlockClient _client;
    private readonly IAgentIdentityStore _identity;
    private readonly ICapabilityEventBus _bus;
    private readonly IAgentResumeSignal _resume;
    private readonly OfflineSyncOptions _options;
    private readonly ILogger<FiscalBlockRefillService> _logger;

    public FiscalBlockRefillService(
        IFiscalLeaseStore lease,
        IFiscalBlockClient client,
        IAgentIdentityStore identity,
        ICapabilityEventBus bus,
        IAgentResumeSignal resume,
        IOptions<OfflineSyncOptions> options,
        ILogger<FiscalBlockRefillService> logger)
    {
        _lease = lease;
        _client = client;
        _identity = identity;
        _bus = bus;
        _resume = resume;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RefillIfLowAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "fiscal-block: fallo al reponer el bloque fiscal.");
            }

            await _resume.WaitAsync(Interval, stoppingToken);
        }
    }

    /// <summary>True when a block was reserved and applied.</summary>
    public async Task<bool> RefillIfLowAsync(CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
            return false;
        // With FiscalBlockSize 100 and RefillThresholdPercent 20, a refill starts when fewer than
        // 20 numbers remain. The division is integer: size 50 at 15 percent gives 750 / 100 = 7.
        // With no block, Remaining is 0, so any positive threshold triggers a reserve.
        if (_lease.Remaining() >= _options.FiscalBlockSize * _options.RefillThresholdPercent / 100)
            return false;

        var block = await _client.ReserveAsync(_options.FiscalBlockSize, cancellationToken);
        // A null block means nothing was reserved, and the next round tries again.
        if (block is null)
            return false;

        var config = new FiscalLeaseConfig(
            block.TransactionTypeCode, block.Establishment, block.EmissionPoint, block.Ruc, block.Ambiente,
            block.CodigoNumerico, block.TipoEmision, block.CodDoc, block.AccessKeySource);
        // Extending keeps the cursor and the unused numbers. Otherwise ApplyBlock replaces the
        // lease and whatever was left of the old block is dropped.
        if (!_lease.TryExtendBlock(config, block.BlockStart, block.BlockEnd))
            _lease.ApplyBlock(config, block.BlockStart, block.BlockEnd);

        _logger.LogInformation("fiscal-block: bloque {Start}-{End} reservado ({Establishment}-{EmissionPoint}).",
            block.BlockStart, block.BlockEnd, block.Establishment, block.EmissionPoint);
        // The event is published only after the lease has been stored.
        await _bus.PublishAsync(OfflineSyncStateEvents.FiscalLeaseChanged(), cancellationToken);
        return true;
    }
}
