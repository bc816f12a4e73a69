/*
 * Represents one product line inside a combo: its line number, quantity, optional percent discount
 * and amount cap, sort order and active flag.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// Combo component line. Multiple lines per COMBO promotion, one product each.
/// </summary>
public class PromotionComboDetail
{
    public long PromotionComboDetailId { get; set; }
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public short LineNumber { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal? DiscountPercent { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public short SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so code reading the row version of a new line
    /// never meets a null.
    /// </summary>
    public byte[] RowVersion { get; set; } = [];

    /// <summary>
    /// JsonIgnore stops the line from serializing its parent combo, which lists this line in
    /// Components.
    /// </summary>
    [JsonIgnore] public PromotionCombo? Combo { get; set; }
}
