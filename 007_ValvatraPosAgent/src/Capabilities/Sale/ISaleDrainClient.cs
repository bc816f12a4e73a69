namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Forwards one queued POS sale to the back-office so it can take inventory stock (design.md — "whenever the POS is online it drains the queue, each drained sale POSTed to the back-office"). The capability boundary the sale-drain runs against: the concrete <see cref="SaleDrainClient"/> calls <c>POST /api/sales</c> on the catalog service, while tests drive the drain through a recording fake.</summary>
public interface ISaleDrainClient
{
    /// <summary>POSTs one queued POS sale's JSON to the back-office so it can take inventory stock, reporting the outcome so the drain task can apply the drain-then-delete and quarantine policies without parsing HTTP itself. The agent itself doing the call eliminates the browser CORS preflight the very first pilot store hit on the same endpoint.</summary>
    /// <param name="payloadJson">The exact JSON body the POS queued for a sale (<c>POST /api/pos/sales</c> on the offline-POS service and <c>POST /api/sales</c> on the back-office use the same body shape), forwarded as-is so the back-office receives the identical payload.</param>
    Task<SaleDrainResult> DrainSaleAsync(string payloadJson, CancellationToken cancellationToken = default);
}
