using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Informa al servidor (card-charges/without-sale) cada cobro que pasó el umbral de huérfano
/// (<c>Reconciler:OrphanThresholdSeconds</c>) sin una venta que lo consuma; un informe aceptado se
/// marca y no se repite, uno rechazado queda pendiente para el ciclo siguiente
/// (<c>Reconciler:IntervalSeconds</c>).
/// </summary>
public sealed class CardChargeReportWorker(
    IJobRegistry jobs,
    ICardChargeReportClient client,
    ICardBatchService batches,
    IOptions<PaymentTerminalOptions> options,
    ILogger<CardChargeReportWorker> logger) : BackgroundService
{
    private readonly PaymentTerminalOptions.ReconcilerOptions _options = options.Value.Reconciler;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled) return;

        // Floored at one second for the same reason as the batch reconciler.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // An exception on any row stops the remaining rows for this cycle; unmarked rows come
            // back on the next tick.
            try
            {
                await ReportPendingAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "[payment-terminal] no se pudieron informar los cobros sin venta; se reintenta.");
            }
        }
    }

    private async Task ReportPendingAsync(CancellationToken cancellationToken)
    {
        // Only charges created before now minus the threshold are taken. With 300 seconds, that
        // means charges older than five minutes.
        var rows = await jobs.GetChargesPendingReportAsync(
            DateTime.UtcNow.AddSeconds(-_options.OrphanThresholdSeconds), cancellationToken);
        foreach (var row in rows)
        {
            // Without both MID and TID, no open batch is looked up and openLote stays null.
            var openLote = string.IsNullOrEmpty(row.Mid) || string.IsNullOrEmpty(row.Tid)
                ? null
                : await batches.GetOpenLoteAsync(row.Mid, row.Tid, cancellationToken);
            // The batch counts as settled only when the row has a batch and the open batch is
            // higher: 12 against 13 is settled, while 12 against 12 or against null is not.
            var report = new CardChargeWithoutSaleReport(
                row.JobId, row.Mid, row.Tid, row.Amount, row.AuthorizationCode, row.ReferenceNumber,
                row.TerminalBatchNumber, BatchSettled: row.Lote is { } lote && openLote > lote,
                row.CardMaskedPan, row.CardBrandName, row.CreatedAtUtc, MessageResponseCode: row.ResponseCode);
            // Only an accepted report is marked, so a rejected one is sent again next cycle.
            if (await client.ReportAsync(report, cancellationToken))
            {
                await jobs.MarkChargeReportedAsync(row.JobId, cancellationToken);
            }
        }
    }
}
