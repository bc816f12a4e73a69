/*
 * Turns a document key into a finished PDF: each PDF method asks the sale or cash source for a
 * model plus render options, passes the model and PdfOptions to the renderer, and wraps the bytes
 * with a file name and the PDF content type. When a source returns null, the method returns null
 * and the renderer is not called. The sale print bundle comes from one helper that gathers the
 * receipt, then its coupon vouchers, then its card vouchers, all under the receipt's options. The
 * model methods skip rendering and never forward a page height override.
 */
namespace Valvatra.Sales.Reports.Composition;

using Valvatra.Sales.Reports.Models;

public sealed class SalesDocumentService
{
    /// <summary>
    /// This content type is attached to every SalesDocumentResult this class builds.
    /// </summary>
    private const string PdfContentType = "application/pdf";
    private readonly ISaleDocumentSource _sales;
    private readonly ICashDocumentSource _cash;
    private readonly ISalesReportRenderer _renderer;
    /// <summary>
    /// Throws ArgumentNullException for any null dependency, so later calls can use the fields
    /// without checking them.
    /// </summary>
    public SalesDocumentService(ISaleDocumentSource sales, ICashDocumentSource cash, ISalesReportRenderer renderer)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _cash = cash ?? throw new ArgumentNullException(nameof(cash));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
    }
    /// <summary>
    /// The page height override is forwarded to the source; rendering then uses sourced.PdfOptions,
    /// which applies the source's PdfPageHeightMm when it is set.
    /// </summary>
    public async Task<SalesDocumentResult?> GetSaleReceiptPdfAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _sales.GetReceiptAsync(key, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderReceiptPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.Receipt(sourced.Model),
            PdfContentType);
    }
    public async Task<SalesDocumentResult?> GetLotDispatchPdfAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _sales.GetDispatchAsync(key, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderLotDispatchPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.Dispatch(sourced.Model),
            PdfContentType);
    }
    /// <summary>
    /// The coupon index goes both to the source and to the file name builder.
    /// </summary>
    public async Task<SalesDocumentResult?> GetCouponVoucherPdfAsync(
        SaleDocumentKey key,
        int couponIndex,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _sales.GetCouponVoucherAsync(key, couponIndex, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCouponVoucherPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CouponVoucher(sourced.Model, couponIndex),
            PdfContentType);
    }
    /// <summary>
    /// The copy choice is passed only to the source; the file name builder receives just the model
    /// and the voucher index.
    /// </summary>
    public async Task<SalesDocumentResult?> GetCardPaymentVoucherPdfAsync(
        SaleDocumentKey key,
        int voucherIndex,
        CardVoucherCopy copy,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _sales.GetCardPaymentVoucherAsync(key, voucherIndex, copy, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCardPaymentVoucherPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CardPaymentVoucher(sourced.Model, voucherIndex),
            PdfContentType);
    }
    /// <summary>
    /// Builds a bundle without rendering it: no page height override is sent, and applyPageHeight
    /// false keeps the receipt's plain Options instead of PdfOptions.
    /// </summary>
    public Task<SalePrintBundle?> GetSalePrintBundleAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => ComposeBundleAsync(key, paperWidthMmOverride, null, applyPageHeight: false, cancellationToken);
    /// <summary>
    /// Makes up to three source calls, awaited one after another. applyPageHeight chooses between
    /// the receipt's PdfOptions and its Options: the PDF path passes true and the model path passes
    /// false.
    /// </summary>
    private async Task<SalePrintBundle?> ComposeBundleAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride,
        int? pageHeightMmOverride,
        bool applyPageHeight,
        CancellationToken cancellationToken)
    {
        var receipt = await _sales.GetReceiptAsync(key, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        // Without a receipt there is no bundle, and the voucher sources are not queried at all.
        if (receipt is null) return null;
        var pieces = new List<ReceiptBundlePiece>
        {
            new(DocumentContract.DocumentTypes.SaleReceipt, receipt.Model)
        };
        // Voucher lookups receive the paper width but no page height, and only their models are
        // kept. Their own options never reach the bundle.
        foreach (var voucher in await _sales.GetCouponVouchersAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken))
            pieces.Add(new ReceiptBundlePiece(DocumentContract.DocumentTypes.CouponVoucher, voucher.Model));
        foreach (var payment in await _sales.GetCardPaymentVouchersAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken))
            pieces.Add(new ReceiptBundlePiece(DocumentContract.DocumentTypes.CardPaymentVoucher, payment.Model));
        // Example: when the receipt has PdfPageHeightMm 200, the PDF path uses
        // Options.WithPageHeight(200), while GetSalePrintBundleAsync keeps Options unchanged.
        var options = applyPageHeight ? receipt.PdfOptions : receipt.Options;
        // The bundle's DocumentNumber is copied from the receipt model.
        return new SalePrintBundle(pieces, options) { DocumentNumber = receipt.Model.DocumentNumber };
    }
    /// <summary>
    /// RenderSaleBundlePdf takes no separate options, so the options stored on the bundle are the
    /// only ones it receives.
    /// </summary>
    public async Task<SalesDocumentResult?> GetSalePrintBundlePdfAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var bundle = await ComposeBundleAsync(key, paperWidthMmOverride, pageHeightMmOverride, applyPageHeight: true, cancellationToken);
        if (bundle is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderSaleBundlePdf(bundle),
            SalesDocumentFileNames.SalePrintBundle(bundle),
            PdfContentType);
    }
    public async Task<SalesDocumentResult?> GetCashOpeningPdfAsync(
        CashDocumentKey key,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _cash.GetOpeningAsync(key, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCashOpenPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CashOpening(sourced.Model),
            PdfContentType);
    }
    public async Task<SalesDocumentResult?> GetCashClosePdfAsync(
        CashDocumentKey key,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _cash.GetClosureAsync(key, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCashClosePdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CashClose(sourced.Model),
            PdfContentType);
    }
    /// <summary>
    /// cashMovementId picks a single movement under the given cash key.
    /// </summary>
    public async Task<SalesDocumentResult?> GetCashMovementPdfAsync(
        CashDocumentKey key,
        long cashMovementId,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _cash.GetMovementAsync(key, cashMovementId, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCashMovementPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CashMovement(sourced.Model),
            PdfContentType);
    }
    /// <summary>
    /// Keyed by company and receipt id rather than by a CashDocumentKey, matching
    /// ICashDocumentSource.
    /// </summary>
    public async Task<SalesDocumentResult?> GetCreditPaymentReceiptPdfAsync(
        int companyId,
        long creditPaymentReceiptId,
        int? paperWidthMmOverride = null,
        int? pageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        var sourced = await _cash.GetCreditPaymentReceiptAsync(companyId, creditPaymentReceiptId, paperWidthMmOverride, pageHeightMmOverride, cancellationToken);
        if (sourced is null) return null;
        return new SalesDocumentResult(
            _renderer.RenderCreditPaymentReceiptPdf(sourced.Model, sourced.PdfOptions),
            SalesDocumentFileNames.CreditPaymentReceipt(sourced.Model),
            PdfContentType);
    }
    /// <summary>
    /// Model-only accessors: the named cancellationToken argument leaves pdfPageHeightMmOverride at
    /// its null default, and a caller that wants PDF sizing reads PdfOptions from the result.
    /// </summary>
    public Task<SourcedDocument<SaleReceiptModel>?> GetSaleReceiptModelAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _sales.GetReceiptAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<LotDispatchReceiptModel>?> GetLotDispatchModelAsync(
        SaleDocumentKey key,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _sales.GetDispatchAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CouponVoucherModel>?> GetCouponVoucherModelAsync(
        SaleDocumentKey key,
        int couponIndex,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _sales.GetCouponVoucherAsync(key, couponIndex, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CardPaymentVoucherModel>?> GetCardPaymentVoucherModelAsync(
        SaleDocumentKey key,
        int voucherIndex,
        CardVoucherCopy copy,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _sales.GetCardPaymentVoucherAsync(key, voucherIndex, copy, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CashOpenReceiptModel>?> GetCashOpeningModelAsync(
        CashDocumentKey key,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _cash.GetOpeningAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CashCloseReceiptModel>?> GetCashCloseModelAsync(
        CashDocumentKey key,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _cash.GetClosureAsync(key, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CashMovementReceiptModel>?> GetCashMovementModelAsync(
        CashDocumentKey key,
        long cashMovementId,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _cash.GetMovementAsync(key, cashMovementId, paperWidthMmOverride, cancellationToken: cancellationToken);
    public Task<SourcedDocument<CreditPaymentReceiptModel>?> GetCreditPaymentReceiptModelAsync(
        int companyId,
        long creditPaymentReceiptId,
        int? paperWidthMmOverride = null,
        CancellationToken cancellationToken = default)
        => _cash.GetCreditPaymentReceiptAsync(companyId, creditPaymentReceiptId, paperWidthMmOverride, cancellationToken: cancellationToken);
}

/// <summary>
/// Pairs a model with its base render options and an optional PDF page height, which is kept
/// separate from those options.
/// </summary>
public sealed record SourcedDocument<TModel>(
    TModel Model,
    ReceiptRenderOptions Options,
    int? PdfPageHeightMm = null)
    where TModel : class
{
    /// <summary>
    /// A null page height returns Options as it is; otherwise, for example, PdfPageHeightMm 150
    /// yields Options.WithPageHeight(150).
    /// </summary>
    public ReceiptRenderOptions PdfOptions => PdfPageHeightMm is null ? Options : Options.WithPageHeight(PdfPageHeightMm);
}
