using System.Text.Json;
using System.Text.Json.Serialization;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using Types = Valvatra.Sales.Reports.Composition.DocumentContract.DocumentTypes;

namespace Valvatra.Examples;

/// <summary>
/// 001 examples. A document command reads a model JSON file (the model alone, or
/// <c>{"model": …, "options": …}</c> as in the agent's print request) and writes the PDF and one PNG
/// per page. "service" reads a source file naming model files and asks SalesDocumentService for
/// every PDF it serves.
/// </summary>
internal static class SalesReportsExamples
{
    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase. The enum converter
    /// reads enum values by name, and still by number, in both model files and options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly SalesReportRenderer Renderer = new();

    /// <summary>
    /// These are the command names Render knows. "loyalty-statement" has no constant in
    /// DocumentTypes and is reached through the switch's default arm.
    /// </summary>
    public static readonly string[] Commands =
    [
        Types.SaleReceipt, Types.LotDispatch, Types.CouponVoucher, Types.CardPaymentVoucher, Types.CashOpen,
        Types.CashClose, Types.CashMovement, Types.CreditPaymentReceipt, Types.CashAudit, Types.DeliveryDispatch,
        Types.PriceLabel, "loyalty-statement"
    ];

    /// <summary>
    /// Any command outside the ten document types takes the default arm and is read as a loyalty
    /// statement, not only "loyalty-statement".
    /// </summary>
    public static void Render(string command, string input, string outDir)
    {
        var (model, options) = Read(input);
        (byte[]? pdf, IReadOnlyList<byte[]> pages) = command switch
        {
            Types.SaleReceipt => Both<SaleReceiptModel>(model, options, Renderer.RenderReceiptPdf, Renderer.RenderReceiptImages),
            Types.LotDispatch => Both<LotDispatchReceiptModel>(model, options, Renderer.RenderLotDispatchPdf, Renderer.RenderLotDispatchImages),
            Types.CouponVoucher => Both<CouponVoucherModel>(model, options, Renderer.RenderCouponVoucherPdf, Renderer.RenderCouponVoucherImages),
            Types.CardPaymentVoucher => Both<CardPaymentVoucherModel>(model, options, Renderer.RenderCardPaymentVoucherPdf, Renderer.RenderCardPaymentVoucherImages),
            Types.CashOpen => Both<CashOpenReceiptModel>(model, options, Renderer.RenderCashOpenPdf, Renderer.RenderCashOpenImages),
            Types.CashClose => Both<CashCloseReceiptModel>(model, options, Renderer.RenderCashClosePdf, Renderer.RenderCashCloseImages),
            Types.CashMovement => Both<CashMovementReceiptModel>(model, options, Renderer.RenderCashMovementPdf, Renderer.RenderCashMovementImages),
            Types.CreditPaymentReceipt => Both<CreditPaymentReceiptModel>(model, options, Renderer.RenderCreditPaymentReceiptPdf, Renderer.RenderCreditPaymentReceiptImages),
            Types.CashAudit => Both<CashAuditReceiptModel>(model, options, Renderer.RenderCashAuditPdf, Renderer.RenderCashAuditImages),
            Types.DeliveryDispatch => Both<DeliveryDispatchTicketModel>(model, options, Renderer.RenderDeliveryDispatchTicketPdf, Renderer.RenderDeliveryDispatchTicketImages),
            // Price labels are thermal images only; the loyalty statement is an A4 PDF only.
            Types.PriceLabel => (null, Renderer.RenderPriceLabelImages(model.Deserialize<PriceLabelModel>(Json)!, options)),
            _ => (Renderer.RenderLoyaltyAccountStatementPdf(model.Deserialize<LoyaltyAccountStatementModel>(Json)!), [])
        };

        if (pdf is not null) Write(outDir, $"{command}.pdf", pdf);
        // Page files count from 1, so a two-page document writes "<command>-1.png" and
        // "<command>-2.png".
        for (int i = 0; i < pages.Count; i++) Write(outDir, $"{command}-{i + 1}.png", pages[i]);
    }

