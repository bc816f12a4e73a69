/*
 * Turns receipt models into PDF or PNG bytes with QuestPDF, and registers the license and embedded
 * fonts once in the static constructor, before any document is built. Each PDF method checks its
 * arguments through a Create factory and hands a builder lambda to GeneratePdfSafely. That method
 * can rebuild the document with different options when a page-height ceiling makes the layout
 * fail. Each image method builds its document once and rasterizes it through GenerateImages at the
 * normalized DPI. The bundle takes its options from the bundle itself, and the loyalty statement
 * uses no options at all.
 */
using System.Reflection;
using QuestPDF.Drawing;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Documents;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports;

/// <summary>
/// Renderiza los comprobantes térmicos a bytes (PDF o PNG) con QuestPDF Community.
/// Es <b>independiente del protocolo</b> de impresión.
/// </summary>
public sealed class SalesReportRenderer : ISalesReportRenderer
{
    /// <summary>Familia con la que QuestPDF registra los TTF embebidos de DejaVu Sans Mono.</summary>
    internal const string ReceiptFontFamily = "DejaVu Sans Mono";

    /// <summary>
    /// A static constructor runs once, before the first use of the type, so the license and fonts
    /// are in place before any GeneratePdf or GenerateImages call. If it throws, for example on a
    /// missing font resource, the type stays unusable for the rest of the process and every later
    /// use raises TypeInitializationException.
    /// </summary>
    static SalesReportRenderer()
    {
        // The license must be set before any document is generated.
        QuestPDF.Settings.License = LicenseType.Community;
        RegisterReceiptFonts();
    }

    private static void RegisterReceiptFonts()
    {
        // Manifest resource names are built from the assembly's default namespace, folder path and
        // file name, so moving or renaming the Fonts folder or the files changes these strings.
        Assembly assembly = typeof(SalesReportRenderer).Assembly;

        // Both the regular and the bold face are registered so that bold text in ReceiptFontFamily
        // resolves to the matching DejaVu face.
        foreach (string resource in new[]
        {
            "Valvatra.Sales.Reports.Fonts.DejaVuSansMono.ttf",
            "Valvatra.Sales.Reports.Fonts.DejaVuSansMono-Bold.ttf"
        })
        {
            using Stream stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException($"Recurso de fuente embebido no encontrado: {resource}");

            // The font is read from the stream here, and the using disposes the stream once this
            // iteration ends.
            FontManager.RegisterFont(stream);
        }
    }

