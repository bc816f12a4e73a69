/*
 * Limits a promotion to one payment method, optionally narrowed by card brand, bank and deferred
 * plan. In IsEligible, each null narrowing field matches any query value, while PaymentMethodId
 * must always match.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class PromotionPaymentMethod
{
    public int CompanyId { get; set; }
    public long PromotionPaymentMethodId { get; set; }
    public int PromotionId { get; set; }
    public int PaymentMethodId { get; set; }
    public string? PaymentMethodCode { get; set; }
    public int? CardBrandId { get; set; }
    public string? CardBrandName { get; set; }
    public int? BankId { get; set; }
    public string? BankName { get; set; }
    public int? DeferredPlanId { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}
