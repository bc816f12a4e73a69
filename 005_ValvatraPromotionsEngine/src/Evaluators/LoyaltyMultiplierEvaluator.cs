using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluator de promociones tipo LOYALTY_MULTIPLIER (multiplicador de puntos de fidelidad).
/// Paridad COBIS: OL_PUNT_MULTIPLICADOR_PROMOCION + PromotionEngine.ApplyLoyaltyMultipliers().
///
/// Comportamiento:
/// - Retorna los ProductIds distintos del ticket que coinciden (array plano).
/// - Si MultiplicarPuntos = 1 y BonoPuntos = 0, no aplica (desactivado).
/// - La resolucion de conflictos (mayor multiplicador, mayor bono, prioridad) se hace en
///   PromotionEngine.ApplyLoyaltyMultipliers() como post-procesamiento.
/// </summary>
public class LoyaltyMultiplierEvaluator : IBenefitEvaluator
{
    public string PromotionType => "LOYALTY_MULTIPLIER";

    public BenefitResult Evaluate(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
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

        var loyaltyConfig = promotion.LoyaltyConfig;
        if (loyaltyConfig == null)
        {
            return result;
        }

        // Recopilar ProductIds distintos del ticket que coinciden
        var affectedProductIds = matchedLines
            .Select(l => l.ProductId)
            .Distinct()
            .ToList();

        if (affectedProductIds.Count == 0)
        {
            return result;
        }

        // Validar que el multiplicador es significativo (no es la identidad)
        // Paridad COBIS: si MultiplicarPuntos=1 y BonoPuntos=0, el POS no lo envia
        if (loyaltyConfig.PointsMultiplier == 1.0m && loyaltyConfig.BonusPoints == 0)
        {
            return result;
        }

        result.IsApplicable = true;

        // Several loyalty results can cover the same product; choosing among them is left to the
        // engine's loyalty post-processing step.
        result.Loyalty = new LoyaltyAccrualResult
        {
            PromotionId = promotion.PromotionId,
            LoyaltyProgramId = loyaltyConfig.LoyaltyProgramId,
            PointsMultiplier = loyaltyConfig.PointsMultiplier,
            BonusPoints = loyaltyConfig.BonusPoints,
            Priority = promotion.Priority,
            IsExclusive = promotion.IsExclusive,
            AffectedProductIds = affectedProductIds
        };

        return result;
    }

    public NearMissHint? DetectNearMiss(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // Loyalty multiplier no genera near-miss (no requiere alcanzar un umbral)
        return null;
    }
}
