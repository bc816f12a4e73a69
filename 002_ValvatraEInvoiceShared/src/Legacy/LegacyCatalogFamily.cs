namespace Valvatra.EInvoice.Shared.Legacy;

/// <summary>
/// LEG-REC (ADR-DW-005 §D1): the closed v1 family set. One constant per key in an VALVATRA legacy
/// catalog snapshot’s top-level <c>families</c> object (ADR-DW-005 §D7). There is NO universal
/// code field (eForma: DocumentCode XML, MovementCode JSON, Tax is nested) — the family key +
/// per-family slot translation is app code (ADR-DW-005 §D1/§D6). The resolver crosses exactly
/// <see cref="Importable"/>; the other four are VALVATRA↔VALVATRA detail a v1 import must not rewrite
/// (ADR-DW-005 §D3).
/// </summary>
public static class LegacyCatalogFamily
{
    /// <summary>
    /// Values are the exact upper-snake snapshot keys. IsKnown compares ordinally, so "tax" fails
    /// IsKnown even though the snapshot reader, which ignores case, would still find a "tax" key.
    /// </summary>
    public const string Tax = "TAX";
    public const string IdentificationType = "IDENTIFICATION_TYPE";
    public const string PaymentMethod = "PAYMENT_METHOD";
    public const string WithholdingCode = "WITHHOLDING_CODE";
    public const string WithholdingType = "WITHHOLDING_TYPE";
    /// <summary>
    /// The last four are in All but not in Importable. IsKnown accepts them, while the resolver
    /// crosses only the Importable five.
    /// </summary>
    public const string ForeignTaxRegime = "FOREIGN_TAX_REGIME";
    public const string DoubleTaxationTreaty = "DOUBLE_TAXATION_TREATY";
    public const string ForeignPaymentLegalNorm = "FOREIGN_PAYMENT_LEGAL_NORM";
    public const string PreferentialRegimePayment = "PREFERENTIAL_REGIME_PAYMENT";

    /// <summary>All nine families, snapshot order (artifact §7.3, ADR-DW-005 §D6).</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Tax,
        IdentificationType,
        PaymentMethod,
        WithholdingCode,
        WithholdingType,
        ForeignTaxRegime,
        DoubleTaxationTreaty,
        ForeignPaymentLegalNorm,
        PreferentialRegimePayment,
    ];

    /// <summary>The v1-importable set (ADR-DW-005 §D6).</summary>
    public static readonly IReadOnlyList<string> Importable =
    [
        Tax,
        IdentificationType,
        PaymentMethod,
        WithholdingCode,
        WithholdingType,
    ];

    /// <summary>True only for a known family name (invariant 2 — the CHECK allow-list the
    /// resolver pre-validates in memory).</summary>
    public static bool IsKnown(string? family) => family is not null && All.Contains(family, StringComparer.Ordinal);
}
