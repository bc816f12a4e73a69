/*
 * Declares the result and snapshot shapes for offline sync: catalog readiness, raw device and
 * payment settings as JSON, and per-user POS assignments. Assignment rows carry permission flags,
 * a discount cap and an optional date window. The resolved assignment keeps the same flags but
 * drops the dates and discount, adding IsAssigned and IsEffective instead, while the discount
 * travels separately in the overlay result.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public sealed record CatalogStatusResult(
    List<CollectionStatus> Collections,
    FiscalLeaseStatus FiscalLease,
    string Readiness);

/// <summary>
/// LastSyncAtUtc is nullable, so a snapshot can come back with no recorded sync time; Config stays
/// an unparsed JsonElement.
/// </summary>
public sealed record DeviceConfigSnapshotResult(
    DateTime? LastSyncAtUtc,
    System.Text.Json.JsonElement Config);

public sealed class AgentAssignmentSnapshot
{
    public List<AgentAssignmentRow> Assignments { get; set; } = new();
}

public sealed class AgentAssignmentRow
{
    public string UserName { get; set; } = string.Empty;
    public string? PosRole { get; set; }
    public decimal MaxDiscountPercent { get; set; }
    public bool CanViewStoreTransactions { get; set; }
    public bool CanSuspendTransaction { get; set; }
    public bool CanApplyPromotion { get; set; }
    public bool CanDoCrossStore { get; set; }
    public bool CanDeliver { get; set; }
    public bool CanRegisterLostSale { get; set; }
    public bool CanSellOnCredit { get; set; }
    public bool CanOpenDrawer { get; set; }
    public bool CanViewInventory { get; set; }
    public bool CanViewSales { get; set; }
    public bool CanViewGoals { get; set; }
    public bool CanViewFeatured { get; set; }
    public bool CanViewRecipes { get; set; }
    /// <summary>
    /// Both bounds are nullable day values with no time of day.
    /// </summary>
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
}

/// <summary>
/// Assignment and MaxDiscountPercent are both nullable, so the overlay can carry a sync time with
/// neither set.
/// </summary>
public sealed record AssignmentOverlayResult(
    DateTime? LastSyncAtUtc,
    AgentResolvedAssignment? Assignment,
    decimal? MaxDiscountPercent);

public sealed record AgentResolvedAssignment(
    bool IsAssigned,
    bool IsEffective,
    string? PosRole,
    bool CanViewStoreTransactions,
    bool CanSuspendTransaction,
    bool CanApplyPromotion,
    bool CanDoCrossStore,
    bool CanDeliver,
    bool CanRegisterLostSale,
    bool CanSellOnCredit,
    bool CanOpenDrawer,
    bool CanViewInventory,
    bool CanViewSales,
    bool CanViewGoals,
    bool CanViewFeatured,
    bool CanViewRecipes);

public sealed record PaymentCatalogSnapshotResult(
    DateTime? LastSyncAtUtc,
    System.Text.Json.JsonElement Catalog);
