namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del recibo de cobro de cartera (abono a facturas a crédito).
/// </summary>
public sealed class CreditPaymentReceiptModel
{
    public long CreditPaymentReceiptId { get; init; }
    /// <summary>
    /// Nullable, unlike the numeric id above, so a receipt can exist without a document number.
    /// </summary>
    public string? DocumentNumber { get; init; }

    /// <summary>"VOIDED" imprime el bloque de anulación.</summary>
    public string Status { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? BranchName { get; init; }
    public string? OperationPointName { get; init; }
    public string? CashRegisterCode { get; init; }
    public int SessionNumber { get; init; }
    public DateTime BusinessDate { get; init; }
    public DateTime? CreatedAt { get; init; }
    public string? RecordedBy { get; init; }

    public string CustomerName { get; init; } = string.Empty;
    public string? CustomerTaxId { get; init; }

    /// <summary>
    /// Invoices and Payments default to empty lists. The balances and amounts on each line are
    /// stored as given; nothing here derives one from the others.
    /// </summary>
    public IReadOnlyList<CreditPaymentReceiptInvoiceLine> Invoices { get; init; } = new List<CreditPaymentReceiptInvoiceLine>();
    public decimal TotalAmount { get; init; }
    public IReadOnlyList<CreditPaymentReceiptPaymentLine> Payments { get; init; } = new List<CreditPaymentReceiptPaymentLine>();

    /// <summary>
    /// These void fields are nullable. They feed the void block that Status "VOIDED" prints.
    /// </summary>
    public string? VoidedBy { get; init; }
    public DateTime? VoidedAt { get; init; }
    public string? VoidReason { get; init; }
    public string? ExternalReceiptNumber { get; init; }
}

public sealed class CreditPaymentReceiptInvoiceLine
{
    public string InvoiceNumber { get; init; } = string.Empty;
    public decimal AmountApplied { get; init; }
    public decimal BalanceBefore { get; init; }
    public decimal BalanceAfter { get; init; }
}

public sealed class CreditPaymentReceiptPaymentLine
{
    public string PaymentMethodName { get; init; } = string.Empty;
    public string? CardBrandName { get; init; }
    /// <summary>
    /// Kept as plain text. The model does not check that it holds four digits.
    /// </summary>
    public string? CardLastFour { get; init; }
    public decimal Amount { get; init; }
    public string? ReferenceNumber { get; init; }
}
