/*
 * Resolves loyalty accruals so that, within each loyalty program, every product earns from a
 * single promotion, and returns per-product multipliers plus per-promotion bonus points. Accruals
 * are grouped by program and ordered by priority, then promotion id, and the first accrual to
 * claim a product keeps it. Bonuses come only from accruals that won at least one product and have
 * nonzero bonus points.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvatra.Promotions.Engine;

public static class LoyaltyAccrualResolver
{
    public readonly record struct AccrualLine(
        int ProductId,
        int LoyaltyProgramId,
        int PromotionId,
        decimal Multiplier);

    public readonly record struct AccrualBonus(
        int PromotionId,
        int LoyaltyProgramId,
        int BonusPoints);

    public readonly record struct ResolvedAccruals(
        IReadOnlyList<AccrualLine> Lines,
        IReadOnlyList<AccrualBonus> Bonuses);

    public static ResolvedAccruals Resolve(IEnumerable<LoyaltyAccrualResult> accruals)
    {
        var lines = new List<AccrualLine>();
        var bonuses = new List<AccrualBonus>();

        foreach (var programGroup in accruals.GroupBy(a => a.LoyaltyProgramId))
        {
            var firstByProduct = new Dictionary<int, LoyaltyAccrualResult>();

            // A lower Priority wins, and ties go to the lower PromotionId. Example: A (priority 1,
            // id 9) and B (priority 1, id 4) both cover product 7, so B claims it.
            foreach (var accrual in programGroup.OrderBy(a => a.Priority).ThenBy(a => a.PromotionId))
            {
                foreach (var productId in accrual.AffectedProductIds)
                {
                    // TryAdd keeps the first claimant, so later accruals never overwrite a product
                    // already taken.
                    firstByProduct.TryAdd(productId, accrual);
                }
            }

            foreach (var (productId, accrual) in firstByProduct)
            {
                lines.Add(new AccrualLine(productId, programGroup.Key, accrual.PromotionId, accrual.PointsMultiplier));
            }

            // Distinct stops an accrual that won several products from adding its bonus more than
            // once.
            foreach (var accrual in firstByProduct.Values.Distinct())
            {
                if (accrual.BonusPoints != 0)
                {
                    bonuses.Add(new AccrualBonus(accrual.PromotionId, programGroup.Key, accrual.BonusPoints));
                }
            }
        }

        return new ResolvedAccruals(lines, bonuses);
    }
}
