/*
 * Data types that describe what each promotion yields for a ticket: line discounts, reward lines,
 * coupons, accumulation progress, loyalty accrual, combo pricing and near-miss hints.
 * CombinationOptimizer reads BenefitResult's consumer, exclusive, priority and line fields to
 * choose which benefits apply. It returns clones whose discounts are capped per product. These
 * types hold no logic. Their list properties start empty rather than null, while optional parts
 * stay null when absent.
 */
using Valvatra.Promotions.Engine;

namespace Valvatra.Promotions.Engine;

public class BenefitResult
{
    public int PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public string PromotionName { get; set; } = string.Empty;
    public string PromotionType { get; set; } = string.Empty;
    /// <summary>
    /// The optimizer applies lower values first, after all consumers. Lower priority also breaks
    /// ties between exclusives with equal discounts on a product.
    /// </summary>
    public short Priority { get; set; }
    /// <summary>
    /// Among non-consumers, only the exclusive with the highest summed discount on a product keeps
    /// that product's lines. An exclusive consumer is rejected when another exclusive already
    /// claimed one of its products.
    /// </summary>
    public bool IsExclusive { get; set; }
    /// <summary>
    /// Consumers are evaluated before every other benefit and reserve units. A consumer is dropped
    /// whole if, for any product, its claim plus earlier claims exceeds the ticket's quantity.
    /// </summary>
    public bool IsConsumer { get; set; }
    /// <summary>
    /// Maps product id to units. When non-empty, these override AffectedLines quantities for the
    /// products they name. For example, {7: 2} with a 3-unit line for product 7 reserves 2.
    /// </summary>
    public Dictionary<int, decimal> ClaimedUnits { get; set; } = new();
    public bool IsApplicable { get; set; }
    public List<LineDiscount> AffectedLines { get; set; } = new();
    /// <summary>
    /// In optimizer output this is the sum of the capped line discounts, so it can be lower than
    /// the input value.
    /// </summary>
    public decimal TotalDiscount { get; set; }
    public List<RewardLine> RewardLines { get; set; } = new();
    public AccumulationInfo? AccumulationProgress { get; set; }
    public CouponInfo? CouponGenerated { get; set; }

    // Combo pricing metadata.
    public string? ComboBarcode { get; set; }
    public string? ComboDisplayName { get; set; }
    public decimal? ComboFixedPrice { get; set; }
    public List<ComboComponentRef>? ComboComponents { get; set; }
    public int? ComboUnitCount { get; set; }
    public decimal? ComboUnitPrice { get; set; }

    // Loyalty accrual data.
    public LoyaltyAccrualResult? Loyalty { get; set; }
}

public class LoyaltyAccrualResult
{
    public int PromotionId { get; set; }
    public int LoyaltyProgramId { get; set; }
    public decimal PointsMultiplier { get; set; }
    public int BonusPoints { get; set; }
    public List<int> AffectedProductIds { get; set; } = new();
    public short Priority { get; set; }
    public bool IsExclusive { get; set; }
}

public class LineDiscount
{
    public int ProductId { get; set; }
    public decimal OriginalQuantity { get; set; }
    public decimal AffectedQuantity { get; set; }
    /// <summary>
    /// For non-consumers, the optimizer multiplies this by the units still available and caps the
    /// result by what remains of the product's line total. For example, 0.50 × min(4 affected, 3
    /// left) = 1.50.
    /// </summary>
    public decimal DiscountPerUnit { get; set; }
    public decimal TotalDiscount { get; set; }
    public string DiscountType { get; set; } = string.Empty;
}

public class RewardLine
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

public class CouponInfo
{
    public int PromotionId { get; set; }
    public string? PromotionCode { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public string CouponType { get; set; } = string.Empty;
    public string CouponPrefix { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CouponCount { get; set; }
    public int ExpirationDays { get; set; }
    public List<CouponBenefitDetail> BenefitDetails { get; set; } = new();
}

public class CouponBenefitDetail
{
    public string BenefitScopeType { get; set; } = string.Empty;
    public string? EntityName { get; set; }
    public string DiscountType { get; set; } = string.Empty;
    public decimal DiscountValue { get; set; }
}

public class AccumulationInfo
{
    public int PromotionId { get; set; }
    public string PromotionName { get; set; } = string.Empty;
    public string TrackingMetric { get; set; } = string.Empty;
    public decimal GoalValue { get; set; }
    public decimal TicketContribution { get; set; }
    public int WindowDays { get; set; }
}

public class NearMissHint
{
    public int PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public string PromotionName { get; set; } = string.Empty;
    public string PromotionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<ProductRef>? MissingProducts { get; set; }
    public decimal? MissingQuantity { get; set; }
    public decimal? MissingAmount { get; set; }
    public decimal? PotentialSaving { get; set; }
    public decimal Effort { get; set; }

    // Combo nearmiss metadata.
    public string? ComboBarcode { get; set; }
    public string? ComboDisplayName { get; set; }
}

public class ProductRef
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
}

public class ComboComponentRef
{
    public int ProductId { get; set; }
    public decimal RequiredQuantity { get; set; }
}
