/*
 * Declares the rendering calls used for sales documents: most take a document model plus
 * ReceiptRenderOptions and return either PDF bytes or a list of image byte arrays.
 * SalesDocumentService uses only the PDF methods.
 */
namespace Valvatra.Sales.Reports;

using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

public interface ISalesReportRenderer
{
    byte[] RenderReceiptPdf(SaleReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCashClosePdf(CashCloseReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCashOpenPdf(CashOpenReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCashMovementPdf(CashMovementReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCreditPaymentReceiptPdf(CreditPaymentReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCashAuditPdf(CashAuditReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderLotDispatchPdf(LotDispatchReceiptModel model, ReceiptRenderOptions options);
    byte[] RenderCouponVoucherPdf(CouponVoucherModel model, ReceiptRenderOptions options);
    byte[] RenderCardPaymentVoucherPdf(CardPaymentVoucherModel model, ReceiptRenderOptions options);
    byte[] RenderDeliveryDispatchTicketPdf(DeliveryDispatchTicketModel model, ReceiptRenderOptions options);
    /// <summary>
    /// The bundle carries its own options, so this method takes no options parameter.
    /// </summary>
    byte[] RenderSaleBundlePdf(SalePrintBundle bundle);
    /// <summary>
    /// Image methods return a list of byte arrays rather than a single array, so one document can
    /// produce several images.
    /// </summary>
    IReadOnlyList<byte[]> RenderReceiptImages(SaleReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCashCloseImages(CashCloseReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCashOpenImages(CashOpenReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCashMovementImages(CashMovementReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCreditPaymentReceiptImages(CreditPaymentReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderLotDispatchImages(LotDispatchReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCouponVoucherImages(CouponVoucherModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCardPaymentVoucherImages(CardPaymentVoucherModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderCashAuditImages(CashAuditReceiptModel model, ReceiptRenderOptions options);
    IReadOnlyList<byte[]> RenderDeliveryDispatchTicketImages(DeliveryDispatchTicketModel model, ReceiptRenderOptions options);
    /// <summary>
    /// Price labels have only an image method and no PDF counterpart.
    /// </summary>
    IReadOnlyList<byte[]> RenderPriceLabelImages(PriceLabelModel model, ReceiptRenderOptions options);
    /// <summary>
    /// Unlike the other methods, the loyalty statement takes no render options and has no image
    /// variant.
    /// </summary>
    byte[] RenderLoyaltyAccountStatementPdf(LoyaltyAccountStatementModel model);
}
