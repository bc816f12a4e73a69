namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de apertura de caja.
/// </summary>
public sealed class CashOpenReceiptModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? BranchName { get; init; }
    public string? OperationPointName { get; init; }
    public string CashRegisterCode { get; init; } = string.Empty;
    public int SessionNumber { get; init; }
    public DateTime BusinessDate { get; init; }
    public DateTime? OpenedAt { get; init; }
    public string? OpenedByUserName { get; init; }

    public IReadOnlyList<CashReceiptDenomination> CashDenominations { get; init; } = new List<CashReceiptDenomination>();
    public decimal CashDeclared { get; init; }
    public decimal CashExpected { get; init; }
    public decimal CashVariance { get; init; }

    public string? Notes { get; init; }
}

/// <summary>Una denominación contada (billete o moneda) en la apertura o el cierre.</summary>
public sealed class CashReceiptDenomination
{
    public decimal Value { get; init; }
    public int Quantity { get; init; }
    public decimal Amount { get; init; }
}
