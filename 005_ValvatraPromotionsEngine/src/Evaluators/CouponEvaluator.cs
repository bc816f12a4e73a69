/*
 * Decides how many coupons a purchase earns. Evaluate checks the customer requirement and minimum
 * purchase against the regular-price total of the matched non-reward lines. It divides that total
 * by the repeat interval, or grants one coupon when no interval is set, then caps the count and
 * packages a CouponInfo with the active benefit scopes. DetectNearMiss reuses the customer check
 * and the same total to prompt when the first coupon is less than half an interval away. No line
 * discounts are produced, and results are neither exclusive nor consuming.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluator de promociones tipo COUPON (cupon descuento + cupon premio).
/// Evalua si la compra supera el umbral para generar cupones.
/// Requiere cliente identificado.
/// </summary>
public class CouponEvaluator : IBenefitEvaluator
{
    /// <summary>
    /// This evaluator is registered under the COUPON_DISCOUNT type key.
    /// </summary>
    public string PromotionType => "COUPON_DISCOUNT";

    public BenefitResult Evaluate(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        var result = CreateBaseResult(promotion);
        var couponConfig = promotion.CouponConfig;
        if (couponConfig == null)
        {
            return result;
        }

        // Verificar cliente identificado
        if (promotion.RequiresCustomer && !context.CustomerId.HasValue)
        {
            // This fails silently here. DetectNearMiss is the path that asks for customer
            // identification.
            return result;
        }

        // Calcular total de lineas elegibles
        var eligibleTotal = matchedLines.Where(l => !l.IsRewardLine).Sum(l => l.BasePrice * l.Quantity);

        // Verificar monto mínimo de compra
        if (promotion.MinPurchaseAmount.HasValue && eligibleTotal < promotion.MinPurchaseAmount.Value)
        {
            // The minimum is compared with the eligible total only, not with the whole ticket.
            return result;
        }

        // Calcular cuantos cupones se generan
        int couponCount;
        if (couponConfig.TriggerRepeatInterval.HasValue && couponConfig.TriggerRepeatInterval.Value > 0)
        {
            // Example: a total of 2,350 with an interval of 1,000 gives floor(2.35) = 2 coupons. A
            // total of 950 gives 0 and returns below.
            couponCount = (int)Math.Floor(eligibleTotal / couponConfig.TriggerRepeatInterval.Value);
        }
        else
        {
            // Without a positive interval, any positive total earns exactly one coupon.
            couponCount = eligibleTotal > 0 ? 1 : 0;
        }

        if (couponCount <= 0)
        {
            return result;
        }

        // Aplicar limite maximo de cupones
        if (couponConfig.MaxCouponsPerCustomer.HasValue)
        {
            // This caps only the count computed for this ticket. Nothing here considers coupons
            // issued to the customer earlier. For example, 2 coupons with a maximum of 1 become 1.
            couponCount = Math.Min(couponCount, couponConfig.MaxCouponsPerCustomer.Value);
        }

        result.IsApplicable = true;
        // A null coupon type defaults to DISCOUNT and a null prefix to empty. Benefit details list
        // only the active scopes.
        result.CouponGenerated = new CouponInfo
        {
            PromotionId = promotion.PromotionId,
            PromotionCode = promotion.PromotionCode,
            PromotionName = promotion.PromotionName,
            Description = promotion.Description,
            CouponType = couponConfig.CouponType ?? "DISCOUNT",
            CouponCount = couponCount,
            CouponPrefix = couponConfig.CouponPrefix ?? string.Empty,
            ExpirationDays = couponConfig.ExpirationDays,
            BenefitDetails = promotion.BenefitScopes
                .Where(bs => bs.IsActive)
                .Select(bs => new CouponBenefitDetail
                {
                    BenefitScopeType = bs.BenefitScopeType,
                    EntityName = bs.BenefitEntityName,
                    DiscountType = bs.DiscountType,
                    DiscountValue = bs.DiscountValue
                })
                .ToList()
        };

        return result;
    }

    public NearMissHint? DetectNearMiss(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        var couponConfig = promotion.CouponConfig;
        if (couponConfig == null)
        {
            return null;
        }

        // Si requiere cliente y no hay
        if (promotion.RequiresCustomer && !context.CustomerId.HasValue)
        {
            // Effort 0 marks identification as needing no extra purchase.
            return new NearMissHint
            {
                PromotionId = promotion.PromotionId,
                PromotionCode = promotion.PromotionCode,
                PromotionName = promotion.PromotionName,
                PromotionType = promotion.PromotionType,
                Message = $"Identifique al cliente para obtener cupon de '{promotion.PromotionName}'",
                Effort = 0
            };
        }

        // Near-miss: monto acumulado parcial (ej: $950 de $1000 para cupon)
        if (couponConfig.TriggerRepeatInterval.HasValue && couponConfig.TriggerRepeatInterval.Value > 0)
        {
            // The total is computed the same way as in Evaluate. The remaining amount is measured
            // against one interval, not the next multiple, so a total of 1,500 with an interval of
            // 1,000 gives a negative remainder and no hint.
            var currentTotal = matchedLines.Where(l => !l.IsRewardLine).Sum(l => l.BasePrice * l.Quantity);
            var remaining = couponConfig.TriggerRepeatInterval.Value - currentTotal;

            // A hint is given only when less than half the interval is missing. With an interval
            // of 1,000, totals of 950 (50 left) or 700 (300 left) give a hint, but 400 (600 left)
            // does not.
            if (remaining > 0 && remaining < couponConfig.TriggerRepeatInterval.Value * 0.5m)
            {
                return new NearMissHint
                {
                    PromotionId = promotion.PromotionId,
                    PromotionCode = promotion.PromotionCode,
                    PromotionName = promotion.PromotionName,
                    PromotionType = promotion.PromotionType,
                    Message = $"Faltan ${remaining:N2} para generar cupon de '{promotion.PromotionName}'",
                    MissingAmount = remaining,
                    Effort = remaining
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Coupon results are neither exclusive nor consuming, so they do not block other promotions on
    /// the same lines.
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
            IsExclusive = false,
            IsConsumer = false
        };
    }
}
