using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Ports;

/// <summary>
/// Supplies eligible <see cref="Promotion"/> aggregates. The server adapter loads from EF's
/// <c>PromotionStore</c>; the offline adapter (`Valvatra.Promotions.Engine.Offline`) loads from
/// the local SQLite cache populated by the sync subsystem.
/// </summary>
public interface IPromotionSource
{
    Task<List<Promotion>> LoadEligibleAsync(int companyId, PromotionEligibilityQuery query, CancellationToken ct = default);
    /// <summary>
    /// No customer gating here, so hand-picked ids can return promotions gated to other customers.
    /// The customer-aware overload below falls back to this one unless an adapter overrides it.
    /// </summary>
    Task<List<Promotion>> LoadByIdsAsync(int companyId, IReadOnlyCollection<int> promotionIds, CancellationToken ct = default);

    /// <summary>
    /// Customer-aware id load. Adapter applies the same customer (CHAIN) /
    /// TRAFFIC (customer-less) gating as <see cref="LoadEligibleAsync"/>. Callers
    /// that hand-load candidate ids (cart engine's incentive loader) use this
    /// overload to avoid the cross-customer leak that <see cref="LoadByIdsAsync"/>
    /// allows. Defaults to the no-customer overload.
    /// </summary>
    Task<List<Promotion>> LoadByIdsAsync(
        int companyId,
        IReadOnlyCollection<int> promotionIds,
        int? customerId,
        CancellationToken ct = default)
        => LoadByIdsAsync(companyId, promotionIds, ct);
}
