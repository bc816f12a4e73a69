using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Reconciliador de cobros huérfanos (<c>PaymentTerminal:Reconciler</c>): al arrancar precalienta
/// los PinPads del registro y, cada <c>IntervalSeconds</c> (la primera vez enseguida, para los
/// huérfanos de un reinicio), da por interrumpidos los jobs que no son cobros y dejaron de avanzar,
/// y resuelve los cobros de desenlace incierto (timeout, error de proceso, interrumpidos) sin
/// compensar: los compensa donde el terminal admite compensación desatendida; si no, los deja
/// ORPHAN_NEEDS_VOID para la anulación atendida (pendingCharges).
/// </summary>
public sealed class CardChargeReconciler(
    IJobRegistry jobs,
    ICompensationService compensation,
    ICardPaymentTerminal terminal,
    IOptions<PaymentTerminalOptions> options,
    ILogger<CardChargeReconciler> logger,
    ICardTerminalDeviceRegistry? registry = null) : BackgroundService
{
    private static readonly string[] UncertainCodes =
        [PaymentTerminalErrors.Timeout, PaymentTerminalErrors.ProcessError, PaymentTerminalErrors.Interrupted];

    private readonly PaymentTerminalOptions.ReconcilerOptions _options = options.Value.Reconciler;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        registry?.WarmUp();
        if (!_options.Enabled) return;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds)));
        do
        {
            try
            {
                await RunOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "[payment-terminal] el ciclo del reconciliador falló; se reintenta en el siguiente.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    internal async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        var reclaimed = await jobs.ReclaimStaleRunningAsync(
            DateTime.UtcNow.AddSeconds(-_options.OrphanThresholdSeconds), cancellationToken);
        if (reclaimed > 0)
        {
            logger.LogWarning("[payment-terminal] {Count} operación(es) sin avance dadas por interrumpidas.", reclaimed);
        }

        foreach (var charge in await jobs.GetUncompensatedFailedChargesAsync(cancellationToken))
        {
            if (!UncertainCodes.Contains(charge.Error?.Code)) continue;

            if (!AllowsUnattendedCompensation(charge.Mid, charge.Tid))
            {
                await jobs.MarkCompensatedAsync(charge.JobId, "ORPHAN_NEEDS_VOID", cancellationToken);
                logger.LogWarning("[payment-terminal] cobro incierto {JobId} marcado ORPHAN_NEEDS_VOID (anulación atendida).", charge.JobId);
                continue;
            }

            // La compensación va por el mismo terminal (real o simulado) que el pedido del cobro.
            var simulate = await jobs.IsSimulatedChargeAsync(charge.JobId, cancellationToken);
            var result = await compensation.CompensateAsync(charge, CompensationIntent.Fortuitous, simulate, cancellationToken);
            logger.LogInformation("[payment-terminal] cobro incierto {JobId}: compensación {Outcome}.", charge.JobId, result.Outcome);
        }
    }

    private bool AllowsUnattendedCompensation(string? mid, string? tid)
    {
        if (registry is null) return terminal.AllowsUnattendedCompensation;
        try
        {
            return registry.Resolve(mid, tid).AllowsUnattendedCompensation;
        }
        catch (CapabilityException)
        {
            // Un terminal que ya no está configurado no se toca sin operador.
            return false;
        }
    }
}
