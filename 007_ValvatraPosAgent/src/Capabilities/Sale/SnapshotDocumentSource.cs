using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// <see cref="ISaleDocumentSource"/> over the agent's own snapshot store. Only the receipt
/// is available here: it is rendered from the stored snapshot's model JSON. The dispatch
/// sheet, coupon vouchers and card vouchers are not in the snapshot store, so they stay
/// unavailable.
/// </summary>
public sealed class SnapshotDocumentSource : ISaleDocumentSource
{
    // Property names are matched case-insensitively when reading the stored model JSON.
    private static readonly JsonSerializerOptions ModelJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IDocumentSnapshotStore _store;

    public SnapshotDocumentSource(IDocumentSnapshotStore store) => _store = store;

    public Task<SourcedDocument<SaleReceiptModel>?> GetReceiptAsync(
        SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Only the client reference identifies a snapshot. A key without one means the receipt is
        // unavailable, and null is returned.
        if (key.ClientReference is not { } clientReference)
            return Task.FromResult<SourcedDocument<SaleReceiptModel>?>(null);

        // The lookup uses the reference's string form, so it must match the text used as
        // ClientReference when the snapshot was stored.
        var snapshot = _store.Get(clientReference.ToString());
        if (snapshot is null)
            return Task.FromResult<SourcedDocument<SaleReceiptModel>?>(null);

        // A stored JSON null literal gives a null model and is treated as unavailable. Malformed
        // JSON is not caught here and surfaces as an exception.
        var model = JsonSerializer.Deserialize<SaleReceiptModel>(snapshot.ModelJson, ModelJsonOptions);
        if (model is null)
            return Task.FromResult<SourcedDocument<SaleReceiptModel>?>(null);

        // A positive explicit width wins; otherwise the snapshot row's own width is used.
        var effectiveWidth = paperWidthMmOverride is > 0 ? paperWidthMmOverride.Value : snapshot.PaperWidthMm;
        // The render options carry only the paper width. With no positive override, a stored width
        // of 0 passes through unchanged.
        return Task.FromResult<SourcedDocument<SaleReceiptModel>?>(
            new SourcedDocument<SaleReceiptModel>(
                model, new ReceiptRenderOptions { PaperWidthMm = effectiveWidth }));
    }

    // The dispatch sheet / voucher lists / card voucher are not in the snapshot store — unavailable.
    public Task<SourcedDocument<LotDispatchReceiptModel>?> GetDispatchAsync(
        SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null,
        CancellationToken cancellationToken = default) => Task.FromResult<SourcedDocument<LotDispatchReceiptModel>?>(null);

    public Task<SourcedDocument<CouponVoucherModel>?> GetCouponVoucherAsync(
        SaleDocumentKey key, int couponIndex, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null,
        CancellationToken cancellationToken = default) => Task.FromResult<SourcedDocument<CouponVoucherModel>?>(null);

    /// <summary>
    /// The list variants return an empty list, never null, so callers can enumerate without a null
    /// check.
    /// </summary>
    public Task<IReadOnlyList<SourcedDocument<CouponVoucherModel>>> GetCouponVouchersAsync(
        SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SourcedDocument<CouponVoucherModel>>>(Array.Empty<SourcedDocument<CouponVoucherModel>>());

    public Task<SourcedDocument<CardPaymentVoucherModel>?> GetCardPaymentVoucherAsync(
        SaleDocumentKey key, int voucherIndex, CardVoucherCopy copy, int? paperWidthMmOverride,
        int? pdfPageHeightMmOverride = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<SourcedDocument<CardPaymentVoucherModel>?>(null);

    public Task<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>> GetCardPaymentVouchersAsync(
        SaleDocumentKey key, int? paperWidthMmOverride, int? pdfPageHeightMmOverride = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>>(
            Array.Empty<SourcedDocument<CardPaymentVoucherModel>>());
}
