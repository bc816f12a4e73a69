/*
 * Links a promotion to one operation point. IsEligible rejects a query whose point matches none of
 * the promotion's links.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class PromotionOperationPoint
{
    public int CompanyId { get; set; }
    public int PromotionId { get; set; }
    public int OperationPointId { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}
