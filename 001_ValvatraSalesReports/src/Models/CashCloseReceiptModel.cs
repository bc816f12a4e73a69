namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de cierre de caja (arqueo final de la sesión).
/// </summary>
public sealed class CashCloseReceiptModel
{
    /// <summary>
    /// Defaults to an empty string, never null, unlike the optional header fields below.
    /// </summary>
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? BranchName { get; init; }
    public string? OperationPointName { get; init; }
    public string? StatusLabel { get; init; }
    public string CashRegisterCode { get; init; } = string.Empty;
    public int SessionNumber { get; init; }
    public DateTime BusinessDate { get; init; }
    public DateTime? OpenedAt { get; init; }
    public DateTime? ClosedAt { get; init; }
    public string? OpenedByUserName { get; init; }
    public string? ClosedByUserName { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a model built without denominations holds no lines instead of
    /// null.
    /// </summary>
    public IReadOnlyList<CashReceiptDenomination> CashDenominations { get; init; } = new List<CashReceiptDenomination>();
    public decimal CashDeclared { get; init; }
    public decimal CashExpected { get; init; }
    public decimal CashVariance { get; init; }

    /// <summary>False oculta lo esperado y las diferencias (cierre ciego).</summary>
    public bool CanViewExpected { get; init; }
    /// <summary>
    /// Holds only non-cash tenders. Cash is reported apart through CashDeclared, CashExpected and
    /// CashVariance. Empty by default.
    /// </summary>
    public IReadOnlyList<CashCloseTenderLine> TenderLines { get; init; } = new List<CashCloseTenderLine>();
    public decimal TotalVariance { get; init; }

    public decimal TotalSales { get; init; }
    public decimal TotalReturns { get; init; }
    public decimal NetSales { get; init; }
    public decimal CashIn { get; init; }
    public decimal CashOut { get; init; }
    public decimal BankDrops { get; init; }
    public int TransactionCount { get; init; }

    public string? Notes { get; init; }
}

/// <summary>Una forma de pago no efectivo del cierre.</summary>
public sealed class CashCloseTenderLine
{
    public string Label { get; init; } = string.Empty;
    public decimal Expected { get; init; }
    public decimal Declared { get; init; }
    public decimal Variance { get; init; }
}
