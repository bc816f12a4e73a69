/*
 * Supplies sale documents as models paired with render options, each wrapped in SourcedDocument;
 * single-document methods may return null, and SalesDocumentService passes that on as a null
 * result.
 */
namespace Valvatra.Sales.Reports.Composition;

using Valvatra.Sales.Reports.Models;

public interface ISaleDocumentSource
{
    Task<SourcedDocument<SaleReceiptModel>?> GetReceiptAsync(SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    Task<SourcedDocument<LotDispatchReceiptModel>?> GetDispatchAsync(SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches one coupon voucher of the sale, chosen by couponIndex; it returns null when the
    /// source yields nothing for that index.
    /// </summary>
    Task<SourcedDocument<CouponVoucherModel>?> GetCouponVoucherAsync(SaleDocumentKey key, int couponIndex, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a list rather than null; ComposeBundleAsync loops over it directly, so an empty list
    /// simply adds no coupon pieces.
    /// </summary>
    Task<IReadOnlyList<SourcedDocument<CouponVoucherModel>>> GetCouponVouchersAsync(SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The copy argument picks which copy of the card voucher the source builds.
    /// </summary>
    Task<SourcedDocument<CardPaymentVoucherModel>?> GetCardPaymentVoucherAsync(SaleDocumentKey key, int voucherIndex, CardVoucherCopy copy, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>> GetCardPaymentVouchersAsync(SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);
}
