using System.Collections.Generic;

namespace Valvatra.Promotions.Engine.Model
{
    /// <summary>
    /// Recognized values for <see cref="PromotionScaleDiscountTier.DiscountType"/>. Not
    /// enforced as a closed enum.
    /// </summary>
    public static class PromotionScaleDiscountTypes
    {
        /// <summary>Percentage discount.</summary>
        public const string Percent = "PERCENT";

        /// <summary>Fixed amount discount.</summary>
        public const string FixedAmount = "FIXED_AMOUNT";

        /// <summary>Canonical set of recognized discount types.</summary>
        public static readonly IReadOnlySet<string> All =
            new HashSet<string>(System.StringComparer.Ordinal) { Percent, FixedAmount };
    }
}
