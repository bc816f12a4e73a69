/*
 * Response shapes for the simulate endpoints, holding no logic: SimulateResponse reports one
 * ticket's base prices, the chosen benefit option and its alternatives, near-miss hints, rewards,
 * coupons, per-line results and totals, while PerPaymentMethodSimulateResponse reports per-product
 * discounts, keyed by product id, for the base case and for each payment method. Every collection
 * defaults to an empty list and Totals and Metadata default to new objects, so only members typed
 * as nullable can be null. LineDiscountDto has the same fields as the LineDiscount records that
 * evaluators such as ScaleEvaluator build.
 */
namespace Valvatra.Promotions.Engine.Contracts;

public class SimulateResponse
{
    public List<BasePriceDto> BasePrices { get; set; } = [];
    /// <summary>
    /// Nullable, unlike the lists and objects around it, so readers must check it before reading
    /// its TotalDiscount or Benefits.
    /// </summary>
    public BenefitOptionDto? BestOption { get; set; }
    public List<BenefitOptionDto> Alternatives { get; set; } = [];
    /// <summary>
    /// SCALE and CROSSED hints are not produced when the request sets IncludeNearMisses to false.
    /// </summary>
    public List<NearMissHintDto> NearMisses { get; set; } = [];
    public List<RewardLineDto> Rewards { get; set; } = [];
    public List<CouponGeneratedDto> Coupons { get; set; } = [];
    /// <summary>
    /// Also empty under IncludeNearMisses false, so a populated list needs a run with near-miss
    /// detection enabled.
    /// </summary>
    public List<AccumulationProgressDto> Accumulations { get; set; } = [];
    public List<LineResultDto> LineResults { get; set; } = [];
    /// <summary>
    /// Starts as a zero-valued object, so Subtotal, TotalDiscount, Total and DiscountPct read 0
    /// when nothing sets them.
    /// </summary>
    public SimulationTotalsDto Totals { get; set; } = new();
    public SimulationMetadataDto Metadata { get; set; } = new();
    public List<MatchedCustomerSegmentDto> MatchedCustomerSegments { get; set; } = [];
    public List<string> MatchedDateTriggers { get; set; } = [];

    // Echo of the coupons the engine accepted in this response (1:1 with request.RedeemedCoupons
    // that resolved to a known promotion). Includes the descriptive names the POS surfaces.
    public List<RedeemedCouponResultDto> RedeemedCoupons { get; set; } = [];

    // VALVATRA loyalty intent for the ticket's lines (flag-gated; empty when disabled).
    // echo-only — the engine never sees points or balances, it only reports
    // WHICH lines participate and the points multiplier in effect.
    public List<LoyaltyAccrualLineDto> LoyaltyAccrualLines { get; set; } = [];
    public List<LoyaltyAccrualBonusDto> LoyaltyAccrualBonuses { get; set; } = [];
}

public class LoyaltyAccrualLineDto
{
    public int ProductId { get; set; }
    public int LoyaltyProgramId { get; set; }
    public int PromotionId { get; set; }
    public decimal Multiplier { get; set; }
}

public class LoyaltyAccrualBonusDto
{
    public int PromotionId { get; set; }
    public int LoyaltyProgramId { get; set; }
    public int BonusPoints { get; set; }
}

/// <summary>
/// OptionType is a free string; TotalDiscount and DiscountPct describe the option as a whole, while
/// each AppliedBenefitDto in Benefits keeps its own amounts.
/// </summary>
public class BenefitOptionDto
{
    public string OptionType { get; set; } = string.Empty;
    public decimal TotalDiscount { get; set; }
    public decimal DiscountPct { get; set; }
    public List<AppliedBenefitDto> Benefits { get; set; } = [];
}

/// <summary>
/// The first six fields carry the promotion attributes that ScaleEvaluator's CreateBaseResult
/// copies from Promotion into its BenefitResult.
/// </summary>
public class AppliedBenefitDto
{
    public int PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public string PromotionName { get; set; } = string.Empty;
    public string PromotionType { get; set; } = string.Empty;
    public short Priority { get; set; }
    public bool IsExclusive { get; set; }
    /// <summary>
    /// In ScaleEvaluator the matching BenefitResult.TotalDiscount is the running sum of every
    /// affected line's TotalDiscount.
    /// </summary>
    public decimal TotalDiscount { get; set; }
    public decimal DiscountPct { get; set; }
    public List<LineDiscountDto> LineDiscounts { get; set; } = [];

    // Synthetic COMBO mode only — null for FIXED/DYNAMIC.
    public string? ComboBarcode { get; set; }
    public string? ComboDisplayName { get; set; }
    public decimal? ComboFixedPrice { get; set; }
    public List<ComboComponentDto>? ComboComponents { get; set; }

    // Multiple-applications fields — null when the fired combo emits a single unit.
    public int? ComboUnitCount { get; set; }
    public decimal? ComboUnitPrice { get; set; }
    public decimal? ComboTotal { get; set; }
    public List<int>? ComboConsolidatedProductIds { get; set; }
}

public class ComboComponentDto
{
    public int ProductId { get; set; }
    public decimal RequiredQuantity { get; set; }
}

