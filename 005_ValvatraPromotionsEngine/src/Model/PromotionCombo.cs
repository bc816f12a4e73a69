/*
 * Holds the header of a combo promotion: barcode, display name, pricing mode, optional fixed price
 * and stock flag. It owns the component lines and declares the two accepted pricing modes.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// Combo header. One row per COMBO promotion.
/// </summary>
public class PromotionCombo
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public string ComboBarcode { get; set; } = string.Empty;
    public string ComboDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the same text as Discount. FixedPrice has no default, so a combo switched to
    /// Fixed carries no price until one is set.
    /// </summary>
    public string PricingMode { get; set; } = PromotionComboPricingModes.Discount;
    public decimal? FixedPrice { get; set; }
    public bool RequiresFullStock { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new combo has no components until lines are added.
    /// </summary>
    public ICollection<PromotionComboDetail> Components { get; set; } = new List<PromotionComboDetail>();
}

public static class PromotionComboPricingModes
{
    public const string Discount = "DISCOUNT";
    public const string Fixed    = "FIXED";

    public static readonly IReadOnlySet<string> All   = new HashSet<string>(StringComparer.Ordinal)
    {
        Discount,
        Fixed,
    };
}
