namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del estado de cuenta de puntos de fidelización (A4).
/// </summary>
public sealed class LoyaltyAccountStatementModel
{
    /// <summary>
    /// False by default.
    /// </summary>
    public bool IsEnglish { get; init; }
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTaxId { get; init; }
    public string? CompanyAddress { get; init; }
    public string ProgramName { get; init; } = string.Empty;
    public DateTime GeneratedAt { get; init; }

    public string CustomerName { get; init; } = string.Empty;
    public string? CustomerTaxId { get; init; }
    public string? CardNumber { get; init; }
    public string? TierLabel { get; init; }
    public bool IsBlocked { get; init; }

    /// <summary>
    /// Defaults to "$" when not set.
    /// </summary>
    public string CurrencySymbol { get; init; } = "$";
    public decimal PointsBalance { get; init; }
    public decimal BalanceMonetary { get; init; }
    public decimal ExpiringPoints30d { get; init; }
    public decimal ExpiringMonetary30d { get; init; }
    /// <summary>
    /// Lifetime totals are stored as given and are not summed from Kardex, which KardexFilterLabel
    /// shows may be filtered.
    /// </summary>
    public decimal LifetimeEarned { get; init; }
    public decimal LifetimeRedeemed { get; init; }
    public decimal LifetimeExpired { get; init; }
    public decimal LifetimeAdjust { get; init; }

    public string? KardexFilterLabel { get; init; }
    /// <summary>
    /// Empty by default. Each entry carries its own PointsBalanceAfter, and nothing here recomputes
    /// it from Points.
    /// </summary>
    public IReadOnlyList<LoyaltyKardexEntry> Kardex { get; init; } = new List<LoyaltyKardexEntry>();
}

public sealed class LoyaltyKardexEntry
{
    public DateTime BusinessDate { get; init; }
    public string TypeLabel { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Points { get; init; }
    public decimal PointsBalanceAfter { get; init; }
    public DateTime? ExpiresAt { get; init; }
}
