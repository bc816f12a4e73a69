namespace Valvatra.Promotions.Engine.Contracts;

using System.ComponentModel.DataAnnotations;

public class SimulateRequest
{
    [Required]
    public int OperationPointId { get; set; }
    public int? CustomerId { get; set; }
    public int? CustomerTypeId { get; set; }

    /// <summary>
    /// Optional; when present it must not exceed 20 characters.
    /// </summary>
    [StringLength(20)]
    public string? CustomerIdentificationNumber { get; set; }

    [Required]
    public DateOnly TransactionDate { get; set; }

    [Required]
    public TimeOnly TransactionTime { get; set; }

    // PK_PaymentMethod — required when running per-payment-method simulate.
    public int? PaymentMethodId { get; set; }

    // Optional card context — lets card-brand / card-bank-bin promotions
    // (BENEFITS/DEFERRED_PLAN) match at simulate time.
    public int? CardBrandId { get; set; }
    /// <summary>
    /// Used with CardBrandId to let bank-specific card promotions match.
    /// </summary>
    public int? BankId { get; set; }
    public int? DeferredPlanId { get; set; }

    // Coupons already validated by the caller (POS asks Promotions Engine
    // Validate per coupon and forwards the result here). Promotions whose
    // AllowedCoupons list is non-empty require a match in this collection.
    public List<RedeemedCouponDto> RedeemedCoupons { get; set; } = [];

    // When true, SCALE/CROSSED near-miss detection is skipped and
    // `Accumulations` stays empty. The response reconciler runs a second
    // recalc per viable payment method to rebuild those fields against the
    // correct ticket context (PostPaymentContext mutates Total/HasDeferred,
    // so an ExcludeComboOverlay-only second run would not be equivalent).
    public bool IncludeNearMisses { get; set; } = true;

    // Drops PROMOTION_COMBOS overlays from the response. Set on reconciler
    // sub-calls: a method-scoped overlay (e.g. "pagá con Mastercard y llevá
    // 2 sodas") cannot be a free reconciler pick — it would land on methods
    // the overlay was never meant to favor.
    public bool ExcludeComboOverlay { get; set; }

    // POST-only escape hatch: when true, the snapshot's draft promotions are
    // applied — never loaded from the database, so an open draft cannot leak
    // live. Live POS callers leave this false; the admin product-impact
    // explorer passes true to preview an unsaved draft.
    public bool IncludeDraftPromotions { get; set; }

    /// <summary>
    /// Between 1 and 500 lines per ticket; an empty list fails validation.
    /// </summary>
    [Required, MinLength(1, ErrorMessage = "At least one line is required"), MaxLength(500, ErrorMessage = "A ticket cannot have more than 500 lines")]
    public List<SimulateRequestLine> Lines { get; set; } = [];
}

/// <summary>
/// A coupon already validated by the caller, tied to one promotion.
/// </summary>
public class RedeemedCouponDto
{
    [Required]
    public int PromotionId { get; set; }

    [Required]
    [StringLength(30)]
    public string CouponCode { get; set; } = string.Empty;
}

public class SimulateRequestLine
{
    [Required]
    public int ProductId { get; set; }

    [Required]
    public int UnitOfMeasureId { get; set; }

    /// <summary>
    /// Zero and negative quantities are rejected; the smallest accepted value is 0.0001.
    /// </summary>
    [Required]
    [Range(0.0001, double.MaxValue, ErrorMessage = "Quantity must be greater than 0")]
    public decimal Quantity { get; set; }
}
