using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Resultado de un cierre de lote: <c>Outcome</c> es settled, recently_settled,
/// confirmation_required o failed; <c>UnresolvedCharges</c> son los cobros sin resolver del lote.
/// </summary>
public sealed record CardBatchSettleResult(
    string Outcome,
    long Lote,
    string? ResponseCode,
    string? Message,
    IReadOnlyList<OrphanChargeRow> UnresolvedCharges);

public sealed partial class CardBatchService
{
    /// <summary>
    /// Cierra el lote abierto del terminal. Con cobros sin resolver en el lote exige
    /// <paramref name="confirmed"/>; aprobado, abre el lote siguiente y marca esos cobros
    /// SETTLED_NO_DOC; si no, el lote queda PENDING_SETTLE para el reconciliador. Simulado, no
    /// escribe nada.
    /// </summary>
    public async Task<CardBatchSettleResult> SettleAsync(
        string mid, string tid, bool simulate, bool confirmed = false, CancellationToken cancellationToken = default)
    {
        ICardPaymentTerminal terminal = ResolveTerminal(mid, tid)
            ?? throw new CapabilityException(PaymentTerminalErrors.DeviceNotFound,
                $"No hay un PinPad configurado para {mid}/{tid}.");

        SemaphoreSlim gate = GateFor(mid, tid);
        await gate.WaitAsync(cancellationToken);
        try
        {
            CardBatchState? state = await _store.GetAsync(mid, tid, cancellationToken);
            long lote = state?.CurrentLote ?? FirstLote;

            // Dos cierres seguidos (el operador y el reconciliador) no cierran dos lotes.
            if (state is { Status: CardBatchStatuses.Open, LastSettledAtUtc: { } last }
                && DateTime.UtcNow - last < TimeSpan.FromSeconds(_options.SettleDedupSeconds))
            {
                return new CardBatchSettleResult("recently_settled", lote - 1, null,
                    "El lote se cerró hace un momento.", Array.Empty<OrphanChargeRow>());
            }

            IReadOnlyList<OrphanChargeRow> unresolved = await UnresolvedChargesAsync(mid, tid, lote, cancellationToken);
            if (unresolved.Count > 0 && !confirmed)
            {
                return new CardBatchSettleResult("confirmation_required", lote, null,
                    "Hay cobros sin resolver en el lote: confirme el cierre para liquidarlos sin documento.", unresolved);
            }

            BatchControlResult result = await terminal.BatchControlAsync(
                new BatchControlRequest(mid, tid, lote.ToString(System.Globalization.CultureInfo.InvariantCulture), simulate, confirmed),
                cancellationToken);

            // Un cierre simulado no toca el lote real ni sus cobros.
            if (simulate)
            {
                return new CardBatchSettleResult(result.Outcome == CardOutcome.Approved ? "settled" : "failed",
                    lote, result.ResponseCode, result.ResponseMessage, unresolved);
            }

            if (result.Outcome != CardOutcome.Approved)
            {
                await _store.UpsertAsync(mid, tid, lote, CardBatchStatuses.PendingSettle, state?.LastSettledAtUtc, CancellationToken.None);
                _logger.LogWarning("[BATCH] Cierre del lote {Lote} de {Mid}/{Tid} no aprobado ({Code}); queda pendiente.",
                    lote, mid, tid, result.ResponseCode);
                return new CardBatchSettleResult("failed", lote, result.ResponseCode, result.ResponseMessage, unresolved);
            }

            await _store.UpsertAsync(mid, tid, lote + 1, CardBatchStatuses.Open, DateTime.UtcNow, CancellationToken.None);
            await MarkSettledWithoutDocumentAsync(unresolved, CancellationToken.None);
            _logger.LogInformation("[BATCH] Lote {Lote} de {Mid}/{Tid} cerrado; abierto el {Next}.", lote, mid, tid, lote + 1);
            return new CardBatchSettleResult("settled", lote, result.ResponseCode, result.ResponseMessage, unresolved);
        }
        finally
        {
            gate.Release();
        }
    }
}
