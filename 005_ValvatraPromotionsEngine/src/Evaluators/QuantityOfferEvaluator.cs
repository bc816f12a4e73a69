using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluador para promociones de tipo QUANTITY_OFFER.
/// Implementa ofertas tipo "2da unidad a mitad de precio" o "N1/N2 gratis".
/// Soporta multi-producto: el BUY y el GET pueden ser de categorías distintas o iguales.
/// </summary>
public class QuantityOfferEvaluator : IBenefitEvaluator
{
    public string PromotionType => "QUANTITY_OFFER";

    public BenefitResult Evaluate(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        var result = CreateBaseResult(promotion);

        if (matchedLines.Count == 0)
            return result;

        // Missing buy or get quantities become 0, which the check below rejects.
        var buyQty = (decimal)(promotion.BuyQuantity ?? 0);
        var getQty = (decimal)(promotion.GetQuantity ?? 0);
        var discountPct = promotion.QuantityDiscountValue ?? 100m;

        // GetQuantity must be strictly below BuyQuantity, since each set of BuyQuantity units
        // holds BuyQuantity minus GetQuantity benefited units.
        if (buyQty <= 0 || getQty <= 0 || getQty >= buyQty)
            return result;

        // Cuántas "sets" aplican completas: floor(totalQty / buyQty)
        var setSize = buyQty;
        var totalMatchedQty = matchedLines.Sum(l => l.Quantity);
        // Units are pooled across all matched lines: with buy 3, lines of 2 and 5 units total 7
        // and form 2 sets.
        var sets = (int)Math.Floor(totalMatchedQty / setSize);

        if (sets == 0)
            return result;

        result.IsApplicable = true;

        // Unidades con descuento: buyQty - getQty por set
        var buyUnitsTotal = (decimal)sets * (setSize - getQty);

        // Unidades que forman los sets completos
        var setUnitsTotal = (decimal)sets * setSize;

        // Registrar las unidades reclamadas por los sets completos
        var claimUnitsLeft = setUnitsTotal;
        // Claims follow matchedLines order (cheapest first when the benefit is on the same lines) and
        // stop once the set units are covered; a ProductId on
        // several lines accumulates into one entry.
        foreach (var line in promotion.BenefitScopes.Count == 0 ? matchedLines.OrderBy(l => l.BasePrice).AsEnumerable() : matchedLines)
        {
            if (claimUnitsLeft <= 0) break;
            var units = Math.Min(claimUnitsLeft, line.Quantity);
            result.ClaimedUnits.TryGetValue(line.ProductId, out var alreadyClaimed);
            result.ClaimedUnits[line.ProductId] = alreadyClaimed + units;
            claimUnitsLeft -= units;
        }

        // ¿Hay benefit_scopes definidos? Si no, aplica al/los producto(s) que generaron los sets
        if (promotion.BenefitScopes.Count == 0)
        {
            // Comportamiento clásico: el beneficio es en el mismo producto
            // De los items comprados, los más baratos reciben el beneficio
            var sortedLines = matchedLines.OrderBy(l => l.BasePrice).ToList(); // más caros protegen la parte del BUY
            var buyUnitsLeft = buyUnitsTotal;

            foreach (var line in sortedLines)
            {
                if (buyUnitsLeft <= 0) break;

                var unitsForBuy = Math.Min(buyUnitsLeft, line.Quantity);
                // With no QuantityDiscountValue the rate is 100, so the units are free.
                var discountPerUnit = line.BasePrice * discountPct / 100m;
                var totalDiscount = discountPerUnit * unitsForBuy;

                result.AffectedLines.Add(new LineDiscount
                {
                    ProductId = line.ProductId,
                    OriginalQuantity = line.Quantity,
                    AffectedQuantity = unitsForBuy,
                    DiscountPerUnit = discountPerUnit,
                    TotalDiscount = totalDiscount,
                    DiscountType = "FREE_UNITS"
                });

                result.TotalDiscount += totalDiscount;
                buyUnitsLeft -= unitsForBuy;
            }
        }
        else
        {
            // HAY benefit_scopes: el beneficio se aplica a productos de otra categoría/catálogo
            // Consumir unidades del trigger normalmente (sin descuento)
            var triggerUnitsLeft = setUnitsTotal;
            // Trigger units are recorded with zero discount so the units forming sets are marked
            // consumed without being priced down.
            foreach (var line in matchedLines)
            {
                if (triggerUnitsLeft <= 0) break;
                var units = Math.Min(triggerUnitsLeft, line.Quantity);
                result.AffectedLines.Add(new LineDiscount
                {
                    ProductId = line.ProductId,
                    OriginalQuantity = line.Quantity,
                    AffectedQuantity = units,
                    DiscountPerUnit = 0m,
                    TotalDiscount = 0m,
                    DiscountType = "CONSUMED"
                });
                triggerUnitsLeft -= units;
            }

            // Aplicar descuento a los productos de los benefit_scopes
            foreach (var bs in promotion.BenefitScopes)
            {
                // Buscar el producto en el ticket que matchee este benefit_scope
                var benefitLine = context.Lines.FirstOrDefault(l => !l.IsRewardLine && MatchesBenefitScope(bs, l));
                if (benefitLine == null)
                    continue;

                // The benefit is limited to the scope's Quantity, and is granted once regardless
                // of how many sets were formed.
                var unitsForBenefit = Math.Min(bs.Quantity, benefitLine.Quantity);
                // Unlike MatchesBenefitScope, this comparison is case-sensitive, so a lower-case
                // type falls to zero.
                decimal discountPerUnit = bs.DiscountType switch
                {
                    "PERCENT"       => benefitLine.BasePrice * (bs.DiscountValue / 100m),
                    "FIXED_AMOUNT"  => Math.Min(bs.DiscountValue, benefitLine.BasePrice),
                    "TARGET_PRICE"  => Math.Max(0m, benefitLine.BasePrice - bs.DiscountValue),
                    _               => 0m
                };
                if (bs.MaxDiscountAmount is > 0)
                    discountPerUnit = Math.Min(discountPerUnit, bs.MaxDiscountAmount.Value);

                var totalDiscount = discountPerUnit * unitsForBenefit;

                result.AffectedLines.Add(new LineDiscount
                {
                    ProductId = benefitLine.ProductId,
                    OriginalQuantity = benefitLine.Quantity,
                    AffectedQuantity = unitsForBenefit,
                    DiscountPerUnit = discountPerUnit,
                    TotalDiscount = totalDiscount,
                    DiscountType = "FREE_UNITS"
                });
                result.TotalDiscount += totalDiscount;
            }
        }

        return result;
    }

