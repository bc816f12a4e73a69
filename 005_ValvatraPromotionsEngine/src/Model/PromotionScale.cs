/*
 * Defines the discount tiers of a scale promotion: each has a lower bound, an optional upper
 * bound, a discount type, value and optional cap, plus sort order and active flag. It also
 * declares the code sets for Promotion.ScaleType and Promotion.ScaleAccumulationMode.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class PromotionScale
{
    public long PromotionScaleId { get; set; }
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public decimal MinValue { get; set; }
    /// <summary>
    /// Nullable, which allows a tier with no upper bound. Picking a tier from these bounds is left
    /// to the code that reads the scales.
    /// </summary>
    public decimal? MaxValue { get; set; }
    /// <summary>
    /// Defaults to PERCENT, the same text as PromotionBenefitDiscountTypes.Percent.
    /// </summary>
    public string DiscountType { get; set; } = "PERCENT";
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public short SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}

public static class PromotionScaleTypes
{
    public const string Amount   = "AMOUNT";
    public const string Quantity = "QUANTITY";

    /// <summary>
    /// Promotion.ScaleType is a nullable string, so its type does not limit it to these two codes;
    /// a value is in the set only if it matches one exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Amount, Quantity };
}

/// <summary>
/// Accumulation modes for scale promotions: <see cref="Aggregate"/> and <see cref="PerLine"/>.
/// </summary>
public static class PromotionScaleAccumulationModes
{
    public const string Aggregate = "AGGREGATE";
    public const string PerLine   = "PER_LINE";

    /// <summary>
    /// Promotion.ScaleAccumulationMode holds one of these codes as plain text, compared ordinally
    /// and case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Aggregate, PerLine };
}
