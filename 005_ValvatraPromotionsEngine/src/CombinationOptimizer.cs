namespace Valvatra.Promotions.Engine;

public class CombinationOptimizer
{
    /// <summary>
    /// Returns the combined best option plus each unapplied exclusive benefit with a positive
    /// theoretical discount as a standalone alternative, largest first. An empty input yields a
    /// "NONE" option with no alternatives.
    /// </summary>
    public (OptimizedOption OptimalOption, List<OptimizedOption> AlternativeOptions) Optimize(
        List<BenefitResult> directBenefits,
        TicketContext context)
    {
        if (directBenefits.Count == 0)
        {
            var emptyOption = new OptimizedOption
            {
                Benefits = new List<BenefitResult>(),
                TotalDiscount = 0,
                OptionType = "NONE"
            };
            return (emptyOption, new List<OptimizedOption>());
        }

        var optimalOption = EvaluateOptimal(directBenefits, context);

        // Only the promotion ID is matched, so an exclusive that was capped to zero or rejected as
        // a consumer counts as unapplied.
        var appliedBenefitIds = optimalOption.Benefits.Select(b => b.PromotionId).ToHashSet();
        var alternatives = directBenefits
            .Where(b => b.IsExclusive && !appliedBenefitIds.Contains(b.PromotionId) && b.TotalDiscount > 0)
            .Select(b => new OptimizedOption
            {
                Benefits = [b],
                TotalDiscount = b.TotalDiscount,
                OptionType = "EXCLUSIVE"
            })
            .OrderByDescending(o => o.TotalDiscount)
            .ToList();

        return (optimalOption, alternatives);
    }

