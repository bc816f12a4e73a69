/*
 * Builds at most five hints for promotions not yet applied to the ticket, lowest effort first. For
 * each remaining promotion it looks for an evaluator whose PromotionType matches, ignoring case,
 * and skips promotions that have none. When a promotion needs a customer and none is set, it adds
 * a zero-effort hint without evaluating. Otherwise it gets the matched lines from ProductMatcher
 * and lets the evaluator decide whether there is a near miss.
 */
namespace Valvatra.Promotions.Engine;

public class NearMissDetector
{
    private const int MaxHints = 5;

    public List<NearMissHint> Detect(
        IEnumerable<IBenefitEvaluator> evaluators,
        List<Valvatra.Promotions.Engine.Model.Promotion> allPromotions,
        List<BenefitResult> appliedResults,
        TicketContext context,
        ProductMatcher matcher)
    {
        // Only results marked applicable count as applied, so a promotion whose result is not
        // applicable can still be hinted.
        var appliedIds = new HashSet<int>(
            appliedResults.Where(r => r.IsApplicable).Select(r => r.PromotionId));

        var hints = new List<NearMissHint>();

        foreach (var promo in allPromotions)
        {
            if (appliedIds.Contains(promo.PromotionId))
                continue;

            var evaluator = evaluators.FirstOrDefault(e =>
                e.PromotionType.Equals(promo.PromotionType, StringComparison.OrdinalIgnoreCase));

            if (evaluator == null)
                continue;

            if (promo.RequiresCustomer && context.CustomerId == null)
            {
                // Effort 0 places these hints ahead of every hint with positive effort when
                // sorting.
                hints.Add(new NearMissHint
                {
                    PromotionId = promo.PromotionId,
                    PromotionCode = promo.PromotionCode,
                    PromotionName = promo.PromotionName,
                    PromotionType = promo.PromotionType,
                    Message = $"Identifique al cliente para aplicar '{promo.PromotionName}'",
                    Effort = 0m
                });
                continue;
            }

            // Direct types consider only lines that allow discounts; other types pass false and
            // see every matching line.
            var matchedLines = matcher.GetMatchedLines(promo, IsDirectType(promo.PromotionType));
            var hint = evaluator.DetectNearMiss(promo, context, matchedLines);

            if (hint != null)
                hints.Add(hint);
        }

        // OrderBy is stable, so hints with equal effort keep the order of allPromotions before the
        // cut to MaxHints.
        return hints
            .OrderBy(h => h.Effort)
            .Take(MaxHints)
            .ToList();
    }

    /// <summary>
    /// The match here is case-sensitive, unlike the evaluator lookup above.
    /// </summary>
    private static bool IsDirectType(string type) =>
        type is "PERCENT_DISCOUNT" or "QUANTITY_OFFER" or "SCALE" or "COMBO";
}
