namespace Valvatra.Promotions.Engine;

/// <summary>
/// Result of resolving a product's price against the applicable price list(s) for the
/// current operation point. Identical shape on server and client — no platform-specific
/// types.
///
/// Tax fields are NOT in this record — promotion engines must never touch tax. They flow
/// through the existing <c>ITaxService</c> on the ticket-line list.
/// </summary>
public record ResolvedPrice
{
    /// <summary>
    /// ProductCode and ProductName default to empty rather than null, so readers can use them
    /// without null checks even when a resolver leaves them unset.
    /// </summary>
    public int ProductId { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Sale price before any promotion is applied.</summary>
    public decimal BasePrice { get; init; }

    /// <summary>"LIST" | "ITEM_DEFAULT" | "FALLBACK" — describes which source produced BasePrice.</summary>
    public string PriceSource { get; init; } = string.Empty;

    /// <summary>
    /// Nullable: a resolved price can carry no price list reference, so consumers must not assume a
    /// list id or name exists.
    /// </summary>
    public int? PriceListId { get; init; }
    public string? PriceListName { get; init; }

    /// <summary>
    /// False when the price list line is marked <c>AllowDiscount=0</c>. Promotion engines
    /// must skip lines flagged false from any percent / fixed-amount discount stacking.
    /// </summary>
    public bool AllowDiscount { get; init; } = true;

    /// <summary>Category / department / division / brand / supplier — needed by ITEM-target
    /// promotions whose RequiredCategoryId / RequiredDepartmentId etc. point at hierarchy
    /// nodes rather than concrete product rows.</summary>
    public int CategoryId { get; init; }
    /// <summary>
    /// These hierarchy ids are non-nullable ints, so a node that was never set reads as zero, not
    /// null.
    /// </summary>
    public int DepartmentId { get; init; }
    public int DivisionId { get; init; }
    public int MerchandiseGroupId { get; init; }
    public int BrandId { get; init; }
    public int PrimarySupplierId { get; init; }

    public int SalesUomId { get; init; }
}
