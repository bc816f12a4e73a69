using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// Which lines a promotion covers: ALL, PRODUCT, CATEGORY, DEPARTMENT, DIVISION, MERCHANDISE_GROUP,
/// BRAND, SUPPLIER or MIX, with the percent and per-unit cap that PERCENT_DISCOUNT applies to them.
/// </summary>
public class PromotionScope
{
    public int CompanyId { get; set; }
    public long PromotionScopeId { get; set; }
    public int PromotionId { get; set; }
    public string ScopeType { get; set; } = string.Empty;
    public int? ScopeEntityId { get; set; }
    public string? ScopeEntityCode { get; set; }
    public string? ScopeEntityName { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}