    /// <summary>
    /// Every key is 1 because FileDocumentSource serves the files it names whatever key is asked.
    /// </summary>
    public static async Task RunServiceAsync(string input, string outDir)
    {
        var source = new FileDocumentSource(input);
        // The one file source stands for both the sale and the cash document source.
        var service = new SalesDocumentService(source, source, Renderer);
        var sale = new SaleDocumentKey(CompanyId: 1, TransactionId: 1);
        var cash = new CashDocumentKey(CompanyId: 1, CashSessionId: 1, CashRegisterId: 1);

        var results = new List<SalesDocumentResult?>
        {
            await service.GetSaleReceiptPdfAsync(sale),
            await service.GetLotDispatchPdfAsync(sale),
            await service.GetCouponVoucherPdfAsync(sale, couponIndex: 0),
            await service.GetCardPaymentVoucherPdfAsync(sale, voucherIndex: 0, CardVoucherCopy.Original),
            await service.GetSalePrintBundlePdfAsync(sale),
            await service.GetCashOpeningPdfAsync(cash),
            await service.GetCashClosePdfAsync(cash),
            await service.GetCashMovementPdfAsync(cash, cashMovementId: 1),
            await service.GetCreditPaymentReceiptPdfAsync(companyId: 1, creditPaymentReceiptId: 1)
        };

        // OfType drops the null results, so a document that gave no result writes nothing.
        foreach (var result in results.OfType<SalesDocumentResult>())
            Write(outDir, result.FileName, result.Bytes);
    }

    /// <summary>
    /// Without a top-level "model" property the whole root is the model and options are defaults. A
    /// bare model that itself has a "model" property is therefore taken for the wrapped form.
    /// </summary>
    private static (JsonElement Model, ReceiptRenderOptions Options) Read(string path)
    {
        var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        if (!root.TryGetProperty("model", out var model))
            return (root, new ReceiptRenderOptions());
        // A missing "options" and one that is JSON null both end in default options.
        var options = root.TryGetProperty("options", out var o) ? o.Deserialize<ReceiptRenderOptions>(Json) : null;
        return (model, options ?? new ReceiptRenderOptions());
    }

    private static (byte[]?, IReadOnlyList<byte[]>) Both<T>(JsonElement json, ReceiptRenderOptions options,
        Func<T, ReceiptRenderOptions, byte[]> pdf, Func<T, ReceiptRenderOptions, IReadOnlyList<byte[]>> images)
    {
        // The model is deserialized once, and the same instance goes to both renderers.
        var model = json.Deserialize<T>(Json)!;
        return (pdf(model, options), images(model, options));
    }

    /// <summary>
    /// The directory must already exist, since File.WriteAllBytes throws DirectoryNotFoundException
    /// otherwise. A file of the same name is overwritten.
    /// </summary>
    private static void Write(string outDir, string name, byte[] bytes)
    {
        var path = Path.Combine(outDir, name);
        File.WriteAllBytes(path, bytes);
        // N0 groups thousands by the current culture, so 12345 prints as "12,345" under en-US.
        Console.WriteLine($"{path} ({bytes.Length:N0} bytes)");
    }

    /// <summary>
    /// The document source handed to SalesDocumentService: a JSON file naming, per document, the
    /// model file to serve (paths relative to it), whatever key is asked for.
    /// </summary>
    private sealed class FileDocumentSource(string path) : ISaleDocumentSource, ICashDocumentSource
    {
        /// <summary>
        /// The names file is parsed once, when the source is built, so later edits to it are not
        /// seen. Model files are read anew on every Load.
        /// </summary>
        private readonly JsonElement _files = JsonDocument.Parse(File.ReadAllText(path)).RootElement;

