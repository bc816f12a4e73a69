/*
 * Prices COMBO promotions on a ticket. Evaluate picks the eligible lines, counts how many complete
 * combos their summed quantities allow, and spreads either a fixed combo price or per-component
 * percentage discounts over one kept line per component. Eligible lines are all discountable,
 * non-excluded ticket lines when the promotion has no scopes, and otherwise the matched lines.
 * DetectNearMiss uses the same line selection to report when some but not all components are
 * present. BuildExcludedProductIds turns exclusion rules into product IDs for both paths, and
 * CreateBaseResult marks every result as consuming and copies the promotion's exclusive flag.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluator de promociones tipo COMBO.
/// Pricing FIXED: precio fijo del combo completo repartido proporcionalmente entre componentes.
/// Otro pricing: descuento porcentual por componente con tope opcional por unidad.
/// 1 combo completo = por cada componente, existe al menos RequiredQuantity unidades.
/// </summary>
public class ComboEvaluator : IBenefitEvaluator
{
    public string PromotionType => "COMBO";

    public BenefitResult Evaluate(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // The base result starts non-applicable, and every early return hands it back unchanged.
        var result = CreateBaseResult(promotion);
        var combo = promotion.Combo;
        // A missing combo definition, or one with no components, never produces a benefit.
        if (combo == null || combo.Components.Count == 0)
        {
            return result;
        }

        // Sin scopes, usar todas las lineas elegibles del ticket (sin exclusiones);
        // con scopes, usar las lineas que coincidieron.
        IReadOnlyList<TicketLine> eligibleLines;
        if (promotion.Scopes.Count == 0)
        {
            // Exclusions are resolved against every ticket line. The filter below then also drops
            // reward lines and lines whose AllowDiscount is false.
            var excludedProductIds = BuildExcludedProductIds(promotion, context.Lines);
            eligibleLines = context.Lines
                .Where(l => !l.IsRewardLine && l.AllowDiscount && !excludedProductIds.Contains(l.ProductId))
                .ToList();
        }
        else
        {
            // Matched lines are taken as given. Reward lines among them are filtered out in the
            // loops below.
            eligibleLines = matchedLines;
        }

        // Mapear lineas por ProductId para busqueda rapida
        var linesByProduct = new Dictionary<int, TicketLine>();
        // The kept line supplies the BasePrice and OriginalQuantity used in pricing. If one
        // product appears on several lines with different prices, only the first line's price is
        // used.
        foreach (var line in eligibleLines.Where(l => !l.IsRewardLine))
        {
            // Only the first line per ProductId is kept; quantities of all lines for the same
            // product are summed when counting combos.
            linesByProduct.TryAdd(line.ProductId, line);
        }

        // Calcular cuantos combos completos se pueden formar
        var matchedComponents = new List<(PromotionComboDetail Component, TicketLine Line)>();
        // This starts at int.MaxValue so that the first component's count wins in Math.Min.
        // Because components are non-empty here, the value is always lowered.
        int combosCompletos = int.MaxValue;

        foreach (var comp in combo.Components)
        {
            if (!linesByProduct.TryGetValue(comp.ProductId, out var line))
            {
                // Un componente falta: 0 combos completos
                combosCompletos = 0;
                // The loop stops at the first missing component, so matchedComponents is left
                // partial. That list is never read, because the zero count returns first.
                break;
            }

            // This sums every eligible non-reward line of this product, not just the kept one.
            var totalQuantity = eligibleLines
                .Where(l => !l.IsRewardLine && l.ProductId == comp.ProductId)
                .Sum(l => l.Quantity);
            // For example, 5 units with a required Quantity of 2 give floor(2.5) = 2 combos. A
            // required quantity of zero makes this decimal division throw DivideByZeroException.
            var combosDeEsteComponente = (int)Math.Floor(totalQuantity / comp.Quantity);
            // The scarcest component limits the count. If A allows 3 combos and B allows 1, the
            // result is 1.
            combosCompletos = Math.Min(combosCompletos, combosDeEsteComponente);
            matchedComponents.Add((comp, line));
        }

        // This also catches a component that is present but below its required quantity.
        if (combosCompletos <= 0)
        {
            return result;
        }

        // From here the combo is applicable with at least one complete unit, so combosCompletos is
        // positive in both pricing branches.
        result.IsApplicable = true;
        result.ComboBarcode = combo.ComboBarcode;
        result.ComboDisplayName = combo.ComboDisplayName;
        result.ComboFixedPrice = combo.FixedPrice;
        result.ComboUnitCount = combosCompletos;
        result.ComboComponents = combo.Components.Select(c => new ComboComponentRef
        {
            ProductId = c.ProductId,
            RequiredQuantity = c.Quantity
        }).ToList();

        // Precio base de una instancia del combo (suma de componentes a precio regular)
        var comboBasePrice = matchedComponents.Sum(m => m.Line.BasePrice * m.Component.Quantity);

        // Pricing FIXED: precio fijo del combo completo
        if (combo.PricingMode == "FIXED" && combo.FixedPrice.HasValue)
        {
            // The FIXED check is case-sensitive. FIXED without a FixedPrice falls through to the
            // percentage branch. Example: A has price 10 and needs 2, B has price 5 and needs 1,
            // there are 2 combos, and the fixed price is 20. Then fullPriceTotal is 50,
            // comboTotalPrice is 40 and totalDiscount is 10.
            var fullPriceTotal = matchedComponents.Sum(m => m.Line.BasePrice * m.Component.Quantity * combosCompletos);
            var comboTotalPrice = combo.FixedPrice.Value * combosCompletos;
            // A fixed price above the regular price gives a discount of zero, never a surcharge.
            var totalDiscount = Math.Max(0, fullPriceTotal - comboTotalPrice);

            foreach (var match in matchedComponents)
            {
                var lineTotal = match.Line.BasePrice * match.Component.Quantity * combosCompletos;
                // Each line gets a share in proportion to its regular value. Continuing the
                // example, A's 40 of 50 gets 8, which over 4 units is 2 per unit. B's 10 gets 2,
                // which over 2 units is 1 per unit. The guard avoids dividing by zero when all
                // base prices are zero.
                var lineDiscount = fullPriceTotal > 0 ? totalDiscount * (lineTotal / fullPriceTotal) : 0;
                var affQty = match.Component.Quantity * combosCompletos;

                result.AffectedLines.Add(new LineDiscount
                {
                    ProductId = match.Line.ProductId,
                    OriginalQuantity = match.Line.Quantity,
                    AffectedQuantity = affQty,
                    DiscountPerUnit = affQty > 0 ? lineDiscount / affQty : 0,
                    TotalDiscount = lineDiscount,
                    DiscountType = "FIXED_PRICE"
                });
            }

            // The per-line shares add back up to this total, apart from decimal rounding.
            result.TotalDiscount = totalDiscount;
            // The unit price is the configured fixed price even when it exceeds the regular price
            // and no discount was given.
            result.ComboUnitPrice = combo.FixedPrice.Value;
        }
        else
        {
            // Cada linea se descuenta segun el porcentaje de su componente,
            // con tope opcional de descuento por unidad
            foreach (var (comp, line) in matchedComponents)
            {
                // Only units inside complete combos are discounted. Extra units keep the regular
                // price.
                var totalToDiscountInCombos = comp.Quantity * combosCompletos;

                // A null percentage still adds an affected line, with a zero discount.
                var discountPercent = comp.DiscountPercent ?? 0;
                var discountPerUnit = line.BasePrice * discountPercent / 100;
                // A cap is applied only when MaxDiscountAmount is positive, so null or zero means
                // no cap.
                if (comp.MaxDiscountAmount.HasValue && comp.MaxDiscountAmount.Value > 0)
                {
                    discountPerUnit = Math.Min(discountPerUnit, comp.MaxDiscountAmount.Value);
                }

                // Example: base 10 at 20% gives 2, and a cap of 1.5 lowers it to 1.5. A required
                // quantity of 2 over 3 combos discounts 6 units, for 9 in total.
                var lineTotalDiscount = discountPerUnit * totalToDiscountInCombos;

                result.AffectedLines.Add(new LineDiscount
                {
                    ProductId = line.ProductId,
                    OriginalQuantity = line.Quantity,
                    AffectedQuantity = totalToDiscountInCombos,
                    DiscountPerUnit = discountPerUnit,
                    TotalDiscount = lineTotalDiscount,
                    DiscountType = "PERCENT"
                });

                result.TotalDiscount += lineTotalDiscount;
            }
            // This is the discount for one combo, used to derive the displayed combo price.
            var comboUnitDiscount = combosCompletos > 0
                ? result.TotalDiscount / combosCompletos
                : result.TotalDiscount;
            // Example: components worth 25 at regular price with a 4.5 per-combo discount show a
            // combo price of 20.5. The result is floored at zero.
            result.ComboUnitPrice = Math.Max(0, comboBasePrice - comboUnitDiscount);
        }

        return result;
    }

    /// <summary>
    /// Only presence is checked here, not quantities. A component that is present but short of its
    /// required quantity counts as present, so no hint is produced for it.
    /// </summary>
    public NearMissHint? DetectNearMiss(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        var combo = promotion.Combo;
        if (combo == null || combo.Components.Count == 0)
        {
            return null;
        }

        // Sin scopes usar todas las lineas del ticket (sin exclusiones)
        IReadOnlyList<TicketLine> eligibleLines;
        if (promotion.Scopes.Count == 0)
        {
            var excludedProductIds = BuildExcludedProductIds(promotion, context.Lines);
            // Unlike Evaluate, this does not filter on AllowDiscount, so a non-discountable line
            // still counts as a present component.
            eligibleLines = context.Lines
                .Where(l => !l.IsRewardLine && !excludedProductIds.Contains(l.ProductId))
                .ToList();
        }
        else
        {
            eligibleLines = matchedLines;
        }

        var linesByProduct = new Dictionary<int, TicketLine>();
        foreach (var line in eligibleLines.Where(l => !l.IsRewardLine))
        {
            linesByProduct.TryAdd(line.ProductId, line);
        }

        var missingProducts = new List<ProductRef>();
        // Set when any component is found. Together with the missing list, this means an
        // all-missing or an all-present combo gives no hint.
        bool hasMatch = false;

        foreach (var comp in combo.Components)
        {
            if (!linesByProduct.ContainsKey(comp.ProductId))
            {
                missingProducts.Add(new ProductRef
                {
                    ProductId = comp.ProductId,
                    ProductCode = comp.ProductCode ?? string.Empty,
                    ProductName = comp.ProductName ?? string.Empty
                });
            }
            else
            {
                hasMatch = true;
            }
        }

        // Near-miss: al menos un componente presente pero no todos
        if (!hasMatch || missingProducts.Count == 0)
        {
            return null;
        }

        // Effort is the number of missing components. The message names the product only when
        // exactly one is missing.
        return new NearMissHint
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Message = missingProducts.Count == 1
                ? $"Agregue {missingProducts[0].ProductName} para completar el combo '{combo.ComboDisplayName}'"
                : $"Faltan {missingProducts.Count} productos para completar el combo '{combo.ComboDisplayName}'",
            MissingProducts = missingProducts,
            Effort = missingProducts.Count,
            ComboBarcode = combo.ComboBarcode,
            ComboDisplayName = combo.ComboDisplayName
        };
    }

    /// <summary>
    /// Each exclusion is tested against each line by comparing the exclusion entity with the line
    /// attribute that matches its type. Any match excludes that line's product ID. A category
    /// exclusion therefore removes every product of that category present on the ticket. Unknown
    /// types match nothing.
    /// </summary>
    private static HashSet<int> BuildExcludedProductIds(Promotion promotion, IReadOnlyList<TicketLine> lines)
    {
        var excluded = new HashSet<int>();
        if (promotion.Exclusions.Count == 0)
        {
            return excluded;
        }

        foreach (var exclusion in promotion.Exclusions)
        {
            foreach (var line in lines)
            {
                var matches = exclusion.ExclusionType.ToUpperInvariant() switch
                {
                    "PRODUCT" => exclusion.ExclusionEntityId == line.ProductId,
                    "CATEGORY" => exclusion.ExclusionEntityId == line.CategoryId,
                    "DEPARTMENT" => exclusion.ExclusionEntityId == line.DepartmentId,
                    "DIVISION" => exclusion.ExclusionEntityId == line.DivisionId,
                    "MERCHANDISE_GROUP" => exclusion.ExclusionEntityId == line.MerchandiseGroupId,
                    "BRAND" => exclusion.ExclusionEntityId == line.BrandId,
                    "SUPPLIER" => exclusion.ExclusionEntityId == line.PrimarySupplierId,
                    _ => false
                };

                if (matches)
                {
                    excluded.Add(line.ProductId);
                }
            }
        }

        return excluded;
    }

    /// <summary>
    /// Combo results are marked as consuming their lines and inherit the promotion's exclusive
    /// flag.
    /// </summary>
    private static BenefitResult CreateBaseResult(Promotion promotion)
    {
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
