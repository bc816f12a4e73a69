using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using Xunit;
using static Valvatra.Sales.Reports.Tests.Samples;

namespace Valvatra.Sales.Reports.Tests;

public sealed class RenderingJobTests
{
    private static readonly SalesReportRenderer Renderer = new();

    private static (byte[], IReadOnlyList<byte[]>) Both<T>(string kind, Func<T, ReceiptRenderOptions, byte[]> pdf,
        Func<T, ReceiptRenderOptions, IReadOnlyList<byte[]>> images)
    {
        var model = Read<T>(kind + ".json");
        return (pdf(model, new ReceiptRenderOptions()), images(model, new ReceiptRenderOptions()));
    }

    [Theory]
    [InlineData("sale-receipt")] [InlineData("lot-dispatch")] [InlineData("coupon-voucher")]
    [InlineData("card-payment-voucher")] [InlineData("cash-open")] [InlineData("cash-close")]
    [InlineData("cash-movement")] [InlineData("credit-payment-receipt")] [InlineData("cash-audit")]
    [InlineData("delivery-dispatch")]
    public void Thermal_document_renders_to_pdf_and_one_80mm_png_per_page(string kind)
    {
        var r = Renderer;
        var (pdf, pages) = kind switch
        {
            "sale-receipt" => Both<SaleReceiptModel>(kind, r.RenderReceiptPdf, r.RenderReceiptImages),
            "lot-dispatch" => Both<LotDispatchReceiptModel>(kind, r.RenderLotDispatchPdf, r.RenderLotDispatchImages),
            "coupon-voucher" => Both<CouponVoucherModel>(kind, r.RenderCouponVoucherPdf, r.RenderCouponVoucherImages),
            "card-payment-voucher" => Both<CardPaymentVoucherModel>(kind, r.RenderCardPaymentVoucherPdf, r.RenderCardPaymentVoucherImages),
            "cash-open" => Both<CashOpenReceiptModel>(kind, r.RenderCashOpenPdf, r.RenderCashOpenImages),
            "cash-close" => Both<CashCloseReceiptModel>(kind, r.RenderCashClosePdf, r.RenderCashCloseImages),
            "cash-movement" => Both<CashMovementReceiptModel>(kind, r.RenderCashMovementPdf, r.RenderCashMovementImages),
            "credit-payment-receipt" => Both<CreditPaymentReceiptModel>(kind, r.RenderCreditPaymentReceiptPdf, r.RenderCreditPaymentReceiptImages),
            "cash-audit" => Both<CashAuditReceiptModel>(kind, r.RenderCashAuditPdf, r.RenderCashAuditImages),
            _ => Both<DeliveryDispatchTicketModel>(kind, r.RenderDeliveryDispatchTicketPdf, r.RenderDeliveryDispatchTicketImages)
        };

        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal(1, PdfPages(pdf));
        var page = Assert.Single(pages);
        using var bitmap = Png(page);
        Assert.Equal(640, bitmap.Width); // 80 mm at 203 dpi
    }

    [Fact]
    public void Loyalty_statement_pdf_flows_its_transactions_onto_a_second_a4_page()
    {
        var pdf = Renderer.RenderLoyaltyAccountStatementPdf(Read<LoyaltyAccountStatementModel>("loyalty-statement.json"));

        Assert.Equal(2, PdfPages(pdf));
        Assert.Contains("/MediaBox [0 0 595 842]", System.Text.Encoding.Latin1.GetString(pdf));
    }

    [Fact]
    public void Sale_bundle_pdf_puts_receipt_coupons_and_card_vouchers_in_one_file()
    {
        var bundle = new SalePrintBundle(
        [
            new(DocumentContract.DocumentTypes.SaleReceipt, Read<SaleReceiptModel>("sale-receipt.json")),
            new(DocumentContract.DocumentTypes.CouponVoucher, Read<CouponVoucherModel>("coupon-voucher.json")),
            new(DocumentContract.DocumentTypes.CardPaymentVoucher, Read<CardPaymentVoucherModel>("card-payment-voucher.json"))
        ], new ReceiptRenderOptions());

        Assert.Equal(3, PdfPages(Renderer.RenderSaleBundlePdf(bundle)));
    }

