namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de un movimiento de efectivo (ingreso, egreso o depósito a bóveda).
/// </summary>
public sealed class CashMovementReceiptModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? BranchName { get; init; }
    public string? OperationPointName { get; init; }

    /// <summary>"CASH_IN" | "CASH_OUT" | "BANK_DROP".</summary>
    public string MovementType { get; init; } = string.Empty;
    public string? MovementNumber { get; init; }
    public long CashMovementId { get; init; }
    public string? CashRegisterCode { get; init; }
    public int SessionNumber { get; init; }
    public DateTime BusinessDate { get; init; }
    public DateTime? CreatedAt { get; init; }
    public string? RecordedBy { get; init; }
    public string? AuthorizedBy { get; init; }
    public string? ReasonCode { get; init; }
    public string? ReasonDescription { get; init; }
    public string? Beneficiary { get; init; }

    /// <summary>Sobre o bolsa del depósito.</summary>
    public string? DocumentNumber { get; init; }
    public decimal Amount { get; init; }
    public decimal? CashBalanceAfter { get; init; }
    public string? Notes { get; init; }
}
