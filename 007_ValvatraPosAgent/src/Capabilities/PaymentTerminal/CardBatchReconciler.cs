using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Reconciliador de lotes (<c>PaymentTerminal:BatchReconciler</c>): cada <c>IntervalSeconds</c>
/// vuelve a cerrar los lotes que quedaron PENDING_SETTLE en terminales que admiten cierre
/// desatendido. Los demás esperan a la apertura de caja (initBatch).
/// </summary>
public sealed class CardBatchReconciler(
    ICardBatchService batches,
    ICardPaymentTerminal terminal,
    IOptions<PaymentTerminalOptions> options,
    ILogger<CardBatchReconciler> logger,
    ICardTerminalDeviceRegistry? registry = null) : BackgroundService
{
    private readonly PaymentTerminalOptions.BatchReconcilerOptions _options = options.Value.BatchReconciler;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled) return;

        // PeriodicTimer rejects a zero or negative period, so the interval is floored at one
        // second. The first pass runs one interval after start, not at start.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // An exception from ListPendingAsync is outside the per-batch try, so it ends
            // ExecuteAsync.
            foreach (var pending in await batches.ListPendingAsync(stoppingToken))
            {
                try
                {
                    // Without a registry, every pending batch goes to the single injected
                    // terminal.
                    var device = registry is null ? terminal : registry.Resolve(pending.Mid, pending.Tid);
                    if (!device.AllowsUnattendedBatchClose) continue;
                    var result = await batches.SettleAsync(pending.Mid, pending.Tid, simulate: false, confirmed: false, stoppingToken);
                    logger.LogInformation("[BATCH] Lote pendiente {Lote} de {Mid}/{Tid}: {Outcome}.",
                        pending.CurrentLote, pending.Mid, pending.Tid, result.Outcome);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed batch is logged and the loop moves on; it is retried on the next
                    // tick.
                    logger.LogWarning(ex, "[BATCH] No se pudo cerrar el lote pendiente de {Mid}/{Tid}; se reintenta.", pending.Mid, pending.Tid);
                }
            }
        }
    }
}
