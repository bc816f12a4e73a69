/*
 * Supplies cash documents as models paired with render options, each wrapped in SourcedDocument;
 * any method may return null, and SalesDocumentService then returns null instead of rendering.
 */
namespace Valvatra.Sales.Reports.Composition;

using Valvatra.Sales.Reports.Models;

public interface ICashDocumentSource
{
    /// <summary>
    /// paperWidthMmOverride has no default value, so callers must pass it even when it is null; the
    /// page height override is optional.
    /// </summary>
    Task<SourcedDocument<CashOpenReceiptModel>?> GetOpeningAsync(CashDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    Task<SourcedDocument<CashCloseReceiptModel>?> GetClosureAsync(CashDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    Task<SourcedDocument<CashMovementReceiptModel>?> GetMovementAsync(CashDocumentKey key, long cashMovementId, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Credit payment receipts are looked up by company id and receipt id rather than by a
    /// CashDocumentKey.
    /// </summary>
    Task<SourcedDocument<CreditPaymentReceiptModel>?> GetCreditPaymentReceiptAsync(int companyId, long creditPaymentReceiptId, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default);
}
