/*
 * Holds the contract version number and the kebab-case string identifiers for each document type;
 * SalesDocumentService tags each sale print bundle piece with one of these identifiers.
 */
namespace Valvatra.Sales.Reports.Composition;

public static class DocumentContract
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Changing one of these values changes the type tag stored on every ReceiptBundlePiece built
    /// from it.
    /// </summary>
    public static class DocumentTypes
    {
        public const string SaleReceipt = "sale-receipt";
        public const string LotDispatch = "lot-dispatch";
        public const string CouponVoucher = "coupon-voucher";
        public const string CardPaymentVoucher = "card-payment-voucher";
        public const string CashOpen = "cash-open";
        public const string CashClose = "cash-close";
        public const string CashMovement = "cash-movement";
        public const string CreditPaymentReceipt = "credit-payment-receipt";
        public const string CashAudit = "cash-audit";
        public const string DeliveryDispatch = "delivery-dispatch";
        public const string PriceLabel = "price-label";
    }
}
