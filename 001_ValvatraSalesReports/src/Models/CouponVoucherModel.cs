namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del documento de cupones (descuento o sorteo) emitidos con una venta.
/// </summary>
public sealed class CouponVoucherModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTradeName { get; init; }
    public string? BranchName { get; init; }
    public string DocumentNumber { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerTaxId { get; init; }
    public string? CustomerEmail { get; init; }
    /// <summary>
    /// Empty by default, so a voucher with no coupons has an empty list rather than null.
    /// </summary>
    public IReadOnlyList<CouponVoucherItem> Coupons { get; init; } = new List<CouponVoucherItem>();
    public string? FooterMessage { get; init; }
    public DateTime IssuedAt { get; init; }
}

public sealed class CouponVoucherItem
{
    public string? PromotionName { get; init; }
    public string Code { get; init; } = string.Empty;
    public DateTime? ValidTo { get; init; }
    /// <summary>
    /// Defaults to one use when the issuer does not set it.
    /// </summary>
    public int MaxUses { get; init; } = 1;
    public string? PrintLegend { get; init; }
    public bool IsRaffle { get; init; }
}
