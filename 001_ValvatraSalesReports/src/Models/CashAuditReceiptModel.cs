namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de un arqueo de caja.
/// </summary>
public sealed class CashAuditReceiptModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? CompanyAddress { get; init; }
    public string? CompanyPhone { get; init; }
    public string? BranchName { get; init; }
    public string? OperationPointName { get; init; }
    public string CashRegisterCode { get; init; } = string.Empty;
    public int SessionNumber { get; init; }
    public DateTime BusinessDate { get; init; }
    public string CurrencyCode { get; init; } = "USD";

    /// <summary>Identificador del arqueo (folio del comprobante).</summary>
    public long CashAuditId { get; init; }

    /// <summary>Número de vuelta del arqueo dentro de la sesión (folio legible del comprobante).</summary>
    public short AuditNumber { get; init; }

    /// <summary>TRUE = conteo cegado del cajero; FALSE = conteo abierto.</summary>
    public bool IsBlindCount { get; init; }
    public string RequestedByUserName { get; init; } = string.Empty;
    public string CountedByUserName { get; init; } = string.Empty;
    public DateTime? CompletedAt { get; init; }

    // ===== Conteo de efectivo =====

    public decimal OpeningCashDeclared { get; init; }
    public decimal SystemCashIn { get; init; }
    public decimal SystemCashOut { get; init; }

    /// <summary>Remesas a bóveda: salida de efectivo de la caja.</summary>
    public decimal SystemBankDrops { get; init; }
    /// <summary>
    /// SystemCash is its own input. This model does not compute it from opening cash, cash in, cash
    /// out and bank drops.
    /// </summary>
    public decimal SystemCash { get; init; }
    public decimal PhysicalCash { get; init; }
    /// <summary>
    /// CashVariance, TotalVariance and HasVariance are not derived here from SystemCash and
    /// PhysicalCash. Each is taken as the caller supplies it, so they can disagree.
    /// </summary>
    public decimal CashVariance { get; init; }

    /// <summary>Faltantes y sobrantes (efectivo + electrónico) del arqueo.</summary>
    public decimal TotalVariance { get; init; }
    public bool HasVariance { get; init; }

    public string? AuditReason { get; init; }

    /// <summary>Observaciones libres del cajero.</summary>
    public string? CashierNote { get; init; }

    /// <summary>Nota del supervisor sobre la autorización del arqueo.</summary>
    public string? SupervisorNote { get; init; }

    /// <summary>
    /// This defaults to an empty list, so an audit with no counted denominations has an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<CashAuditReceiptDenomination> Denominations { get; init; } = new List<CashAuditReceiptDenomination>();

    // ===== Cobros no efectivo =====

    /// <summary>Formas de pago no efectivo del arqueo.</summary>
    public IReadOnlyList<CashAuditReceiptTender> NonCashTenders { get; init; } = new List<CashAuditReceiptTender>();

    public int SystemTransactionCount { get; init; }
}

/// <summary>
/// Una línea del conteo por denominación: billetes/monedas contados en un arqueo.
/// </summary>
/// <param name="Value">
/// Valor nominal de una denominación reconocida, o <c>null</c> para líneas no mapeables a un valor estándar.
/// </param>
/// <param name="Description">Etiqueta legible de la denominación (p. ej. "$20", "50¢", "Vales").</param>
/// <param name="Quantity">Cantidad contada de esa denominación.</param>
/// <param name="Amount">Monto total de la línea.</param>
public sealed record CashAuditReceiptDenomination(decimal? Value, string Description, int Quantity, decimal Amount);

/// <summary>Una forma de pago no efectivo del arqueo: lo contado frente a lo que registra el sistema.</summary>
public sealed record CashAuditReceiptTender(string Name, decimal PhysicalAmount, decimal SystemAmount);
