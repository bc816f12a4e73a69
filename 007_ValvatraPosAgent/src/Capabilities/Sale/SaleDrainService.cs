using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Sends the drainable sales to the back office, oldest first, one pass at a time (persist-sale
/// fires a pass after every sale, the drain loop and drain-now run theirs; they queue on the gate).
/// Success marks the sale drained and prints the lot dispatch the server answered with;
/// a transient failure counts an attempt; a permanent one dead-letters the sale; Forbidden leaves
/// it as it was. A sale whose customer is still provisional (negative id) waits until the
/// customer drain maps it to the real one.
/// </summary>
public sealed class SaleDrainService : ISaleDrainService
{
    private readonly ISaleStore _store;
    private readonly ISaleDrainClient _client;
    private readonly IOfflineReceiptService _receipts;
    private readonly IAgentIdentityStore _identity;
    private readonly TimeProvider _clock;
    private readonly ILogger<SaleDrainService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SaleDrainService(
        ISaleStore store,
        ISaleDrainClient client,
        IOfflineReceiptService receipts,
        IAgentIdentityStore identity,
        TimeProvider clock,
        ILogger<SaleDrainService> logger)
    {
        _store = store;
        _client = client;
        _receipts = receipts;
        _identity = identity;
        _clock = clock;
        _logger = logger;
    }

    public async Task DrainPendingAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!_identity.IsEnrolled)
                return;

            foreach (var sale in _store.GetDrainable())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (SalePayloadCustomer.ReadCustomerId(sale.PayloadJson) is < 0)
                    continue;

                var result = await _client.DrainSaleAsync(sale.PayloadJson, cancellationToken);
                switch (result.Outcome)
                {
                    case SaleDrainOutcome.Success:
                        _store.MarkDrained(sale.ClientReference, _clock.GetUtcNow().UtcDateTime);
                        if (result.LotDispatch is { } dispatch)
                            await _receipts.TryPrintLotDispatchAsync(dispatch.Model, dispatch.Options.PaperWidthMm, cancellationToken);
                        break;
                    case SaleDrainOutcome.TransientFailure:
                        _store.MarkAttempt(sale.ClientReference, "Fallo transitorio al enviar la venta; se reintenta.");
                        break;
                    case SaleDrainOutcome.PermanentFailure:
                        _store.MarkDeadLettered(sale.ClientReference, "El servidor rechazó la venta.", _clock.GetUtcNow().UtcDateTime);
                        _logger.LogWarning("sale-drain: venta {ClientReference} rechazada por el servidor (dead-letter).", sale.ClientReference);
                        break;
                    case SaleDrainOutcome.Forbidden:
                        break;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
