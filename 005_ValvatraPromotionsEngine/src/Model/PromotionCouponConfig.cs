/*
 * Holds the coupon settings of a coupon promotion, including prefix, expiry, per-coupon and
 * per-customer limits, and print legend, plus the two coupon kinds.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class PromotionCouponConfig
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    /// <summary>
    /// Defaults to the same text as CouponConfigTypes.Discount. These coupon kinds differ from the
    /// promotion-level COUPON_DISCOUNT and COUPON_RAFFLE codes.
    /// </summary>
    public string CouponType { get; set; } = "DISCOUNT";
    public string CouponPrefix { get; set; } = string.Empty;
    public int ExpirationDays { get; set; }
    /// <summary>
    /// A new config allows 1 use per coupon, while MaxCouponsPerCustomer is left null.
    /// </summary>
    public int MaxUsesPerCoupon { get; set; } = 1;
    public int? MaxCouponsPerCustomer { get; set; }
    public decimal? TriggerRepeatInterval { get; set; }
    public string? PrintLegend { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}

public static class CouponConfigTypes
{
    public const string Discount = "DISCOUNT";
    public const string Raffle   = "RAFFLE";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Discount, Raffle };
}
