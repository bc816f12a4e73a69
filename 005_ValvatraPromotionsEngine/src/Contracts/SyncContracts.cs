/*
 * Payloads for the sync endpoints: one carries full Promotion model objects and the other carries
 * card BIN rows. Both stamp ContractVersion from a per-type constant, currently 1, and default
 * IsFullSnapshot to true, so a response built without setting that flag reads as a complete
 * snapshot.
 */
namespace Valvatra.Promotions.Engine.Contracts;

using System.ComponentModel.DataAnnotations;
using Valvatra.Promotions.Engine.Model;

public class PromotionSyncResponse
{
    public const int CurrentVersion = 1;

    public int ContractVersion { get; set; } = CurrentVersion;
    public DateTime ServerTime { get; set; }
    public bool IsFullSnapshot { get; set; } = true;
    public List<Promotion> Promotions { get; set; } = [];
}

public class CardBinSyncResponse
{
    public const int CurrentVersion = 1;

    public int ContractVersion { get; set; } = CurrentVersion;
    public DateTime ServerTime { get; set; }
    public bool IsFullSnapshot { get; set; } = true;
    public List<CardBinSyncItem> CardBins { get; set; } = [];
}

public class CardBinSyncItem
{
    public int CardBinId { get; set; }
    public int BankId { get; set; }
    public int CardBrandId { get; set; }
    public string BinPrefix { get; set; } = string.Empty;
    public string CardType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
