namespace Valvatra.Promotions.Engine.Ports;

/// <summary>
/// Resolves effective unit prices for simulation — the engine's port to price
/// data it owns (B4g.3). Precedence (Pillar 3): CUSTOMER_OVERRIDE →
/// PRICE_LIST → PRODUCT_SALE_PRICE. Semantics match retail_backend's
/// GetProductPricesAsync batch query: the single customer price FILLS THE
/// GAP of multi-UOM siblings (only when siblings exist) and is REPLACED by
/// an exact customer/UOM price once that price source resolved the product.
/// Products absent from ANY consulted source are NOT in the result — callers
/// must treat this as "source unavailable" and fail open, never as a price
/// of zero.
/// uomByProduct: the ticket's requested UOM per product (null or missing
/// entry → base UOM). Used to overlay exact customer/UOM pricing.
/// </summary>
public interface IPriceSource
{
    /// <summary>
    /// Missing keys mean the price is unknown, not zero; callers must fail open for those products.
    /// </summary>
    Task<Dictionary<int, ResolvedPrice>> ResolveAsync(
        int companyId,
        int operationPointId,
        int? customerId,
        int? customerTypeId,
        DateOnly transactionDate,
        IReadOnlyList<int> productIds,
        IReadOnlyDictionary<int, int>? uomByProduct = null,
        CancellationToken ct = default);
}
