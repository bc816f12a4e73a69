using System.Collections.Generic;

namespace Valvatra.Promotions.Engine.Model
{
    /// <summary>
    /// Recognized values for the metric of a <see cref="PromotionRewardTrigger"/>.
    /// These aren't enforced as a closed enum.
    /// </summary>
    public static class RewardTriggerMetrics
    {
        /// <summary>Trigger measured on quantity.</summary>
        public const string Quantity = "QUANTITY";

        /// <summary>Trigger measured on amount.</summary>
        public const string Amount = "AMOUNT";

        /// <summary>Canonical set of recognized metric values — for matching/validation, not enforced as a closed enum.</summary>
        public static readonly IReadOnlySet<string> All =
            new HashSet<string>(System.StringComparer.Ordinal) { Quantity, Amount };
    }
}
