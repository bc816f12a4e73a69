namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de venta (factura, nota de venta, devolución) tal como se imprime.
/// </summary>
public sealed class SaleReceiptModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTradeName { get; init; }
    public string? CompanyTaxId { get; init; }
    public string? CompanyAddress { get; init; }
    public string? CompanyPhone { get; init; }
    public string? CompanyWebsite { get; init; }
    public string? CompanyEmail { get; init; }
    public string? SpecialContributorResolution { get; init; }
    public string? BranchName { get; init; }

    public string DocumentTypeLabel { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public string? StatusLabel { get; init; }
    public string? FiscalAccessKey { get; init; }

    /// <summary>True mientras la clave de acceso se está generando (aún no hay clave que imprimir).</summary>
    public bool FiscalKeyInProgress { get; init; }
    public bool IsReturn { get; init; }

    /// <summary>Documento al que modifica una devolución o un movimiento de tarjeta de regalo.</summary>
    public string? OriginalDocumentNumber { get; init; }

    /// <summary>Instante de emisión en UTC; se imprime en la hora local de las opciones.</summary>
    public DateTime IssuedAt { get; init; }
    public string CashierName { get; init; } = string.Empty;
    public string? SalespersonName { get; init; }

    public string? CustomerName { get; init; }
    public string? CustomerTaxId { get; init; }
    public string? CustomerAddress { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CustomerEmail { get; init; }

    public string CurrencyCode { get; init; } = "USD";
    public IReadOnlyList<SaleReceiptLine> Lines { get; init; } = new List<SaleReceiptLine>();
    public IReadOnlyList<SaleReceiptTaxLine> Taxes { get; init; } = new List<SaleReceiptTaxLine>();
    public IReadOnlyList<SaleReceiptGiftCardLine> GiftCardLines { get; init; } = new List<SaleReceiptGiftCardLine>();
    public IReadOnlyList<SaleReceiptBenefitLine> Benefits { get; init; } = new List<SaleReceiptBenefitLine>();
    public IReadOnlyList<SaleReceiptPaymentLine> Payments { get; init; } = new List<SaleReceiptPaymentLine>();

    /// <summary>Subtotal neto antes de descuentos.</summary>
    public decimal SubtotalNet { get; init; }
    public decimal DiscountNet { get; init; }

    /// <summary>Neto después de descuentos.</summary>
    public decimal SubTotal { get; init; }
    public decimal BaseExempt { get; init; }
    public decimal Total { get; init; }
    public decimal TotalPaid { get; init; }
    public decimal ChangeAmount { get; init; }

    public decimal PointsRedeemed { get; init; }
    public decimal PointsEarned { get; init; }

    public string? FooterMessage { get; init; }
}

public sealed class SaleReceiptLine
{
    public string? Sku { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? UomCode { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal DiscountAmount { get; init; }

    /// <summary>Subtotal de la línea sin impuestos (lo que se imprime).</summary>
    public decimal LineSubTotal { get; init; }
    public decimal LineTotal { get; init; }
}

public sealed class SaleReceiptTaxLine
{
    public string? Label { get; init; }

    /// <summary>Tarifa en porcentaje (12 = 12 %).</summary>
    public decimal Rate { get; init; }
    public decimal TaxableBase { get; init; }
    public decimal TaxAmount { get; init; }
}

public sealed class SaleReceiptGiftCardLine
{
    public string MaskedNumber { get; init; } = string.Empty;
    public string OperationLabel { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal BalanceAfter { get; init; }

    /// <summary>Null = la tarjeta no vence.</summary>
    public DateTime? ExpiresOn { get; init; }
}

public sealed class SaleReceiptBenefitLine
{
    public string PromotionName { get; init; } = string.Empty;
    public decimal DiscountAmount { get; init; }
}

public sealed class SaleReceiptPaymentLine
{
    public string Label { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}
