/*
 * Decides, without any outside lookups, whether a promotion applies to a transaction described by
 * a query. The query supplies the date, time, customer segments, operation point and payment
 * details. Checks run in a fixed order and return false at the first failure, so the header fields
 * are tested before the collections are scanned.
 */
using Valvatra.Promotions.Engine.Model;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Promotions.Engine.Offline;

public static class PromotionEligibility
{
    public static bool IsEligible(Promotion promotion, PromotionEligibilityQuery query)
    {
        if (!string.Equals(promotion.Status, PromotionStatuses.Approved, StringComparison.Ordinal))
            return false;
        if (!promotion.IsActive)
            return false;
        // Both date bounds are inclusive, so a transaction dated on ValidFrom or on ValidTo
        // passes.
        if (promotion.ValidFrom > query.TransactionDate)
            return false;
        if (promotion.ValidTo.HasValue && promotion.ValidTo.Value < query.TransactionDate)
            return false;
        if (promotion.ValidTimeFrom is { } from && from > query.TransactionTime)
            return false;
        if (promotion.ValidTimeTo is { } to && to < query.TransactionTime)
            return false;
        if (!PromotionValidity.DayOfWeekMatches(promotion, query.TransactionDate.DayOfWeek))
            return false;
        // A cap of 5 with UsesCount 5 fails, while UsesCount 4 passes.
        if (promotion.MaxUsesTotal.HasValue && promotion.UsesCount >= promotion.MaxUsesTotal.Value)
            return false;
        if (promotion.CustomerSegmentId is { } segItem)
        {
            // A query with no segment list fails every segment-restricted promotion.
            if (query.CustomerSegmentIds is null || !query.CustomerSegmentIds.Contains(segItem))
                return false;
        }
        // All here is true only when no linked point matches, so a non-empty list rejects an
        // unlisted point.
        if (promotion.OperationPoints.Count > 0 &&
            promotion.OperationPoints.All(op => op.OperationPointId != query.OperationPointId))
            return false;
        if (query.PaymentMethodId is { } pmid)
        {
            if (promotion.PaymentMethods.Count > 0)
            {
                // A row with CardBrandId 7 and null BankId matches brand 7 with any bank. It fails
                // a query with brand 8 or with no brand, because null does not equal 7.
                bool paymentMethodMatches = promotion.PaymentMethods.Any(pm =>
                    pm.PaymentMethodId == pmid &&
                    (pm.CardBrandId    is null || pm.CardBrandId    == query.CardBrandId)    &&
                    (pm.BankId         is null || pm.BankId         == query.BankId)         &&
                    (pm.DeferredPlanId is null || pm.DeferredPlanId == query.DeferredPlanId));
                if (!paymentMethodMatches) return false;
            }
        }
        else if (promotion.PaymentMethods.Count > 0)
            return false;
        return true;
    }
}
