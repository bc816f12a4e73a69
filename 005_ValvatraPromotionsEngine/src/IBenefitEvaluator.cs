namespace Valvatra.Promotions.Engine;

/// <summary>
/// Strategy interface for benefit types. Each implementation handles a specific promo
/// type: PERCENTAGE, FIXED_AMOUNT, FREE_PRODUCT, FIXED_TOTAL, BUNDLE, SCALE, CROSSED.
///
/// Implementations are stateless. They receive the promotion, the ticket context, and
/// the matched lines, and return a <see cref="BenefitResult"/> describing what discount
/// applies and how. To add a new benefit type, implement this interface and register the
/// instance in <see cref="BenefitEvaluatorRegistry"/> — no other file needs to change.
/// </summary>
using Valvatra.Promotions.Engine.Model;

/// <summary>
/// Evaluators must be stateless because one instance serves all tickets.
/// </summary>
public interface IBenefitEvaluator
{
    /// <summary>
    /// The PromotionType this evaluator handles (matches
    /// <see cref="PromotionTypes"/> constants).
    /// </summary>
    string PromotionType { get; }

    /// <summary>
    /// Computes the discount this promotion would apply given the ticket state.
    /// Returns IsApplicable=false when the context doesn't trigger this promotion's benefits.
    /// </summary>
    BenefitResult Evaluate(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines);

    /// <summary>
    /// Detects whether the customer is close to activating this promotion.
    /// E.g., "Buy 3 shirts" when they have 2. Returns null if not applicable.
    /// </summary>
    NearMissHint? DetectNearMiss(Promotion promotion, TicketContext context, IReadOnlyList<TicketLine> matchedLines);
}
