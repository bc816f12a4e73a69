/*
 * Builds PDF file names for sales and cash document models. Each name starts with a Spanish
 * document kind, followed by the document number, business date and session, or movement id.
 */
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Composition;

internal static class SalesDocumentFileNames
{
    internal static string Receipt(SaleReceiptModel model) => $"comprobante-{Sanitize(model.DocumentNumber)}.pdf";
    internal static string Dispatch(LotDispatchReceiptModel model) => $"despacho-{Sanitize(model.DocumentNumber)}.pdf";

    /// <summary>
    /// Indexes are zero-based, so the first coupon gets suffix 1.
    /// </summary>
    internal static string CouponVoucher(CouponVoucherModel model, int couponIndex) =>
        $"cupon-{Sanitize(model.DocumentNumber)}-{couponIndex + 1}.pdf";

    /// <summary>
    /// Any copy other than Original is named cliente.
    /// </summary>
    internal static string CardPaymentVoucher(CardPaymentVoucherModel model, int voucherIndex) =>
        $"voucher-{Sanitize(model.DocumentNumber)}-{voucherIndex + 1}-{(model.Copy == CardVoucherCopy.Original ? "original" : "cliente")}.pdf";

    internal static string SalePrintBundle(SalePrintBundle bundle) => $"venta-{Sanitize(bundle.DocumentNumber)}-paquete.pdf";
    /// <summary>
    /// The business date is written as eight digits, year then month then day, without separators.
    /// </summary>
    internal static string CashOpening(CashOpenReceiptModel model) => $"apertura-{model.BusinessDate:yyyyMMdd}-{model.SessionNumber}.pdf";
    internal static string CashClose(CashCloseReceiptModel model) => $"arqueo-{model.BusinessDate:yyyyMMdd}-{model.SessionNumber}.pdf";
    /// <summary>
    /// The movement type is lowercased with the invariant culture and is not sanitized.
    /// </summary>
    internal static string CashMovement(CashMovementReceiptModel model) => $"movimiento-{model.MovementType.ToLowerInvariant()}-{model.CashMovementId}.pdf";
    /// <summary>
    /// Falls back to the receipt id when the document number is null.
    /// </summary>
    internal static string CreditPaymentReceipt(CreditPaymentReceiptModel model) =>
        $"cobro-{Sanitize(model.DocumentNumber ?? model.CreditPaymentReceiptId.ToString())}.pdf";

    /// <summary>
    /// Replaces each character that is not a letter, digit, hyphen or underscore with a hyphen,
    /// keeping the length. For example, "B001/23 " becomes "B001-23-", and null gives an empty
    /// string.
    /// </summary>
    private static string Sanitize(string value) =>
        new((value ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
}
