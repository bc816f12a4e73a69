using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine.Offline;

/// <summary>
/// Rules the offline cart engine answers — anything else defers to the server preview at
/// the next online sync round. Keeps audit-state integrity: server-driven cap tracking,
/// customer verification, and segment membership all stay server-authoritative.
/// </summary>
public static class OfflinePromotionPolicy
{
    /// <summary>
    /// PromotionType values the offline engine evaluates locally (case-insensitive match).
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PERCENT_DISCOUNT",
        "QUANTITY_OFFER",
        "SCALE",
        "COMBO",
    };

    /// <summary>
    /// Predicate: true when the promotion can be evaluated offline.
    /// Disqualifiers (each falls back to a server-preview pending-ticket local result):
    /// <list type="bullet">
    ///   <item>Capped promotions — server is the source of truth for cap usage.</item>
    ///   <item>Customer-gated promotions — segment membership requires server data.</item>
    ///   <item>Date-trigger promotions — depend on per-customer date arithmetic the offline copy lacks.</item>
    ///   <item>Unsupported PromotionType — handler not registered in the offline engine yet.</item>
    /// </list>
    /// </summary>
    public static bool IsOfflineEvaluable(Promotion promotion)
    {
        // OrdinalIgnoreCase set, so "combo" matches "COMBO"; any type outside the four listed is
        // deferred to the server.
        if (!SupportedTypes.Contains(promotion.PromotionType)) return false;
        // Either cap alone disqualifies, since cap usage counts are tracked on the server.
        if (promotion.MaxUsesTotal.HasValue || promotion.MaxUsesPerCustomer.HasValue) return false;
        if (promotion.RequiresCustomer) return false;
        // Checked independently of RequiresCustomer: a segment-targeted promotion is deferred even
        // when it does not require a customer.
        if (promotion.CustomerSegmentId.HasValue) return false;
        // Only null or empty means no trigger; any other value, even whitespace, sends the
        // promotion to the server.
        if (!string.IsNullOrEmpty(promotion.CustomerDateTrigger)) return false;
        return true;
    }
}