        /// <summary>
        /// Returns null when the name is missing, when the index is past the end of an array entry,
        /// or when the chosen element is JSON null.
        /// </summary>
        private SourcedDocument<T>? Load<T>(string name, int? width, int? height, int index = 0) where T : class
        {
            if (!_files.TryGetProperty(name, out var entry)) return null;
            // A string entry names one file whatever index is asked; an array entry gives one file
            // per index.
            var file = entry.ValueKind == JsonValueKind.Array
                ? index < entry.GetArrayLength() ? entry[index].GetString() : null
                : entry.GetString();
            if (file is null) return null;
            var (model, options) = Read(Path.Combine(Path.GetDirectoryName(path)!, file));
            // A requested width rebuilds the options and keeps only MaxPageHeightMm from the
            // file's own options.
            if (width is { } w) options = new ReceiptRenderOptions { PaperWidthMm = w, MaxPageHeightMm = options.MaxPageHeightMm };
            // The requested height goes to SourcedDocument as given, not into the options.
            return new SourcedDocument<T>(model.Deserialize<T>(Json)!, options, height);
        }

        private IReadOnlyList<SourcedDocument<T>> LoadAll<T>(string name, int? width) where T : class
        {
            var all = new List<SourcedDocument<T>>();
            // Collects indexes 0, 1, 2, … until Load gives null, so a JSON null element ends the
            // list even when later elements name files.
            for (int i = 0; Load<T>(name, width, null, i) is { } doc; i++) all.Add(doc);
            return all;
        }

        /// <summary>
        /// Keys and cancellation tokens are ignored: each method serves the file under its own
        /// entry, so every key gets the same document.
        /// </summary>
        public Task<SourcedDocument<SaleReceiptModel>?> GetReceiptAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<SaleReceiptModel>("receipt", w, h));
        public Task<SourcedDocument<LotDispatchReceiptModel>?> GetDispatchAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<LotDispatchReceiptModel>("dispatch", w, h));
        public Task<SourcedDocument<CouponVoucherModel>?> GetCouponVoucherAsync(SaleDocumentKey key, int couponIndex, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CouponVoucherModel>("coupons", w, h, couponIndex));
        /// <summary>
        /// The list lookups drop h, because LoadAll passes no height.
        /// </summary>
        public Task<IReadOnlyList<SourcedDocument<CouponVoucherModel>>> GetCouponVouchersAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(LoadAll<CouponVoucherModel>("coupons", w));
        /// <summary>
        /// The copy argument is ignored, so every copy comes from the same model file.
        /// </summary>
        public Task<SourcedDocument<CardPaymentVoucherModel>?> GetCardPaymentVoucherAsync(SaleDocumentKey key, int voucherIndex, CardVoucherCopy copy, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CardPaymentVoucherModel>("cardVouchers", w, h, voucherIndex));
        public Task<IReadOnlyList<SourcedDocument<CardPaymentVoucherModel>>> GetCardPaymentVouchersAsync(SaleDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(LoadAll<CardPaymentVoucherModel>("cardVouchers", w));
        public Task<SourcedDocument<CashOpenReceiptModel>?> GetOpeningAsync(CashDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CashOpenReceiptModel>("cashOpen", w, h));
        public Task<SourcedDocument<CashCloseReceiptModel>?> GetClosureAsync(CashDocumentKey key, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CashCloseReceiptModel>("cashClose", w, h));
        /// <summary>
        /// cashMovementId is ignored too; an array entry here always gives its first file.
        /// </summary>
        public Task<SourcedDocument<CashMovementReceiptModel>?> GetMovementAsync(CashDocumentKey key, long cashMovementId, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CashMovementReceiptModel>("cashMovement", w, h));
        public Task<SourcedDocument<CreditPaymentReceiptModel>?> GetCreditPaymentReceiptAsync(int companyId, long creditPaymentReceiptId, int? w, int? h = null, CancellationToken ct = default) =>
            Task.FromResult(Load<CreditPaymentReceiptModel>("creditPayment", w, h));
    }
}
