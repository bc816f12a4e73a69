namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos de la orden de despacho de productos con lote de una venta.
/// </summary>
public sealed class LotDispatchReceiptModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTradeName { get; init; }
    public string? BranchName { get; init; }
    public string DocumentNumber { get; init; } = string.Empty;
    public DateTime IssuedAt { get; init; }
    public string? CustomerName { get; init; }
    public string? CashierName { get; init; }
    public IReadOnlyList<LotDispatchProduct> Products { get; init; } = new List<LotDispatchProduct>();
}

public sealed class LotDispatchProduct
{
    public string? Sku { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? UomCode { get; init; }
    /// <summary>
    /// A product can carry several lots. The list is empty by default.
    /// </summary>
    public IReadOnlyList<LotDispatchLot> Lots { get; init; } = new List<LotDispatchLot>();
}

public sealed class LotDispatchLot
{
    public string LotNumber { get; init; } = string.Empty;
    /// <summary>
    /// DateOnly, so it has no time part. Null when no expiry is set.
    /// </summary>
    public DateOnly? ExpiryDate { get; init; }
    /// <summary>
    /// Decimal, so fractional quantities in the unit named by UomCode fit.
    /// </summary>
    public decimal Quantity { get; init; }
}
