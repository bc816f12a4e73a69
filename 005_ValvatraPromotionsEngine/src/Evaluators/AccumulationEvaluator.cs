using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Evaluators;

/// <summary>
/// Evaluator de promociones tipo ACCUMULATION (acumulacion progresiva por ventana).
/// Evalua si el ticket contribuye con lineas para promociones de acumulacion
/// (LEVEL, SCHEME o COUNTER).
/// Retorna reward lines a partir de los benefit scopes activos.
/// Para todos los sub-tipos incluye AccumulationInfo para que el flujo pueda
/// actualizar el contador independientemente del icono de cliente del POS.
/// Paridad COBIS:
/// - sp_cxc_evalua_promocion_acumulacion linea 561 (resolucion de niveles para LEVEL/SCHEME)
/// - ue_promocion_acumulacion.of_plan_acumulacion_generico linea 430 (calculo de ganancia)
/// </summary>
public class AccumulationEvaluator : IBenefitEvaluator
{
    public string PromotionType => "ACCUMULATION";

    public BenefitResult Evaluate(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // Every early return hands back this base result with IsApplicable still false, so callers
        // get identity fields even when the promotion does not apply.
        var result = CreateBaseResult(promotion);
        var accConfig = promotion.AccumulationConfig;
        if (accConfig == null)
        {
            return result;
        }

        // Calcular ganancia de este ticket segun metrica de acumulacion
        var gain = accConfig.TrackingMetric?.ToUpperInvariant() switch
        {
            "QUANTITY" => matchedLines.Where(l => !l.IsRewardLine).Sum(l => l.Quantity),
            "AMOUNT" => matchedLines.Where(l => !l.IsRewardLine).Sum(l => l.BasePrice * l.Quantity),
            _ => 0m
        };

        // A null or unknown TrackingMetric yields zero gain, so the promotion is silently not
        // applicable rather than failing.
        if (gain <= 0)
        {
            return result;
        }

        // Accumulation never consumes lines or claims exclusivity: the base result sets
        // IsExclusive and IsConsumer to false regardless of the promotion.
        result.IsApplicable = true;

        // Calcular progreso para todos los tipos (LEVEL/COUNTER/SCHEME)
        result.AccumulationProgress = new AccumulationInfo
        {
            PromotionId = promotion.PromotionId,
            PromotionName = promotion.PromotionName,
            TrackingMetric = accConfig.TrackingMetric ?? string.Empty,
            GoalValue = accConfig.GoalValue,
            TicketContribution = gain,
            WindowDays = accConfig.WindowDays
        };

        // Generar reward lines con productos de regalo
        // en estado CUSTOMER_CHOICE para que el cliente decida
        foreach (var scope in promotion.BenefitScopes.Where(b => b.IsActive))
        {
            // Any unrecognised or null DiscountType falls to 100, treating the scope as a free
            // gift; FIXED_AMOUNT and TARGET_PRICE give no percentage here.
            var discountPercent = scope.DiscountType?.ToUpperInvariant() switch
            {
                "PERCENT" => scope.DiscountValue,
                "FIXED_AMOUNT" => 0m,
                "TARGET_PRICE" => 0m,
                _ => 100m
            };

            // Prices stay at zero because the customer picks the gift later; one reward line is
            // added per active scope, with no check of GoalValue against this ticket.
            result.RewardLines.Add(new RewardLine
            {
                PromotionId = promotion.PromotionId,
                PromotionName = promotion.PromotionName,
                ProductId = scope.BenefitEntityId ?? 0,
                ProductCode = scope.BenefitEntityCode ?? string.Empty,
                ProductName = scope.BenefitEntityName ?? string.Empty,
                Quantity = scope.Quantity,
                UnitPrice = 0,
                DiscountPercent = discountPercent,
                FinalPrice = 0,
                ChoiceMode = "CUSTOMER_CHOICE"
            });
        }

        return result;
    }

    public NearMissHint? DetectNearMiss(
        Promotion promotion,
        TicketContext context,
        IReadOnlyList<TicketLine> matchedLines)
    {
        // The only hint this evaluator gives is asking for the customer, with zero effort; an
        // identified customer gets no hint whatever the progress.
        if (!context.CustomerId.HasValue)
        {
            return new NearMissHint
            {
                PromotionId = promotion.PromotionId,
                PromotionCode = promotion.PromotionCode,
                PromotionName = promotion.PromotionName,
                PromotionType = promotion.PromotionType,
                Message = $"Identifique al cliente para registrar progreso en '{promotion.PromotionName}'",
                Effort = 0
            };
        }

        return null;
    }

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
