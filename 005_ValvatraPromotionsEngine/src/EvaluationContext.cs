namespace Valvatra.Promotions.Engine;

/// <summary>
/// Working view of the current ticket that the evaluator reads + mutates. Wraps the server's
/// ticket entities (cabecera + detail) and re-projects them into the engine's normalized
/// shape. The engine builds one of these per evaluation pass; on apply it writes the
/// negative “reward” lines back into the wrapped <see cref="Lines"/> collection.
/// </summary>
public class TicketContext
{
    // === cabecera (header) ===
    public int CompanyId { get; set; }
    public int OperationPointId { get; set; }
    /// <summary>
    /// Nullable: a ticket can carry no customer and no customer type.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? CustomerTypeId { get; set; }
    /// <summary>
    /// Date and time stay separate, matching the TransactionDate and TransactionTime that
    /// PromotionEligibilityQuery requires.
    /// </summary>
    public DateOnly TransactionDate { get; set; }
    public TimeOnly TransactionTime { get; set; }
    /// <summary>
    /// Null while no payment method has been selected for the ticket.
    /// </summary>
    public int? PaymentMethodId { get; set; }

    // === detail lines ===
    public List<TicketLine> Lines { get; set; } = new();
}

/// <summary>
/// One line inside <see cref="TicketContext"/>. Mirrors the subset of fields the evaluator
/// reads / writes. Reward lines append a negative-amount entry with
/// <see cref="IsRewardLine"/> = true.
/// </summary>
public class TicketLine
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public int UnitOfMeasureId { get; set; }
    /// <summary>
    /// Decimal, so fractional quantities are representable.
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>Pre-discount, pre-tax unit price (what the engine expects).</summary>
    public decimal BasePrice { get; set; }

    /// <summary>Maps to <see cref="ResolvedPrice.PriceSource"/> upstream — "LIST"/"ITEM_DEFAULT"/"FALLBACK".</summary>
    public string PriceSource { get; set; } = string.Empty;

    public int? PriceListId { get; set; }
    public string? PriceListName { get; set; }
    /// <summary>
    /// Defaults to true, so a line built without copying ResolvedPrice.AllowDiscount is treated as
    /// discountable.
    /// </summary>
    public bool AllowDiscount { get; set; } = true;

    /// <summary>Hierarchy refs — used by ITEM-target promotions.</summary>
    public int CategoryId { get; set; }
    public int DepartmentId { get; set; }
    public int DivisionId { get; set; }
    public int MerchandiseGroupId { get; set; }
    public int BrandId { get; set; }
    /// <summary>
    /// Like the ResolvedPrice hierarchy ids, an unset node reads as zero.
    /// </summary>
    public int PrimarySupplierId { get; set; }

    /// <summary>Live stock — engine uses this for StockGuardSeverity enforcement.</summary>
    public decimal AvailableQuantity { get; set; }

    /// <summary>True for engine-appended negative rewards (kept on the detail flow).</summary>
    public bool IsRewardLine { get; set; }
}
