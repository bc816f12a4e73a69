/*
 * Defines the promotion record and the string code sets that its fields are checked against.
 * Promotion holds the header settings: type, scope, validity window, usage caps, sponsor coverage,
 * refund policy and approval audit. It also owns its child configurations and collections, which
 * PromotionEligibility.IsEligible reads directly. Each code class pairs string constants with a
 * read-only set built on ordinal comparison, so membership tests are case-sensitive and "approved"
 * is not in PromotionStatuses.All. Status and the type fields are plain strings, so nothing in the
 * record itself keeps them inside those sets.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class Promotion
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public string PromotionName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string PromotionType { get; set; } = string.Empty;
    public string ScopeType { get; set; } = string.Empty;
    /// <summary>
    /// New instances start at priority 100 and exclusive; values assigned after construction
    /// replace these defaults.
    /// </summary>
    public short Priority { get; set; } = 100;
    public bool IsExclusive { get; set; } = true;

    // Combo: quantity pricing
    public short? BuyQuantity { get; set; }
    /// <summary>
    /// These are nullable with no defaults, so a promotion built in code leaves them null until
    /// they are set.
    /// </summary>
    public short? GetQuantity { get; set; }
    public decimal? QuantityDiscountValue { get; set; }

    public DateOnly ValidFrom { get; set; }
    /// <summary>
    /// A null ValidTo leaves the range open-ended. IsEligible treats both date bounds as inclusive,
    /// so a transaction dated on ValidTo still qualifies.
    /// </summary>
    public DateOnly? ValidTo { get; set; }
    /// <summary>
    /// IsEligible compares each time bound against the transaction time only when it is set, and
    /// each bound is inclusive.
    /// </summary>
    public TimeOnly? ValidTimeFrom { get; set; }
    public TimeOnly? ValidTimeTo { get; set; }
    /// <summary>
    /// IsEligible passes the whole promotion to PromotionValidity.DayOfWeekMatches rather than
    /// reading this string itself.
    /// </summary>
    public string? ValidDaysOfWeek { get; set; }
    /// <summary>
    /// When set, the eligibility query must list this segment id among its customer segment ids, or
    /// the promotion is rejected.
    /// </summary>
    public int? CustomerSegmentId { get; set; }
    /// <summary>
    /// A null cap means no total limit in IsEligible. With MaxUsesTotal 100, the promotion stops
    /// being eligible once UsesCount reaches 100, not after it passes it.
    /// </summary>
    public int? MaxUsesTotal { get; set; }
    public int? MaxUsesPerCustomer { get; set; }
    public int UsesCount { get; set; }
    public decimal? MinPurchaseAmount { get; set; }
    public bool RequiresCustomer { get; set; }
    public bool UsesScale { get; set; }
    public string? ScaleType { get; set; }
    public string? ScaleAccumulationMode { get; set; }

    // Sponsor coverage
    public int? SponsorSupplierId { get; set; }
    public string? SponsorSupplierName { get; set; }
    public string? SponsorCoverageType { get; set; }
    public decimal? SponsorCoverageValue { get; set; }
    public string? SponsorSettlementMethod { get; set; }

    public string? CustomerDateTrigger { get; set; }
    public string? DateWindowType { get; set; }
    public int? DateWindowDaysBefore { get; set; }
    public int? DateWindowDaysAfter { get; set; }

    // Refund policy
    public string? RefundPolicy { get; set; }
    public string? RefundCalculationBase { get; set; }
    public decimal? RefundPercent { get; set; }
    public int? RefundMaxDays { get; set; }

    public bool IsActive { get; set; }
    /// <summary>
    /// Starts as the same text as PromotionStatuses.Draft. IsEligible accepts only an exact ordinal
    /// match of Approved, so IsActive being true is not enough on its own.
    /// </summary>
    public string Status { get; set; } = "DRAFT";
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    // Approval / rejection / voiding / cancelling audit
    public string? SubmittedBy { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? RejectedBy { get; set; }
    public DateTime? RejectedAt { get; set; }
    public string? VoidedBy { get; set; }
    public DateTime? VoidedAt { get; set; }
    public string? CancelledBy { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? LastReviewComment { get; set; }
    public string? LastRejectionReason { get; set; }
    public string? LastVoidReason { get; set; }
    public string? LastCancellationReason { get; set; }

    // Child entities
    public PromotionCouponConfig? CouponConfig { get; set; }
    public PromotionAccumulation? AccumulationConfig { get; set; }
    public PromotionReward? RewardConfig { get; set; }
    public PromotionCombo? Combo { get; set; }

    /// <summary>
    /// NotMapped tells Entity Framework Core not to persist or load this property with the
    /// promotion row, so it holds a value only when code assigns one.
    /// </summary>
    [NotMapped] public PromotionLoyaltyConfig? LoyaltyConfig { get; set; }

    /// <summary>
    /// Initialised to empty lists so IsEligible can read Count without a null check. An empty
    /// OperationPoints or PaymentMethods list places no restriction on the transaction.
    /// </summary>
    public ICollection<PromotionScope>        Scopes          { get; set; } = new List<PromotionScope>();
    public ICollection<PromotionExclusion>    Exclusions      { get; set; } = new List<PromotionExclusion>();
    public ICollection<PromotionOperationPoint> OperationPoints { get; set; } = new List<PromotionOperationPoint>();
    public ICollection<PromotionPaymentMethod>  PaymentMethods  { get; set; } = new List<PromotionPaymentMethod>();
    public ICollection<PromotionBenefitScope>   BenefitScopes   { get; set; } = new List<PromotionBenefitScope>();
    public ICollection<PromotionScale>          Scales          { get; set; } = new List<PromotionScale>();
}

public static class PromotionStatuses
{
    public const string Draft      = "DRAFT";
    public const string Submitted  = "SUBMITTED";
    public const string Approved   = "APPROVED";
    public const string Rejected   = "REJECTED";
    public const string Voided     = "VOIDED";
    public const string Cancelled  = "CANCELLED";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Draft, Submitted, Approved, Rejected, Voided, Cancelled,
        };

    /// <summary>
    /// Approved and Submitted belong to neither Terminal nor Editable, so code that tests only
    /// these two sets treats them as neither final nor editable.
    /// </summary>
    public static readonly IReadOnlySet<string> Terminal =
        new HashSet<string>(StringComparer.Ordinal) { Rejected, Voided, Cancelled };

    /// <summary>
    /// Only Draft is editable, which matches the default Status of a new Promotion.
    /// </summary>
    public static readonly IReadOnlySet<string> Editable =
        new HashSet<string>(StringComparer.Ordinal) { Draft };
}

public static class PromotionTypes
{
    public const string PercentDiscount    = "PERCENT_DISCOUNT";
    public const string QuantityOffer      = "QUANTITY_OFFER";
    public const string Scale              = "SCALE";
    public const string Combo              = "COMBO";
    public const string CouponDiscount     = "COUPON_DISCOUNT";
    public const string CouponRaffle       = "COUPON_RAFFLE";
    public const string Accumulation       = "ACCUMULATION";
    public const string PurchaseReward     = "PURCHASE_REWARD";
    public const string LoyaltyMultiplier  = "LOYALTY_MULTIPLIER";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            PercentDiscount, QuantityOffer, Scale, Combo,
            CouponDiscount, CouponRaffle, Accumulation, PurchaseReward, LoyaltyMultiplier,
        };

    /// <summary>
    /// Subset of All holding the two promotion-level coupon codes; they differ from the DISCOUNT
    /// and RAFFLE codes used by CouponConfigTypes.
    /// </summary>
    public static readonly IReadOnlySet<string> Coupon =
        new HashSet<string>(StringComparer.Ordinal) { CouponDiscount, CouponRaffle };
}

/// <summary>
/// Sponsor coverage modes.
/// </summary>
public static class PromotionSponsorCoverageTypes
{
    public const string Percent     = "PERCENT";
    public const string FixedAmount = "FIXED_AMOUNT";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Percent, FixedAmount };
}

/// <summary>
/// Settlement methods for sponsor coverage.
/// </summary>
public static class PromotionSponsorSettlementMethods
{
    public const string CreditNote      = "CREDIT_NOTE";
    public const string NextPoDiscount  = "NEXT_PO_DISCOUNT";
    public const string Deposit         = "DEPOSIT";

    /// <summary>
    /// NextPoDiscount is stored as NEXT_PO_DISCOUNT; comparisons against SponsorSettlementMethod
    /// must use that exact upper-case text.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            CreditNote, NextPoDiscount, Deposit,
        };
}
