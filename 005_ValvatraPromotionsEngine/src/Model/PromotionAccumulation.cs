/*
 * Holds the accumulation settings of one promotion, keyed by company and promotion id, along with
 * the set of tracking metrics it accepts.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// <see cref="TrackingMetric"/> is "QUANTITY" or "AMOUNT";
/// <see cref="ClaimDeadlineDays"/> is optional.
/// </summary>
public class PromotionAccumulation
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    /// <summary>
    /// Defaults to the same text as AccumulationTrackingMetrics.Quantity, so a row built without a
    /// metric tracks quantity.
    /// </summary>
    public string TrackingMetric { get; set; } = AccumulationTrackingMetrics.Quantity;
    public decimal GoalValue { get; set; }
    public int WindowDays { get; set; }
    public int? ClaimDeadlineDays { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// JsonIgnore keeps a serialized accumulation from nesting its parent promotion, which itself
    /// refers back to this object.
    /// </summary>
    [JsonIgnore] public Promotion? Promotion { get; set; }
}

public static class AccumulationTrackingMetrics
{
    public const string Quantity = "QUANTITY";
    public const string Amount   = "AMOUNT";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Quantity, Amount };
}
