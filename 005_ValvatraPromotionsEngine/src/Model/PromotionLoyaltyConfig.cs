/*
 * Carries a promotion's loyalty program link, points multiplier and bonus points, with no audit
 * fields.
 */
namespace Valvatra.Promotions.Engine.Model;

public class PromotionLoyaltyConfig
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public int LoyaltyProgramId { get; set; }
    public decimal PointsMultiplier { get; set; }
    public int BonusPoints { get; set; }
}