/// <summary>
/// For a SCALE FIXED_AMOUNT bracket of 25 over matched lines worth 100 and 200, ScaleEvaluator
/// gives the first line round(25 × 100/300) = 8.33 and the last line the residual 16.67, each
/// capped at its own subtotal, with DiscountPerUnit = TotalDiscount / quantity.
/// </summary>
public class LineDiscountDto
{
    public int ProductId { get; set; }
    public decimal OriginalQuantity { get; set; }
    /// <summary>
    /// ScaleEvaluator sets AffectedQuantity equal to OriginalQuantity, the full line quantity, in
    /// every branch.
    /// </summary>
    public decimal AffectedQuantity { get; set; }
    /// <summary>
    /// For a per-line FIXED_AMOUNT bracket the fixed value is a whole-line discount, so
    /// ScaleEvaluator derives the per-unit figure back from it: 10 off a 4-unit line worth at least
    /// 10 gives 2.5 per unit.
    /// </summary>
    public decimal DiscountPerUnit { get; set; }
    public decimal TotalDiscount { get; set; }
    /// <summary>
    /// ScaleEvaluator copies the bracket's DiscountType here and writes PERCENT when the bracket
    /// has none in the per-unit branches.
    /// </summary>
    public string DiscountType { get; set; } = string.Empty;
}

public class CouponGeneratedDto
{
    public int PromotionId { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public string CouponType { get; set; } = string.Empty;
    public string CouponPrefix { get; set; } = string.Empty;
    // Per-action code model (PendingCoupons v2):
    //   PromotionCode = per-action authoritative code (C2.1b) — "PROMO-CUP"
    //     in MASTER_CODE mode (controller code, PromotionCode.Description),
    //     or the BaseTemplate with X's filled in GENERIC_TEMPLATE mode.
    //   Description = promotion description (parent row only). NEVER the code.
    public string? PromotionCode { get; set; }
    public string? Description { get; set; }
    public int CouponCount { get; set; }
    public int ExpirationDays { get; set; }
    public List<CouponBenefitDetailDto> BenefitDetails { get; set; } = [];
}

public class CouponBenefitDetailDto
{
    public string BenefitScopeType { get; set; } = string.Empty;
    public string? EntityName { get; set; }
    public string DiscountType { get; set; } = string.Empty;
    public decimal DiscountValue { get; set; }
}

public class RedeemedCouponResultDto
{
    public string CouponCode { get; set; } = string.Empty;
    public int PromotionId { get; set; }
    public string? PromotionName { get; set; }
    public bool Applied { get; set; }
    public decimal DiscountAmount { get; set; }
}

public class AccumulationProgressDto
{
    public int PromotionId { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public string TrackingMetric { get; set; } = string.Empty;
    public decimal GoalValue { get; set; }
    public decimal TicketContribution { get; set; }
    public int WindowDays { get; set; }
    public decimal ProgressPct { get; set; }
}

public class LineResultDto
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal BasePrice { get; set; }
    public decimal TotalDiscountAmount { get; set; }
    public decimal FinalPrice { get; set; }
    public decimal DiscountPct { get; set; }
    public List<LinePromotionContributionDto> Contributions { get; set; } = [];
}

public class SimulationTotalsDto
{
    public decimal Subtotal { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal Total { get; set; }
    public decimal DiscountPct { get; set; }
}

public class SimulationMetadataDto
{
    public int PromotionsEvaluated { get; set; }
    public int PromotionsApplied { get; set; }
    public long ProcessingTimeMs { get; set; }
}

// Response of POST /simulate/per-payment-method. Bundles per product the
// BASE discount (no payment method context) plus one entry per viable POS
// payment method. Consumers reconcile via best-of(base, applied_method).
public class PerPaymentMethodSimulateResponse
{
    /// <summary>
    /// Keyed by product id; comparing base and method discounts means looking up the same product
    /// id in each PaymentMethodDiscountDto.DiscountByProduct.
    /// </summary>
    public Dictionary<int, decimal> BaseDiscountByProduct { get; set; } = [];
    public List<PaymentMethodDiscountDto> Methods { get; set; } = [];
}

public class PaymentMethodDiscountDto
{
    public int PaymentMethodId { get; set; }
    public Dictionary<int, decimal> DiscountByProduct { get; set; } = [];
    public string? AppliedPromotionName { get; set; }
}

public class BasePriceDto
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    /// <summary>
    /// A plain string; PriceSources defines the three names that IPriceSource ranks as
    /// CUSTOMER_OVERRIDE, then PRICE_LIST, then PRODUCT_SALE_PRICE.
    /// </summary>
    public string PriceSource { get; set; } = string.Empty;
    public int? PriceListId { get; set; }
    public string? PriceListName { get; set; }
}

public class NearMissHintDto
{
    public int PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public string PromotionName { get; set; } = string.Empty;
    public string PromotionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<ProductRefDto>? MissingProducts { get; set; }
    /// <summary>
    /// ScaleEvaluator fills exactly one of MissingQuantity and MissingAmount on its hint: units for
    /// QUANTITY scales, the gap as an amount for any other scale type.
    /// </summary>
    public decimal? MissingQuantity { get; set; }
    public decimal? MissingAmount { get; set; }
    public decimal? PotentialSaving { get; set; }
    /// <summary>
    /// ScaleEvaluator sets Effort to the gap itself for non-quantity scales and to the gap times
    /// the matched lines' average base price for QUANTITY scales, so 2 missing units at an average
    /// of 15 give 30.
    /// </summary>
    public decimal Effort { get; set; }
    public string? ComboBarcode { get; set; }
    public string? ComboDisplayName { get; set; }
}

public class ProductRefDto
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
}

public class RewardLineDto
{
    public int PromotionId { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal FinalPrice { get; set; }
    public string ChoiceMode { get; set; } = string.Empty;
}

public class MatchedCustomerSegmentDto
{
    public int CustomerSegmentId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class LinePromotionContributionDto
{
    public int PromotionId { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public string PromotionType { get; set; } = string.Empty;
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPct { get; set; }
    public string Description { get; set; } = string.Empty;
}
