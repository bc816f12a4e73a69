/*
 * Decides whether a ticket earns reward products once a quantity or amount threshold is reached,
 * and hints when the customer is within half of that threshold. Both public methods compute the
 * same metric from RewardConfig over the matched lines that are not reward lines, and both give up
 * when that config is null. Evaluate turns the metric into a count of earned rewards and, through
 * AddRewardLine, emits reward lines built from the benefit scopes instead of discounting existing
 * lines.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluador para promociones de tipo PURCHASE_REWARD.
/// Evalúa: si el ticket supera un umbral (monto o cantidad), el cliente
/// puede escoger un producto de un catálogo (lista curada).
/// </summary>
public class PurchaseRewardEvaluator : IBenefitEvaluator
{
    public string PromotionType => "PURCHASE_REWARD";

    public BenefitResult Evaluate(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        var result = CreateBaseResult(promotion);
        var reward = promotion.RewardConfig;

        if (reward == null)
            return result;

        // Calcular la métrica: solo sobre líneas que NO son tickets de premio (para evitar bucle)
        var regularLines = matchedLines.Where(l => !l.IsRewardLine).ToList();

        if (regularLines.Count == 0)
            return result;

        // QUANTITY sums units and AMOUNT sums BasePrice times Quantity, matched
        // case-insensitively. A null or any other metric gives 0, which never reaches a positive
        // threshold.
        decimal metricValue = reward.TriggerMetric?.ToUpperInvariant() switch
        {
            "QUANTITY" => regularLines.Sum(l => l.Quantity),
            "AMOUNT" => regularLines.Sum(l => l.BasePrice * l.Quantity),
            _ => 0m
        };

        if (metricValue < reward.TriggerMinValue)
            return result;

        // Gracias al umbral cumplido → premio activo
        int earnedRewards = reward.TriggerMinValue > 0
            ? (int)Math.Floor(metricValue / reward.TriggerMinValue)
            : 0;
        // For example, AMOUNT 250 with TriggerMinValue 100 floors to 2 rewards, and
        // MaxRewardsPerTransaction 1 cuts that to 1. A maximum of 0, or a threshold of 0 or less,
        // ends with no reward.
        earnedRewards = Math.Min(earnedRewards, reward.MaxRewardsPerTransaction);

        if (earnedRewards <= 0)
            return result;

        result.IsApplicable = true;

        // A null mode falls back to CUSTOMER_CHOICE, and the CHEAPEST_AUTO check below is
        // case-sensitive.
        var choiceMode = reward.RewardChoiceMode ?? "CUSTOMER_CHOICE";

        if (choiceMode == "CHEAPEST_AUTO" && promotion.BenefitScopes.Count > 0)
        {
            // Benefit scopes with the lowest DiscountValue come first, and only earnedRewards of
            // them become reward lines.
            foreach (var bs in promotion.BenefitScopes.OrderBy(b => b.DiscountValue).Take(earnedRewards))
                AddRewardLine(result, promotion, bs, choiceMode);
        }
        else
        {
            // Every benefit scope is listed regardless of earnedRewards. With no benefit scopes,
            // the result is applicable yet has no reward lines.
            foreach (var bs in promotion.BenefitScopes)
                AddRewardLine(result, promotion, bs, choiceMode);
        }

        return result;
    }

    public NearMissHint? DetectNearMiss(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        var reward = promotion.RewardConfig;
        if (reward == null)
            return null;

        var regularLines = matchedLines.Where(l => !l.IsRewardLine).ToList();
        decimal metricValue = reward.TriggerMetric?.ToUpperInvariant() switch
        {
            "QUANTITY" => regularLines.Sum(l => l.Quantity),
            "AMOUNT" => regularLines.Sum(l => l.BasePrice * l.Quantity),
            _ => 0m
        };

        if (metricValue >= reward.TriggerMinValue)
            return null; // Ya se cumple, no es near-miss

        // For example, threshold 100 and metric 60 leave a deficit of 40, which is within half of
        // 100, so a hint is built. Metric 40 leaves 60 and returns null.
        var deficit = reward.TriggerMinValue - metricValue;
        var isQuantity = reward.TriggerMetric?.Equals("QUANTITY", StringComparison.OrdinalIgnoreCase) == true;

        // Solo hint si falta poco (faltan menos de 50% del umbral)
        if (deficit > reward.TriggerMinValue * 0.5m)
            return null;

        // For a quantity trigger, Effort is the missing units times the average BasePrice of the
        // regular lines, so 2 units at an average of 15 gives 30. For an amount trigger, Effort is
        // the missing amount itself.
        return new NearMissHint
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Message = isQuantity
                ? $"Agregue {deficit} unidad(es) para obtener regalo de '{promotion.PromotionName}'"
                : $"Faltan ${deficit:N2} para obtener regalo de '{promotion.PromotionName}'",
            MissingQuantity = isQuantity ? deficit : null,
            MissingAmount = isQuantity ? null : deficit,
            Effort = isQuantity ? deficit * (regularLines.Count > 0 ? regularLines.Average(l => l.BasePrice) : 0m) : deficit
        };
    }

    private static void AddRewardLine(BenefitResult result, Promotion promotion, Model.PromotionBenefitScope bs, string choiceMode)
    {
        // PERCENT passes DiscountValue through, FIXED_AMOUNT and TARGET_PRICE give 0, and a null
        // or any other type gives 100. Unit and final prices stay 0, and a null BenefitEntityId
        // becomes product 0.
        var percent = bs.DiscountType?.ToUpperInvariant() switch
        {
            "PERCENT" => bs.DiscountValue,
            "FIXED_AMOUNT" => 0m,
            "TARGET_PRICE" => 0m,
            _ => 100m
        };

        result.RewardLines.Add(new RewardLine
        {
            PromotionId = promotion.PromotionId,
            PromotionName = promotion.PromotionName,
            ProductId = bs.BenefitEntityId ?? 0,
            ProductCode = bs.BenefitEntityCode ?? string.Empty,
            ProductName = bs.BenefitEntityName ?? string.Empty,
            Quantity = bs.Quantity,
            UnitPrice = 0m,
            DiscountPercent = percent,
            FinalPrice = 0m,
            ChoiceMode = choiceMode
        });
    }

    private static BenefitResult CreateBaseResult(Promotion promotion)
    {
        // IsExclusive is false here whatever the promotion's own flag says, and IsConsumer is
        // false.
        return new BenefitResult
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Priority = promotion.Priority,
            IsExclusive = false,
            IsConsumer = false
        };
    }
}
