namespace Valvatra.Promotions.Engine.Evaluators;

using Valvatra.Promotions.Engine.Model;

/// <summary>
/// Evaluates SCALE promotions: picks one bracket per ticket (aggregate) or per line (PER_LINE) by a
/// QUANTITY or AMOUNT metric, and reports the gap to the next bracket.
/// </summary>
public class ScaleEvaluator : IBenefitEvaluator
{
    public string PromotionType => "SCALE";

    public BenefitResult Evaluate(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        var result = CreateBaseResult(promotion);

        // An empty line set or a promotion with no brackets yields the base result with
        // IsApplicable left false and no affected lines.
        if (matchedLines.Count == 0 || promotion.Scales.Count == 0)
            return result;

        // Any accumulation mode other than PER_LINE, including null, falls through to the
        // aggregate path.
        if (string.Equals(promotion.ScaleAccumulationMode, "PER_LINE", StringComparison.OrdinalIgnoreCase))
            return EvaluatePerLine(promotion, matchedLines, result);

        return EvaluateAggregate(promotion, matchedLines, result);
    }

    private static BenefitResult EvaluateAggregate(Promotion promotion, IReadOnlyList<TicketLine> matchedLines, BenefitResult result)
    {
        // An unknown or null ScaleType gives a metric of 0, so only a bracket with MinValue at or
        // below 0 can match.
        var metricValue = promotion.ScaleType?.ToUpperInvariant() switch
        {
            "QUANTITY" => matchedLines.Sum(l => l.Quantity),
            "AMOUNT" => matchedLines.Sum(l => l.BasePrice * l.Quantity),
            _ => 0m
        };

        // Brackets are tried in SortOrder, not MinValue order, so with overlapping ranges the
        // lowest SortOrder wins; a null MaxValue is open-ended.
        var bracket = promotion.Scales
            .OrderBy(s => s.SortOrder)
            .FirstOrDefault(s => metricValue >= s.MinValue && (s.MaxValue == null || metricValue <= s.MaxValue.Value));

        if (bracket == null)
            return result;

        result.IsApplicable = true;

        // FIXED_AMOUNT semantics: distribute the bracket's FIXED amount across qualifying lines,
        // proportional to each line's share of the matched subtotal. Treating it as a per-unit
        // delta would both misinterpret the rule configuration and let large fixed amounts produce
        // disproportionate results (e.g. $25 off = $75 off on a $300 / 3 line ticket).
        if (string.Equals(bracket.DiscountType, "FIXED_AMOUNT", StringComparison.OrdinalIgnoreCase))
        {
            ApplyFixedAggregate(bracket, matchedLines, result);
            return result;
        }

        foreach (var line in matchedLines)
        {
            // PERCENT and per-unit amounts are capped per unit by MaxDiscountAmount, so the line
            // total can exceed that cap by a factor of Quantity.
            var discountPerUnit = CalculateDiscountPerUnit(bracket, line.BasePrice);
            var totalDiscount = discountPerUnit * line.Quantity;

            result.AffectedLines.Add(new LineDiscount
            {
                ProductId = line.ProductId,
                OriginalQuantity = line.Quantity,
                AffectedQuantity = line.Quantity,
                DiscountPerUnit = discountPerUnit,
                TotalDiscount = totalDiscount,
                DiscountType = bracket.DiscountType ?? "PERCENT"
            });

            result.TotalDiscount += totalDiscount;
        }

        return result;
    }

    /// <summary>
    /// Distributes a FIXED_AMOUNT discount across <paramref name="matchedLines"/> in proportion to
    /// each line's subtotal. The first n-1 lines receive a rounded share; the last line absorbs the
    /// rounding residual of the (capped) amount. No line is discounted beyond its own subtotal.
    /// </summary>
    private static void ApplyFixedAggregate(PromotionScale bracket, IReadOnlyList<TicketLine> matchedLines, BenefitResult result)
    {
        // The cap here applies to the whole ticket amount, unlike the per-unit cap in
        // CalculateDiscountPerUnit.
        var totalNeeded = bracket.DiscountValue;
        if (bracket.MaxDiscountAmount is > 0)
            totalNeeded = Math.Min(totalNeeded, bracket.MaxDiscountAmount.Value);

        var lineSubtotals = matchedLines.Select(l => l.BasePrice * l.Quantity).ToList();
        var totalSubtotal = lineSubtotals.Sum();
        // A zero or negative subtotal would make the share ratio divide by zero, so nothing is
        // added and the result stays applicable with no lines.
        if (totalSubtotal <= 0 || totalNeeded <= 0)
            return;

        // Subtotal controls the distribution; the FIXED amount can never exceed it.
        totalNeeded = Math.Min(totalNeeded, totalSubtotal);

        var distributed = 0m;
        for (var i = 0; i < matchedLines.Count; i++)
        {
            var line = matchedLines[i];
            var isLast = i == matchedLines.Count - 1;
            // Example: 10.00 over subtotals 30 and 70 gives 3.00 to the first line and the
            // remaining 7.00 to the last, so the shares always sum to the capped amount unless a
            // cap below trims them.
            var share = isLast
                ? totalNeeded - distributed
                : Math.Round(totalNeeded * (lineSubtotals[i] / totalSubtotal), 2, MidpointRounding.AwayFromZero);

            // Never discount more than the line is worth, even with rounding noise.
            share = Math.Min(share, lineSubtotals[i]);
            // Accumulates the capped share, so if an earlier share is trimmed the last line only
            // receives what is left, not the trimmed excess.
            distributed += share;

            result.AffectedLines.Add(new LineDiscount
            {
                ProductId = line.ProductId,
                OriginalQuantity = line.Quantity,
                AffectedQuantity = line.Quantity,
                DiscountPerUnit = line.Quantity > 0 ? share / line.Quantity : share,
                TotalDiscount = share,
                DiscountType = bracket.DiscountType ?? "FIXED_AMOUNT"
            });

            result.TotalDiscount += share;
        }
    }

