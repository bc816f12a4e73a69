namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos del comprobante de una operación de pago con tarjeta dentro de una venta (lo que la impresora
/// del voucher imprimiría). Una venta puede traer varios (uno por cada tarjeta usada).
/// </summary>
public sealed class CardPaymentVoucherModel
{
    /// <summary>
    /// Copy is a value type; when not set it keeps the enum's default member.
    /// </summary>
    public CardVoucherCopy Copy { get; init; }
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTradeName { get; init; }
    public string? CompanyTaxId { get; init; }
    public string? CompanyAddress { get; init; }
    public string? CompanyPhone { get; init; }
    public string? BranchName { get; init; }
    public string DocumentNumber { get; init; } = string.Empty;
    public DateTime IssuedAt { get; init; }
    public string CashierName { get; init; } = string.Empty;
    public string CurrencyCode { get; init; } = "USD";

    /// <summary>
    /// This defaults to an empty item rather than null.
    /// </summary>
    public CardVoucherItem Voucher { get; init; } = new();
}

/// <summary>
/// Una operación con tarjeta dentro de la venta: el consumo original o su anulación. El signo de los intereses
/// lo da el signo de <see cref="ChargedAmount"/>.
/// </summary>
public sealed class CardVoucherItem
{
    /// <summary>True = anulación.</summary>
    public bool IsVoid { get; init; }
    public string Mid { get; init; } = string.Empty;
    public string Tid { get; init; } = string.Empty;
    public string? AcquirerName { get; init; }
    /// <summary>PAN ya enmascarado (ej. "511404******5554"); el PAN completo jamás se imprime.</summary>
    public string? CardMaskedPan { get; init; }
    public string? CardExpiry { get; init; }
    public string? CardHolderName { get; init; }
    /// <summary>"VISA" | "MASTERCARD" | "MAESTRO".</summary>
    public string? CardBrandName { get; init; }
    /// <summary>"CREDIT" | "DEBIT".</summary>
    public string? CardType { get; init; }
    /// <summary>Cómo se obtuvieron los datos de la tarjeta, como texto libre ya traducido por el caller; null si no aplica.</summary>
    public string? ReadModeLabel { get; init; }
    public string? AuthorizationCode { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? BatchNumber { get; init; }
    /// <summary>Número de cuotas; null o 0 = no es a MSI.</summary>
    public int? Installments { get; init; }
    /// <summary>
    /// HasInterest alone never shows the interest block. A DEBIT card, in any letter case, or
    /// Installments null or 0 hides it, while a null CardType counts as not debit. Interest takes
    /// the sign of ChargedAmount: charged -50 with interest 4.20 gives -4.20 and a grand total of
    /// -54.20. A charged amount of 0 counts as positive.
    /// </summary>
    public bool HasInterest { get; init; }
    public int? GraceMonths { get; init; }
    /// <summary>Monto de intereses.</summary>
    public decimal? InterestAmount { get; init; }
    /// <summary>Tasa de IVA como fracción (ej. 0.15m = 15%).</summary>
    public decimal TaxRate { get; init; }
    /// <summary>Base imponible (objeto de IVA), SIN IVA.</summary>
    public decimal TaxableBase { get; init; }
    /// <summary>Base 0.</summary>
    public decimal ZeroBase { get; init; }
    /// <summary>Subtotal = TaxableBase + ZeroBase.</summary>
    public decimal SubTotal { get; init; }
    /// <summary>IVA calculado.</summary>
    public decimal Tax { get; init; }
    /// <summary>Monto total cobrado en la operación.</summary>
    public decimal ChargedAmount { get; init; }
    /// <summary>AID del chip EMV; puede ser null.</summary>
    public string? EmvAid { get; init; }
    public string? EmvCryptogram { get; init; }
    /// <summary>"002" (firma) | "016" (sin firma). "025" se trata igual que "016". null = no determinado.</summary>
    public string? PublicityCode { get; init; }
    /// <summary>Mensaje de publicidad, p.ej.: "NO REQUIERE FIRMA".</summary>
    public string? AdvertisingMessage { get; init; }

    // ---- presentación del interés: las débito nunca generan intereses ----

    public bool IsDebit => string.Equals(CardType, "DEBIT", StringComparison.OrdinalIgnoreCase);

    /// <summary>True cuando el documento no requiere firma ("016" o "025").</summary>
    public bool IsNoSignature => PublicityCode is "016" or "025";

    /// <summary>El bloque de intereses se muestra sólo en crédito con intereses y cuotas &gt; 0.</summary>
    public bool ShowsInterestLines => !IsDebit && HasInterest && Installments is > 0;

    /// <summary><see cref="InterestAmount"/> con el signo de <see cref="ChargedAmount"/>.</summary>
    public decimal SignedInterestAmount =>
        (ChargedAmount < 0 ? -1m : 1m) * (InterestAmount ?? 0m);

    /// <summary><see cref="ChargedAmount"/> más <see cref="SignedInterestAmount"/>.</summary>
    public decimal GrandTotal => ChargedAmount + SignedInterestAmount;

    /// <summary>Es a MSI (crédito con cuotas &gt; 0).</summary>
    public bool IsDeferred => !IsDebit && Installments is > 0;
}