    private static OptimizedOption EvaluateOptimal(
        List<BenefitResult> benefits,
        TicketContext context)
    {
        // Build per-product available quantities from the ticket
        var availableByProduct = new Dictionary<int, decimal>();
        foreach (var line in context.Lines)
        {
            availableByProduct.TryGetValue(line.ProductId, out var current);
            // Quantities from repeated lines of one product are summed. For example, lines of 2
            // and 3 give 5 available units.
            availableByProduct[line.ProductId] = current + line.Quantity;
        }

        // Build ticket line lookup for availability computation
        var lineByProduct = new Dictionary<int, TicketLine>();
        // TryAdd keeps the first line per product. Later code only tests whether the product is on
        // the ticket.
        foreach (var line in context.Lines)
            lineByProduct.TryAdd(line.ProductId, line);

        // Build per-product line totals (unit price summed across lines of the same product)
        // so the discount accumulated on a product never exceeds what the ticket charges for it.
        var productLineTotals = new Dictionary<int, decimal>();
        foreach (var line in context.Lines)
        {
            productLineTotals.TryGetValue(line.ProductId, out var current);
            // For example, two lines at 4.00 × 2 and 4.00 × 1 give a cap of 12.00 for that
            // product.
            productLineTotals[line.ProductId] = current + line.BasePrice * line.Quantity;
        }

        // Resolve the best exclusive benefit per product
        var bestExclusivePerProduct = ResolveBestExclusivePerProduct(benefits);

        // Sort: consumers first, then by priority asc, then discount desc
        var sorted = benefits
            .OrderByDescending(b => b.IsConsumer)
            .ThenBy(b => b.Priority)
            .ThenByDescending(b => b.TotalDiscount)
            .ToList();

        var appliedBenefits = new List<BenefitResult>();
        var totalDiscount = 0m;
        var accumulatedDiscountByProduct = new Dictionary<int, decimal>();

        // Track units already claimed by consumers
        var claimedByConsumers = new Dictionary<int, decimal>();

        // Track products already claimed by exclusive consumers — prevents exclusive vs exclusive overlap
        var claimedByExclusives = new HashSet<int>();

        // Track total line quantity per product for shortfall detection
        var totalQtyByProduct = new Dictionary<int, decimal>(availableByProduct);

        foreach (var benefit in sorted)
        {
            // Consumers are evaluated before every non-consumer, so their reservations reduce
            // availability before any non-consumer computes its capacity.
            if (benefit.IsConsumer)
            {
                // A consumer reserves its units unless they exceed what the ticket still has.
                // ConsumerClaims returns the runtime claim when present and falls back to
                // AffectedLines.AffectedQuantity otherwise.
                var claims = ConsumerClaims(benefit);
                // The whole consumer is rejected if any single product would be over-claimed.
                // There is no partial reservation. For example, if 3 units are already claimed out
                // of 4, a new claim of 2 fails.
                var hasNewClaim = claims.Any(c =>
                    claimedByConsumers.GetValueOrDefault(c.Key) + c.Value > totalQtyByProduct.GetValueOrDefault(c.Key));

                // An exclusive consumer is also rejected when an exclusive already claimed one of its products.
                if (!hasNewClaim && benefit.IsExclusive)
                    hasNewClaim = claims.Keys.Any(claimedByExclusives.Contains);

                // A rejected consumer adds nothing to the totals and leaves every accumulator
                // untouched.
                if (!hasNewClaim)
                {
                    foreach (var (productId, qty) in claims)
                    {
                        claimedByConsumers[productId] =
                            claimedByConsumers.GetValueOrDefault(productId) + qty;

                        // Mark exclusive consumers as claimed so later exclusives don't double-serve
                        if (benefit.IsExclusive)
                            claimedByExclusives.Add(productId);
                    }

                    // Compute actual discount for this consumer benefit and update accumulators
                    var consumerDiscount = 0m;
                    var adjustedLines = new List<LineDiscount>();
                    foreach (var line in benefit.AffectedLines)
                    {
                        if (availableByProduct.ContainsKey(line.ProductId))
                            availableByProduct[line.ProductId] =
                                Math.Max(0m, availableByProduct[line.ProductId] - line.AffectedQuantity);

                        accumulatedDiscountByProduct.TryGetValue(line.ProductId, out var accum);
                        var lineTotal = productLineTotals.GetValueOrDefault(line.ProductId, 0m);
                        var headroom = Math.Max(0m, lineTotal - accum);
                        // For example, with a product total of 20.00, 15.00 already granted and a
                        // line asking 8.00, the line grants 5.00. A product not on the ticket has
                        // a total of 0 and gets nothing.
                        var actualLineDiscount = Math.Min(line.TotalDiscount, headroom);

                        accumulatedDiscountByProduct[line.ProductId] = accum + actualLineDiscount;
                        consumerDiscount += actualLineDiscount;

                        adjustedLines.Add(new LineDiscount
                        {
                            ProductId = line.ProductId,
                            OriginalQuantity = line.OriginalQuantity,
                            AffectedQuantity = line.AffectedQuantity,
                            DiscountPerUnit = line.AffectedQuantity > 0 ? actualLineDiscount / line.AffectedQuantity : 0m,
                            TotalDiscount = actualLineDiscount,
                            DiscountType = line.DiscountType
                        });
                    }

                    // An accepted consumer is applied even when its capped discount is 0, because
                    // its reservation still stands.
                    appliedBenefits.Add(CloneBenefit(benefit, adjustedLines, consumerDiscount));
                    totalDiscount += consumerDiscount;
                }
            }
            else
            {
                // Non-consumer: compute actual discount based on remaining accumulated headroom
                var benefitActualDiscount = 0m;
                var computedLines = new List<LineDiscount>();

                // Non-consumers never reduce availability. Several of them can discount the same
                // units, limited only by the remaining price headroom of each product.
                foreach (var line in benefit.AffectedLines)
                {
                    // Skip lines this exclusive benefit does not own — prevents double-spend
                    // when two exclusives compete for the same product.
                    if (benefit.IsExclusive
                        && bestExclusivePerProduct.TryGetValue(line.ProductId, out var ownerId)
                        && ownerId != benefit.PromotionId) continue;
                    if (!lineByProduct.TryGetValue(line.ProductId, out var ticketLine)) continue;

                    // Use the availability left after consumer reservations
                    var remaining = availableByProduct.GetValueOrDefault(line.ProductId);
                    if (remaining <= 0) continue;

                    // For example, a line covering 3 units with 1 unit remaining gives a capacity
                    // of 1.
                    var capacity = Math.Min(line.AffectedQuantity, remaining);
                    var requestedRaw = line.DiscountPerUnit * capacity;

                    accumulatedDiscountByProduct.TryGetValue(line.ProductId, out var accumulated);
                    var lineTotal = productLineTotals.GetValueOrDefault(line.ProductId, 0m);
                    var headroom = Math.Max(0m, lineTotal - accumulated);
                    // The running product total is updated before the next line, so later lines of
                    // the same benefit also see the reduced headroom.
                    var lineDiscount = Math.Min(requestedRaw, headroom);

                    // Update accumulators immediately
                    accumulatedDiscountByProduct[line.ProductId] = accumulated + lineDiscount;

                    benefitActualDiscount += lineDiscount;
                    computedLines.Add(new LineDiscount
                    {
                        ProductId = line.ProductId,
                        OriginalQuantity = line.OriginalQuantity,
                        AffectedQuantity = capacity,
                        DiscountPerUnit = line.DiscountPerUnit,
                        TotalDiscount = lineDiscount,
                        DiscountType = line.DiscountType
                    });
                }

                // A benefit reduced to zero is dropped, which also makes it eligible as an
                // alternative if it is exclusive.
                if (benefitActualDiscount > 0)
                {
                    appliedBenefits.Add(CloneBenefit(benefit, computedLines, benefitActualDiscount));
                    totalDiscount += benefitActualDiscount;
                }
            }
        }

        return new OptimizedOption
        {
            Benefits = appliedBenefits,
            TotalDiscount = totalDiscount,
            OptionType = "COMBINED"
        };
    }

