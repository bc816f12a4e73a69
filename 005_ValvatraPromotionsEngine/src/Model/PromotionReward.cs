/*
 * Holds the trigger and choice settings of a purchase reward, along with the two accepted reward
 * choice modes.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

/// <summary>
/// <see cref="MaxRewardsPerTransaction"/> defaults to 1;
/// <see cref="RewardChoiceMode"/> is "CUSTOMER_CHOICE" or "CHEAPEST_AUTO".
/// </summary>
public class PromotionReward
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    /// <summary>
    /// Defaults to the literal AMOUNT, which has no code set declared in this file.
    /// </summary>
    public string TriggerMetric { get; set; } = "AMOUNT";
    public decimal TriggerMinValue { get; set; }
    /// <summary>
    /// Defaults to one reward per transaction, and RewardChoiceMode defaults to the same text as
    /// RewardChoiceModes.CustomerChoice.
    /// </summary>
    public int MaxRewardsPerTransaction { get; set; } = 1;
    public string RewardChoiceMode { get; set; } = RewardChoiceModes.CustomerChoice;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}

public static class RewardChoiceModes
{
    public const string CustomerChoice = "CUSTOMER_CHOICE";
    public const string CheapestAuto   = "CHEAPEST_AUTO";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { CustomerChoice, CheapestAuto };
}