    private static BenefitResult EvaluatePerLine(Promotion promotion, IReadOnlyList<TicketLine> matchedLines, BenefitResult result)
    {
        // Sorted once outside the loop so every line picks its bracket by the same SortOrder
        // precedence.
        var orderedBrackets = promotion.Scales.OrderBy(s => s.SortOrder).ToList();

        foreach (var line in matchedLines)
        {
            var lineMetric = promotion.ScaleType?.ToUpperInvariant() switch
            {
                "QUANTITY" => line.Quantity,
                "AMOUNT" => line.BasePrice * line.Quantity,
                _ => 0m
            };

            var bracket = orderedBrackets.FirstOrDefault(s =>
                lineMetric >= s.MinValue && (s.MaxValue == null || lineMetric <= s.MaxValue.Value));

            // Lines that reach no bracket are skipped, so only some lines may appear in
            // AffectedLines.
            if (bracket == null) continue;

            result.IsApplicable = true;

            var isFixed = string.Equals(bracket.DiscountType, "FIXED_AMOUNT", StringComparison.OrdinalIgnoreCase);
            var lineSubtotal = line.BasePrice * line.Quantity;
            var discountPerUnit = CalculateDiscountPerUnit(bracket, line.BasePrice);
            // FIXED_AMOUNT per line is a single amount for the line, not per unit, limited to the
            // line subtotal; e.g. 5.00 off on 3 units at 1.00 gives 3.00.
            var totalDiscount = isFixed
                ? Math.Min(CalculateDiscountPerUnit(bracket, line.BasePrice), lineSubtotal)
                : discountPerUnit * line.Quantity;

            result.AffectedLines.Add(new LineDiscount
            {
                ProductId = line.ProductId,
                OriginalQuantity = line.Quantity,
                AffectedQuantity = line.Quantity,
                DiscountPerUnit = isFixed
                    ? (line.Quantity > 0 ? totalDiscount / line.Quantity : totalDiscount)
                    : discountPerUnit,
                TotalDiscount = totalDiscount,
                DiscountType = bracket.DiscountType ?? "PERCENT"
            });

            result.TotalDiscount += totalDiscount;
        }

        return result;
    }

    private static decimal CalculateDiscountPerUnit(PromotionScale bracket, decimal basePrice)
    {
        // DiscountType + DiscountValue live on the scale bracket (PK_PromotionScale.DiscountType,
        // PK_PromotionScale.DiscountValue) — same shape as discount_tier tables, where the tier IS
        // the unit of configuration.
        var discountPerUnit = bracket.DiscountType?.ToUpperInvariant() switch
        {
            "PERCENT" => basePrice * bracket.DiscountValue / 100m,
            "FIXED_AMOUNT" => bracket.DiscountValue,
            _ => 0m
        };

        // A cap of zero or below is treated as no cap.
        if (bracket.MaxDiscountAmount != null && bracket.MaxDiscountAmount.Value > 0)
            discountPerUnit = Math.Min(discountPerUnit, bracket.MaxDiscountAmount.Value);

        return discountPerUnit;
    }

    /// <summary>
    /// Detects proximity to the next scale bracket by computing the remaining distance.
    /// For QUANTITY scales, the hint is expressed in units; for AMOUNT scales, in currency.
    /// </summary>
    public NearMissHint? DetectNearMiss(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        // Mirrors Evaluate: no lines or brackets means no hint.
        if (matchedLines.Count == 0 || promotion.Scales.Count == 0)
            return null;

        var metricValue = promotion.ScaleType?.ToUpperInvariant() switch
        {
            "QUANTITY" => matchedLines.Sum(l => l.Quantity),
            "AMOUNT" => matchedLines.Sum(l => l.BasePrice * l.Quantity),
            _ => 0m
        };

        // Find the next bracket the customer hasn't reached yet—the one with the
        // lowest MinValue that is still above the current metric value.
        var nextBracket = promotion.Scales
            .OrderBy(s => s.MinValue)
            .FirstOrDefault(s => s.MinValue > metricValue);

        if (nextBracket == null)
            return null; // Already at the highest bracket

        // Always positive because only brackets with MinValue above the metric are selected.
        var gap = nextBracket.MinValue - metricValue;
        var isQuantity = promotion.ScaleType?.Equals("QUANTITY", StringComparison.OrdinalIgnoreCase) ?? false;

        return new NearMissHint
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Message = isQuantity
                ? $"Agregue {gap} unidad(es) para alcanzar el siguiente tramo de '{promotion.PromotionName}'"
                : $"Faltan ${gap:N2} para alcanzar el siguiente tramo de '{promotion.PromotionName}'",
            MissingQuantity = isQuantity ? gap : null,
            MissingAmount = isQuantity ? null : gap,
            Effort = isQuantity
                ? gap * (matchedLines.Average(l => l.BasePrice))  // quantity * avg price = cost
                : gap
        };
    }

    /// <summary>
    /// IsConsumer is always false for SCALE results; Priority and IsExclusive are copied for the
    /// caller's combination logic.
    /// </summary>
    private static BenefitResult CreateBaseResult(Promotion promotion) => new()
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