    /// <summary>PDF del comprobante de venta. Si el contenido no cabe en el techo de altura, lo descarta en vez de fallar.</summary>
    /// <inheritdoc cref="ISalesReportRenderer.RenderReceiptPdf"/>
    public byte[] RenderReceiptPdf(SaleReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateReceipt(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashClosePdf"/>
    public byte[] RenderCashClosePdf(CashCloseReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCashClose(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashOpenPdf"/>
    public byte[] RenderCashOpenPdf(CashOpenReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCashOpen(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashMovementPdf"/>
    public byte[] RenderCashMovementPdf(CashMovementReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCashMovement(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCreditPaymentReceiptPdf"/>
    public byte[] RenderCreditPaymentReceiptPdf(CreditPaymentReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCreditPaymentReceipt(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashAuditPdf"/>
    public byte[] RenderCashAuditPdf(CashAuditReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCashAudit(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderLotDispatchPdf"/>
    public byte[] RenderLotDispatchPdf(LotDispatchReceiptModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateLotDispatch(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCouponVoucherPdf"/>
    public byte[] RenderCouponVoucherPdf(CouponVoucherModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCouponVoucher(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderCardPaymentVoucherPdf"/>
    public byte[] RenderCardPaymentVoucherPdf(CardPaymentVoucherModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateCardPaymentVoucher(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderDeliveryDispatchTicketPdf"/>
    public byte[] RenderDeliveryDispatchTicketPdf(DeliveryDispatchTicketModel model, ReceiptRenderOptions options) =>
        GeneratePdfSafely(options, o => CreateDeliveryDispatchTicket(model, o));

    /// <inheritdoc cref="ISalesReportRenderer.RenderSaleBundlePdf"/>
    public byte[] RenderSaleBundlePdf(SalePrintBundle bundle)
    {
        // The bundle is checked before bundle.Options is read, and GeneratePdfSafely then checks
        // the options. Pieces are not checked here.
        ArgumentNullException.ThrowIfNull(bundle);
        // The lambda builds a new ReceiptBundleDocument on each call, so a retry without the
        // height ceiling lays out the same pieces with the new options.
        return GeneratePdfSafely(bundle.Options, o => new ReceiptBundleDocument(bundle.Pieces, o));
    }

    /// <summary>
    /// This path takes no options and no height fallback, and it does not check the model for null,
    /// so a null model reaches the document constructor.
    /// </summary>
    public byte[] RenderLoyaltyAccountStatementPdf(LoyaltyAccountStatementModel model) =>
        new LoyaltyAccountStatementDocument(model).GeneratePdf();

    /// <inheritdoc cref="ISalesReportRenderer.RenderReceiptImages"/>
    public IReadOnlyList<byte[]> RenderReceiptImages(SaleReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateReceipt(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashCloseImages"/>
    public IReadOnlyList<byte[]> RenderCashCloseImages(CashCloseReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCashClose(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashOpenImages"/>
    public IReadOnlyList<byte[]> RenderCashOpenImages(CashOpenReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCashOpen(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashMovementImages"/>
    public IReadOnlyList<byte[]> RenderCashMovementImages(CashMovementReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCashMovement(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCreditPaymentReceiptImages"/>
    public IReadOnlyList<byte[]> RenderCreditPaymentReceiptImages(CreditPaymentReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCreditPaymentReceipt(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderLotDispatchImages"/>
    public IReadOnlyList<byte[]> RenderLotDispatchImages(LotDispatchReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateLotDispatch(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCouponVoucherImages"/>
    public IReadOnlyList<byte[]> RenderCouponVoucherImages(CouponVoucherModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCouponVoucher(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCardPaymentVoucherImages"/>
    public IReadOnlyList<byte[]> RenderCardPaymentVoucherImages(CardPaymentVoucherModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCardPaymentVoucher(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderCashAuditImages"/>
    public IReadOnlyList<byte[]> RenderCashAuditImages(CashAuditReceiptModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateCashAudit(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderDeliveryDispatchTicketImages"/>
    public IReadOnlyList<byte[]> RenderDeliveryDispatchTicketImages(DeliveryDispatchTicketModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreateDeliveryDispatchTicket(model, options), options);

    /// <inheritdoc cref="ISalesReportRenderer.RenderPriceLabelImages"/>
    public IReadOnlyList<byte[]> RenderPriceLabelImages(PriceLabelModel model, ReceiptRenderOptions options) =>
        GenerateImages(CreatePriceLabel(model), options);

    /// <summary>
    /// The factories check both arguments themselves because the image methods call them directly
    /// and never pass through GeneratePdfSafely's null check.
    /// </summary>
    private static SaleReceiptDocument CreateReceipt(SaleReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new SaleReceiptDocument(model, options);
    }

    private static CashCloseReceiptDocument CreateCashClose(CashCloseReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CashCloseReceiptDocument(model, options);
    }

    private static CashOpenReceiptDocument CreateCashOpen(CashOpenReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CashOpenReceiptDocument(model, options);
    }

    private static CreditPaymentReceiptDocument CreateCreditPaymentReceipt(CreditPaymentReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CreditPaymentReceiptDocument(model, options);
    }

    private static CashMovementReceiptDocument CreateCashMovement(CashMovementReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CashMovementReceiptDocument(model, options);
    }

    private static CashAuditReceiptDocument CreateCashAudit(CashAuditReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CashAuditReceiptDocument(model, options);
    }

    private static LotDispatchReceiptDocument CreateLotDispatch(LotDispatchReceiptModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new LotDispatchReceiptDocument(model, options);
    }

    private static CouponVoucherDocument CreateCouponVoucher(CouponVoucherModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CouponVoucherDocument(model, options);
    }

    private static CardPaymentVoucherDocument CreateCardPaymentVoucher(CardPaymentVoucherModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new CardPaymentVoucherDocument(model, options);
    }

    private static DeliveryDispatchTicketDocument CreateDeliveryDispatchTicket(DeliveryDispatchTicketModel model, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return new DeliveryDispatchTicketDocument(model, options);
    }

    /// <summary>
    /// The price label document gets no options. ReceiptRenderOptions still reaches GenerateImages,
    /// but only for the raster DPI.
    /// </summary>
    private static PriceLabelThermalDocument CreatePriceLabel(PriceLabelModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return new PriceLabelThermalDocument(model);
    }

    /// <summary>
    /// Genera un PDF. Si hay techo de altura y el layout no cabe en la página (<c>DocumentLayoutException</c>),
    /// reintenta con un documento nuevo sin techo de altura; un segundo error se propaga como cualquier fallo de render.
    /// </summary>
    private static byte[] GeneratePdfSafely(ReceiptRenderOptions options, Func<ReceiptRenderOptions, IDocument> build)
    {
        // Options are checked before NormalizedPageHeightMm is called on them.
        ArgumentNullException.ThrowIfNull(options);

        // The static local function captures nothing. Each call runs the builder again, so every
        // attempt works on a new document built from the options it is given.
        static byte[] Gen(Func<ReceiptRenderOptions, IDocument> b, ReceiptRenderOptions o) => b(o).GeneratePdf();

        byte[] pdf;

        // With no ceiling (MaxPageHeightMm null, zero or negative) there is no retry. Any layout
        // exception reaches the caller unchanged.
        if (options.NormalizedPageHeightMm() is null)
        {
            pdf = Gen(build, options);
        }
        else
        {
            // Example: with MaxPageHeightMm = 200, the normalized ceiling is 200. A receipt taller
            // than that throws DocumentLayoutException here, and the document is rebuilt with no
            // ceiling. A value of 30 would first be clamped to the 60 mm minimum.
            try
            {
                pdf = Gen(build, options);
            }
            catch (DocumentLayoutException)
            {
                // WithoutPageHeight copies width, decimals, time zone and DPI but drops the
                // ceiling. An exception from this second attempt is not caught, and exception
                // types other than DocumentLayoutException from the first attempt also propagate.
                pdf = Gen(build, options.WithoutPageHeight());
            }
        }

        return pdf;
    }

    /// <summary>
    /// Images get no page-height fallback, so a DocumentLayoutException from a ceiling reaches the
    /// caller.
    /// </summary>
    private static IReadOnlyList<byte[]> GenerateImages(IDocument document, ReceiptRenderOptions options)
    {
        // The DPI is normalized first, so 0 becomes 203 and 1000 is clamped to 600.
        var settings = new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = options.NormalizedRasterDpi()
        };

        // GenerateImages yields one PNG per page. ToList materializes them all here, so the whole
        // rendering happens before this method returns.
        return document.GenerateImages(settings).ToList();
    }
}