    public NearMissHint? DetectNearMiss(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines)
    {
        var buyQty = (decimal)(promotion.BuyQuantity ?? 0);
        var getQty = (decimal)(promotion.GetQuantity ?? 0);

        if (buyQty <= 0 || getQty <= 0 || getQty >= buyQty)
            return null;

        var setSize = buyQty;
        var freeUnitsPerSet = setSize - getQty;
        var totalMatchedQty = matchedLines.Sum(l => l.Quantity);
        var sets = (int)Math.Floor(totalMatchedQty / setSize);

        // Si ya se aplican sets, no hay near-miss
        if (sets > 0)
            return null;

        // Sin unidades en el ticket no hay near-miss
        if (totalMatchedQty == 0)
            return null;

        // Reached only when fewer than one set is present, so missingQty lies between 1 and
        // setSize minus a fraction.
        var missingQty = setSize - totalMatchedQty;
        if (missingQty > setSize)
            return null;

        // Ahorro potencial al completar un set
        var avgPrice = matchedLines.Average(l => l.BasePrice);
        var discountPct = promotion.QuantityDiscountValue ?? 100m;
        // Example: average price 40, buy 3 get 2 at 50% gives 40 × 1 × 50 / 100 = 20 saving.
        var potentialSaving = avgPrice * freeUnitsPerSet * discountPct / 100m;

        return new NearMissHint
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Message = $"Agregue {missingQty} unidad(es) para obtener {promotion.PromotionName}",
            MissingQuantity = missingQty,
            PotentialSaving = potentialSaving,
            Effort = missingQty * avgPrice
        };
    }

    /// <summary>
    /// Verifica si una línea de ticket coincide con un benefit_scope.
    /// </summary>
    private static bool MatchesBenefitScope(Model.PromotionBenefitScope bs, TicketLine line)
    {
        return bs.BenefitScopeType?.ToUpperInvariant() switch
        {
            "ALL"                => true,
            "PRODUCT"            => bs.BenefitEntityId == line.ProductId,
            "CATEGORY"           => bs.BenefitEntityId == line.CategoryId,
            "DIVISION"           => bs.BenefitEntityId == line.CategoryId,
            "DEPARTMENT"         => bs.BenefitEntityId == line.CategoryId,
            "MERCHANDISE_GROUP"  => bs.BenefitEntityId == line.CategoryId,
            "BRAND"              => bs.BenefitEntityId == line.BrandId,
            "SUPPLIER"           => bs.BenefitEntityId == line.PrimarySupplierId,
            _                    => false
        };
    }

    private static BenefitResult CreateBaseResult(Promotion promotion)
    {
        // IsConsumer true marks that this promotion claims ticket units, unlike the percent and
        // reward evaluators.
        return new BenefitResult
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Priority = promotion.Priority,
            IsExclusive = promotion.IsExclusive,
            IsConsumer = true
        };
    }
}