    [Fact]
    public async Task Document_service_renders_what_the_source_serves_under_its_file_name()
    {
        var service = new SalesDocumentService(new OneSaleSource(), new NoCashSource(), Renderer);
        var key = new SaleDocumentKey(CompanyId: 1, TransactionId: 7);

        var receipt = await service.GetSaleReceiptPdfAsync(key);
        var voucher = await service.GetCardPaymentVoucherPdfAsync(key, 0, CardVoucherCopy.Cliente);

        Assert.Equal(("comprobante-001-002-000012345.pdf", "application/pdf"), (receipt!.FileName, receipt.ContentType));
        Assert.Equal(1, PdfPages(receipt.Bytes));
        Assert.Equal("voucher-001-002-000012345-1-cliente.pdf", voucher!.FileName);
        Assert.Null(await service.GetCashClosePdfAsync(new CashDocumentKey(1, 1, 1)));
    }

    [Fact]
    public void Barcode_asked_for_ean13_draws_ean13_or_nothing()
    {
        Assert.NotEmpty(BarcodeRenderer.Render("786123450001", BarcodeSymbology.Ean13, out var ean, 360, 90));
        Assert.Equal(BarcodeSymbology.Ean13, ean);
        Assert.Empty(BarcodeRenderer.Render("PAN-YUCA", BarcodeSymbology.Ean13, out _, 360, 90));

        Assert.NotEmpty(BarcodeRenderer.Render("PAN-YUCA", BarcodeSymbology.Auto, out var auto));
        Assert.Equal(BarcodeSymbology.Code128, auto);
    }

    private sealed class OneSaleSource : ISaleDocumentSource
    {
        private static SourcedDocument<T> Doc<T>(string file) where T : class => new(Read<T>(file), new ReceiptRenderOptions());

        public Task<SourcedDocument<SaleReceiptModel>?> GetReceiptAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult<SourcedDocument<SaleReceiptModel>?>(Doc<SaleReceiptModel>("sale-receipt.json"));
        public Task<SourcedDocument<CardPaymentVoucherModel>?> GetCardPaymentVoucherAsync(SaleDocumentKey key, int i, CardVoucherCopy copy, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult<SourcedDocument<CardPaymentVoucherModel>?>(new(new CardPaymentVoucherModel { Copy = copy, DocumentNumber = "001-002-000012345" }, new ReceiptRenderOptions()));
        public Task<SourcedDocument<LotDispatchReceiptModel>?> GetDispatchAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<LotDispatchReceiptModel>?>(null);
        public Task<SourcedDocument<CouponVoucherModel>?> GetCouponVoucherAsync(SaleDocumentKey key, int i, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<CouponVoucherModel>?>(null);
        public Task<IReadOnlyList<SourcedDocument<CouponVoucherModel>>> GetCouponVouchersAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<SourcedDocument<CouponVoucherModel>>>([]);
        public Task<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>> GetCardPaymentVouchersAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>>([]);
    }

    private sealed class NoCashSource : ICashDocumentSource
    {
        public Task<SourcedDocument<CashOpenReceiptModel>?> GetOpeningAsync(CashDocumentKey key, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<CashOpenReceiptModel>?>(null);
        public Task<SourcedDocument<CashCloseReceiptModel>?> GetClosureAsync(CashDocumentKey key, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<CashCloseReceiptModel>?>(null);
        public Task<SourcedDocument<CashMovementReceiptModel>?> GetMovementAsync(CashDocumentKey key, long id, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<CashMovementReceiptModel>?>(null);
        public Task<SourcedDocument<CreditPaymentReceiptModel>?> GetCreditPaymentReceiptAsync(int companyId, long id, int? w, int? h = null, CancellationToken ct = default) => Task.FromResult<SourcedDocument<CreditPaymentReceiptModel>?>(null);
    }
}
