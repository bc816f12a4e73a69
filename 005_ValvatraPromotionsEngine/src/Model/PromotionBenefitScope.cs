/*
 * Models the per-scope benefit lines of a promotion, together with the code sets for their scope
 * and discount types. Each line names a scope type, an optional catalogue entity by id, code and
 * name, and a discount type, quantity, value and optional amount cap. The sets use ordinal,
 * case-sensitive comparison.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// Benefit scope of a promotion; the scope types include the taxonomy codes
/// DEPARTMENT, DIVISION and MERCHANDISE_GROUP.
/// </summary>
public class PromotionBenefitScope
{
    public int CompanyId { get; set; }
    public long PromotionBenefitScopeId { get; set; }
    public int PromotionId { get; set; }
    public string BenefitScopeType { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, which allows a line, such as an ALL line, that names no single catalogue entity.
    /// </summary>
    public int? BenefitEntityId { get; set; }
    public string? BenefitEntityCode { get; set; }
    public string? BenefitEntityName { get; set; }
    /// <summary>
    /// Defaults to the same text as PromotionBenefitDiscountTypes.Percent, so a line built without
    /// a type reads as a percent discount.
    /// </summary>
    public string DiscountType { get; set; } = "PERCENT";
    public decimal Quantity { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public short SortOrder { get; set; }
    /// <summary>
    /// Lines start active; an inactive line keeps its data but is marked off by this flag.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// JsonIgnore stops the line from serializing its parent promotion, which already holds this
    /// line in BenefitScopes.
    /// </summary>
    [JsonIgnore] public Promotion? Promotion { get; set; }
}

public static class PromotionBenefitScopeTypes
{
    /// <summary>
    /// ALL is in Whitelist but not in Concrete. A check against Concrete therefore rejects ALL,
    /// while a check against Whitelist accepts it.
    /// </summary>
    public const string All                 = "ALL";
    public const string Product             = "PRODUCT";
    public const string Category            = "CATEGORY";
    public const string Department          = "DEPARTMENT";
    public const string Division            = "DIVISION";
    public const string MerchandiseGroup    = "MERCHANDISE_GROUP";
    public const string Brand               = "BRAND";
    public const string Supplier            = "SUPPLIER";

    /// <summary>Full whitelist including taxonomy codes.</summary>
    public static readonly IReadOnlySet<string> Whitelist = new HashSet<string>(StringComparer.Ordinal)
    {
        All, Product, Category, Department, Division, MerchandiseGroup, Brand, Supplier,
    };

    /// <summary>Concrete scopes that resolve to a specific catalogue entity (excludes ALL).</summary>
    public static readonly IReadOnlySet<string> Concrete = new HashSet<string>(StringComparer.Ordinal)
    {
        Product, Category, Department, Division, MerchandiseGroup, Brand, Supplier,
    };
}

public static class PromotionBenefitDiscountTypes
{
    public const string Percent       = "PERCENT";
    public const string FixedAmount   = "FIXED_AMOUNT";
    public const string TargetPrice   = "TARGET_PRICE";

    /// <summary>
    /// TARGET_PRICE is accepted here, but the sponsor coverage set shares only PERCENT and
    /// FIXED_AMOUNT.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Percent, FixedAmount, TargetPrice,
    };
}