    // Keep a single exclusive benefit per product: the one with the highest theoretical discount.
    // Ties resolve by lower priority (consistent with the rest of the sort) then by PromotionId.
    // The winner is identified by its lines, not by benefit, so different exclusives on
    // disjoint products coexist.
    private static Dictionary<int, int> ResolveBestExclusivePerProduct(List<BenefitResult> benefits)
    {
        // Per product: the winning exclusive with its theoretical discount.
        var picks = new Dictionary<int, (int Pid, decimal Discount, short Priority)>();

        foreach (var b in benefits)
        {
            // Consumers are excluded, so an exclusive consumer never owns a product here and never
            // causes other exclusives to skip their lines.
            if (!b.IsExclusive || b.IsConsumer) continue;

            var perProductDiscount = new Dictionary<int, decimal>();
            foreach (var line in b.AffectedLines)
            {
                // Lines with no positive discount cannot win ownership of a product.
                if (line.TotalDiscount <= 0) continue;
                perProductDiscount.TryGetValue(line.ProductId, out var current);
                perProductDiscount[line.ProductId] = current + line.TotalDiscount;
            }

            foreach (var (productId, total) in perProductDiscount)
            {
                if (!picks.TryGetValue(productId, out var current)
                    || total > current.Discount
                    || (total == current.Discount && b.Priority < current.Priority)
                    || (total == current.Discount && b.Priority == current.Priority && b.PromotionId < current.Pid))
                {
                    picks[productId] = (b.PromotionId, total, b.Priority);
                }
            }
        }

        return picks.ToDictionary(kv => kv.Key, kv => kv.Value.Pid);
    }

    // Which units a consumer really locks, per product. Runtime claims (ClaimedUnits) take
    // precedence over the authored AffectedLines; products without a runtime claim fall back
    // to AffectedLines.
    private static Dictionary<int, decimal> ConsumerClaims(BenefitResult benefit)
    {
        // When ClaimedUnits is non-empty, it is copied so the source dictionary is never modified.
        var claims = benefit.ClaimedUnits.Count > 0
            ? new Dictionary<int, decimal>(benefit.ClaimedUnits)
            : new Dictionary<int, decimal>();

        foreach (var line in benefit.AffectedLines)
        {
            // A product named in ClaimedUnits ignores its AffectedLines. Every other product sums
            // its AffectedQuantity across lines.
            if (benefit.ClaimedUnits.Count > 0 && benefit.ClaimedUnits.ContainsKey(line.ProductId))
                continue;
            claims[line.ProductId] = claims.GetValueOrDefault(line.ProductId) + line.AffectedQuantity;
        }

        return claims;
    }

    /// <summary>
    /// The copy carries the adjusted lines and discount. ClaimedUnits, RewardLines and
    /// ComboComponents are the same list and dictionary instances as in the source, not copies.
    /// </summary>
    private static BenefitResult CloneBenefit(BenefitResult source, List<LineDiscount> adjustedLines, decimal adjustedDiscount)
    {
        return new BenefitResult
        {
            PromotionId        = source.PromotionId,
            PromotionCode      = source.PromotionCode,
            PromotionName      = source.PromotionName,
            PromotionType      = source.PromotionType,
            Priority           = source.Priority,
            IsExclusive        = source.IsExclusive,
            IsConsumer         = source.IsConsumer,
            ClaimedUnits       = source.ClaimedUnits,
            IsApplicable       = source.IsApplicable,
            AffectedLines      = adjustedLines,
            TotalDiscount      = adjustedDiscount,
            RewardLines        = source.RewardLines,
            AccumulationProgress = source.AccumulationProgress,
            CouponGenerated    = source.CouponGenerated,
            ComboBarcode       = source.ComboBarcode,
            ComboDisplayName   = source.ComboDisplayName,
            ComboFixedPrice    = source.ComboFixedPrice,
            ComboComponents    = source.ComboComponents,
            ComboUnitCount     = source.ComboUnitCount,
            ComboUnitPrice     = source.ComboUnitPrice
        };
    }
}

public class OptimizedOption
{
    public List<BenefitResult> Benefits { get; set; } = new();
    public decimal TotalDiscount { get; set; }
    public string OptionType { get; set; } = string.Empty;
}
