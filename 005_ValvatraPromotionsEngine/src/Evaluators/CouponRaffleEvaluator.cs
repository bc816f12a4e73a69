using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluator de promociones tipo COUPON_RAFFLE (rifa con cupón).
///
/// Diferencia vs COUPON_DISCOUNT:
/// - COUPON_DISCOUNT: regalo directo con porcentaje específico por producto.
/// - COUPON_RAFFLE: regalo simbólico (entrada en sorteo).
///
/// El cálculo se delega en CouponEvaluator.
/// </summary>
public class CouponRaffleEvaluator : IBenefitEvaluator
{
    public string PromotionType => "COUPON_RAFFLE";

    /// <summary>
    /// Raffle results equal discount-coupon results, including the PromotionType copied from the
    /// promotion.
    /// </summary>
    private readonly CouponEvaluator _inner = new();

    public BenefitResult Evaluate(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // Raffle delega en el evaluador de cupones: calcula cuántos cupones se generan
        // según la configuración de cupón y empaqueta CouponInfo.
        return _inner.Evaluate(promotion, context, matchedLines);
    }

    public NearMissHint? DetectNearMiss(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // Near-miss messages share the coupon wording, so raffle hints also mention a coupon.
        return _inner.DetectNearMiss(promotion, context, matchedLines);
    }
}
