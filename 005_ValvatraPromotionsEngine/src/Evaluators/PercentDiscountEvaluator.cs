/*
 * Computes a percentage discount for ticket lines already matched to a promotion, and produces a
 * generic hint when no lines matched. Evaluate starts from a non-applicable result built by
 * CreateBaseResult. For each line, FindMatchingScope picks the first scope that covers it. The
 * per-unit discount is capped when that scope sets a positive maximum, and one LineDiscount is
 * added per covered line while TotalDiscount is summed. DetectNearMiss only looks at the
 * matched-line count and the scope list, never at prices.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluador para promociones de tipo PERCENT_DISCOUNT.
/// Aplica un descuento porcentual a productos cuyo catálogo coincide
/// con el alcance (scope) definido en la promoción.
/// </summary>
public class PercentDiscountEvaluator : IBenefitEvaluator
{
    public string PromotionType => "PERCENT_DISCOUNT";

    public BenefitResult Evaluate(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        // The result is returned unchanged, with IsApplicable false and no lines, when nothing
        // matched.
        var result = CreateBaseResult(promotion);

        if (matchedLines.Count == 0)
            return result;

        // IsApplicable is set before any scope lookup, so a result stays applicable with a zero
        // total when no scope covers any matched line.
        result.IsApplicable = true;

        foreach (var line in matchedLines)
        {
            var matchedScope = FindMatchingScope(promotion, line);
            // A line that no scope covers adds no LineDiscount and nothing to the total.
            if (matchedScope == null)
                continue;

            var discountPct = matchedScope.DiscountValue;
            // DiscountValue is a percent of the unit base price: BasePrice 80 at 25 gives 20 per
            // unit. A positive MaxDiscountAmount of 15 then lowers it to 15, and a quantity of 3
            // gives a TotalDiscount of 45. A null or zero cap leaves the value uncapped.
            var discountPerUnit = line.BasePrice * discountPct / 100m;

            // Aplicar cap si existe
            if (matchedScope.MaxDiscountAmount.HasValue && matchedScope.MaxDiscountAmount.Value > 0)
                discountPerUnit = Math.Min(discountPerUnit, matchedScope.MaxDiscountAmount.Value);

            var totalDiscount = discountPerUnit * line.Quantity;

            result.AffectedLines.Add(new LineDiscount
            {
                ProductId = line.ProductId,
                OriginalQuantity = line.Quantity,
                AffectedQuantity = line.Quantity,
                DiscountPerUnit = discountPerUnit,
                TotalDiscount = totalDiscount,
                DiscountType = "PERCENT"
            });

            result.TotalDiscount += totalDiscount;
        }

        return result;
    }

    public NearMissHint? DetectNearMiss(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        // Si NO hay líneas matched pero el alcance tiene productos, se genera un near-miss genérico
        if (matchedLines.Count > 0)
            return null;

        // A promotion without scopes yields no hint, and Effort is a fixed 1 whatever the ticket
        // holds.
        if (promotion.Scopes.Count == 0)
            return null;

        return new NearMissHint
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Message = $"Agregue productos del alcance de '{promotion.PromotionName}' para obtener descuento",
            Effort = 1 // 1 item de la categoría tiene descuento
        };
    }

    /// <summary>
    /// Encuentra el scope (alcance) que aplica a una línea de ticket.
    /// </summary>
    private static PromotionScope? FindMatchingScope(Promotion promotion, TicketLine line)
    {
        // Scopes are tried in list order and the first match wins, so an ALL scope placed ahead of
        // narrower ones shadows them. Type names compare case-insensitively, and unknown types
        // never match.
        foreach (var scope in promotion.Scopes)
        {
            if (string.Equals(scope.ScopeType, "ALL", StringComparison.OrdinalIgnoreCase))
                return scope;

            if (string.Equals(scope.ScopeType, "PRODUCT", StringComparison.OrdinalIgnoreCase) &&
                scope.ScopeEntityId == line.ProductId)
                return scope;

            if (string.Equals(scope.ScopeType, "CATEGORY", StringComparison.OrdinalIgnoreCase) &&
                scope.ScopeEntityId == line.CategoryId)
                return scope;

            if (string.Equals(scope.ScopeType, "BRAND", StringComparison.OrdinalIgnoreCase) &&
                scope.ScopeEntityId == line.BrandId)
                return scope;

            if (string.Equals(scope.ScopeType, "SUPPLIER", StringComparison.OrdinalIgnoreCase) &&
                scope.ScopeEntityId == line.PrimarySupplierId)
                return scope;

            if (string.Equals(scope.ScopeType, "DEPARTMENT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(scope.ScopeType, "DIVISION", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(scope.ScopeType, "MERCHANDISE_GROUP", StringComparison.OrdinalIgnoreCase))
            {
                // These three levels all compare against the line's CategoryId, the same field
                // that CATEGORY uses.
                if (scope.ScopeEntityId == line.CategoryId)
                    return scope;
            }
        }

        return null;
    }

    private static BenefitResult CreateBaseResult(Promotion promotion)
    {
        // IsExclusive mirrors the promotion, and IsConsumer is false.
        return new BenefitResult
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Priority = promotion.Priority,
            IsExclusive = promotion.IsExclusive,
            IsConsumer = false
        };
    }
}
