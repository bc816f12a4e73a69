/*
 * Applies a redeemed coupon or ticket-credit promotion to the current ticket. It first resolves
 * exclusion rules into excluded product IDs. Then, for each discountable, non-excluded, non-reward
 * line, it takes the first matching active benefit scope and computes a per-unit discount. That
 * discount is capped by the scope maximum and by the line's base price, and applies to the full
 * line quantity. Unlike the evaluators, this class does not implement IBenefitEvaluator and takes
 * no matched lines.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Computa descuento de una promocion de canje (COUPON_DISCOUNT / TICKET_DISCOUNT) sobre el
/// contexto del ticket que se esta evaluando.
/// Paridad COBIS: ue_calculos_promociones_canje.of_calcula_promocion_cupon_canje (canje de
/// cupon descuento) y of_calcula_promocion_ticket_canje (canje de saldo a favor).
/// </summary>
public class CouponRedemptionEvaluator
{
    public BenefitResult Evaluate(Promotion promotion, TicketContext context)
    {
        var result = new BenefitResult
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            PromotionType = promotion.PromotionType,
            Priority = promotion.Priority,
            IsExclusive = promotion.IsExclusive,
            IsConsumer = false
        };

        // Only active scopes are considered. With none, the non-applicable result is returned.
        var benefitScopes = promotion.BenefitScopes.Where(bs => bs.IsActive).ToList();
        if (benefitScopes.Count == 0)
        {
            return result;
        }

        // Construir set de ProductIds excluidos
        var exclusions = promotion.Exclusions;
        var excludedProductIds = new HashSet<int>();
        if (exclusions.Count > 0)
        {
            foreach (var exclusion in exclusions)
            {
                // Exclusions reuse LineMatchesScope, so division, department and merchandise-group
                // exclusions are compared with the line's CategoryId, and an ALL exclusion removes
                // every product.
                foreach (var line in context.Lines.Where(l => !l.IsRewardLine))
                {
                    if (LineMatchesScope(line, exclusion.ExclusionType, exclusion.ExclusionEntityId))
                    {
                        excludedProductIds.Add(line.ProductId);
                    }
                }
            }
        }

        // Para cada linea elegible, verificar si algun benefit scope aplica
        foreach (var line in context.Lines)
        {
            if (line.IsRewardLine || !line.AllowDiscount || excludedProductIds.Contains(line.ProductId))
            {
                continue;
            }

            // The first matching scope in list order wins, so scope order decides which discount a
            // line gets.
            var scope = FindMatchingBenefitScope(benefitScopes, line);
            if (scope == null)
            {
                continue;
            }

            var discountPerUnit = ComputeDiscountPerUnit(scope, line.BasePrice);
            // A zero or negative discount is skipped, for example a TARGET_PRICE at or above the
            // base price.
            if (discountPerUnit <= 0)
            {
                continue;
            }

            // The discount never exceeds the unit price. A FIXED_AMOUNT of 15 on a base of 10
            // becomes 10.
            discountPerUnit = Math.Min(discountPerUnit, line.BasePrice);
            var lineTotalDiscount = discountPerUnit * line.Quantity;

            result.AffectedLines.Add(new LineDiscount
            {
                ProductId = line.ProductId,
                OriginalQuantity = line.Quantity,
                AffectedQuantity = line.Quantity,
                DiscountPerUnit = discountPerUnit,
                TotalDiscount = lineTotalDiscount,
                DiscountType = string.Equals(scope.DiscountType, "PERCENT", StringComparison.OrdinalIgnoreCase)
                    ? "PERCENT"
                    : "FIXED_AMOUNT"
            });

            result.TotalDiscount += lineTotalDiscount;
        }

        // The result is applicable only when at least one line received a positive discount.
        result.IsApplicable = result.AffectedLines.Count > 0 && result.TotalDiscount > 0;
        return result;
    }

    private static decimal ComputeDiscountPerUnit(PromotionBenefitScope scope, decimal basePrice)
    {
        // Examples: PERCENT 25 on a base of 80 gives 20, and TARGET_PRICE 60 on 80 gives 20.
        // FIXED_AMOUNT, any other value or a null type uses DiscountValue directly as the amount.
        var raw = scope.DiscountType?.ToUpperInvariant() switch
        {
            "PERCENT" => basePrice * scope.DiscountValue / 100,
            "TARGET_PRICE" => Math.Max(0, basePrice - scope.DiscountValue),
            _ => scope.DiscountValue
        };

        // As in the combo caps, only a positive maximum applies. A raw 20 with a maximum of 15
        // gives 15.
        if (scope.MaxDiscountAmount.HasValue && scope.MaxDiscountAmount.Value > 0)
        {
            raw = Math.Min(raw, scope.MaxDiscountAmount.Value);
        }

        return raw;
    }

    private static PromotionBenefitScope? FindMatchingBenefitScope(
        IReadOnlyList<PromotionBenefitScope> scopes,
        TicketLine line)
    {
        foreach (var scope in scopes)
        {
            if (LineMatchesScope(line, scope.BenefitScopeType, scope.BenefitEntityId))
            {
                return scope;
            }
        }

        return null;
    }

    private static bool LineMatchesScope(TicketLine line, string scopeType, int? entityId)
    {
        // ALL matches any line regardless of the entity. A null or unknown scope type matches
        // nothing, and the typed cases need a non-null entity ID.
        return scopeType?.ToUpperInvariant() switch
        {
            "ALL" => true,
            "PRODUCT" => entityId.HasValue && entityId.Value == line.ProductId,
            "CATEGORY" or "DIVISION" or "DEPARTMENT" or "MERCHANDISE_GROUP"
                => entityId.HasValue && entityId.Value == line.CategoryId,
            "BRAND" => entityId.HasValue && entityId.Value == line.BrandId,
            "SUPPLIER" => entityId.HasValue && entityId.Value == line.PrimarySupplierId,
            _ => false
        };
    }
}
