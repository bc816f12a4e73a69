namespace Valvatra.Promotions.Engine.Ports;

/// <summary>
/// Runtime conditions an <see cref="IPromotionSource"/> adapter uses to filter its underlying
/// store down to the set of promotions worth evaluating against the current ticket. The contract
/// stays identical across server (EF) and offline (SQLite) sources — the adapter is the only
/// place that knows about storage shapes.
/// </summary>
public record PromotionEligibilityQuery
{
    /// <summary>Required — primary eligibility filter on every backend.</summary>
    public required int OperationPointId { get; init; }

    /// <summary>
    /// Customer segments the current customer belongs to.
    /// Adapter filters: promotion is eligible when no segment row exists OR the intersection
    /// of this list with {promotion-target segments} is non-empty.
    /// </summary>
    public IReadOnlyList<int> CustomerSegmentIds { get; init; }

    /// <summary>Used to expand <see cref="CustomerSegmentIds"/> consumers — null when no customer linked.</summary>
    public int? CustomerId { get; init; }

    /// <summary>Sale date — promotions whose Start/End window doesn't contain this are off the table.</summary>
    public required DateOnly TransactionDate { get; init; }

    /// <summary>Sale time — only consumed by adapters that need it for date-trigger horizon checks.</summary>
    public required TimeOnly TransactionTime { get; init; }

    /// <summary>The payment method the operator selected, if any. True-given (not just candidates) — adapters may filter on it once known.</summary>
    public int? PaymentMethodId { get; init; }

    /// <summary>Detected card brand on the buyer's tarjeta, for ConfigJson.IncludedCardBrandIds.</summary>
    public int? CardBrandId { get; init; }

    /// <summary>Detected issuer for ConfigJson.IncludedCardBankIds.</summary>
    public int? BankId { get; init; }

    /// <summary>Selected deferred plan id, if any.</summary>
    public int? DeferredPlanId { get; init; }

    /// <summary>
    /// Every payment-method id that could plausibly execute on this ticket
    /// — adapter sorts promotions into the
    /// per-method bucket so the UI can show discounts under the right tab.
    /// </summary>
    public IReadOnlyList<int> CandidatePaymentMethodIds { get; init; }

    /// <summary>Soft toggle — designers can preview draft promotions without making them live.</summary>
    public bool IncludeDraftPromotions { get; init; }
}
