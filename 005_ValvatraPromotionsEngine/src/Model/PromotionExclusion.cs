/*
 * Records one excluded entity of a promotion by type and a required id, with optional code and
 * name. It has no active flag and no modification audit.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Promotions.Engine.Model;

public class PromotionExclusion
{
    public int CompanyId { get; set; }
    public long PromotionExclusionId { get; set; }
    public int PromotionId { get; set; }
    public string ExclusionType { get; set; } = string.Empty;
    public int ExclusionEntityId { get; set; }
    public string? ExclusionEntityCode { get; set; }
    public string? ExclusionEntityName { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    [JsonIgnore] public Promotion? Promotion { get; set; }
}
