/*
 * Turns a document type string and an untyped model into the matching receipt document. Create
 * validates its arguments and picks the document class by an exact, case-sensitive string match.
 * Cast then checks that the model has the type that class expects, and the document is built with
 * the shared options.
 */
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal static class ReceiptDocumentFactory
{
    public static IDocument Create(string documentType, object model, ReceiptRenderOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentType);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);

        // An unknown type throws ArgumentOutOfRangeException carrying the rejected value, and this
        // includes a different casing such as "Sale-Receipt".
        return documentType switch
        {
            "sale-receipt" => new SaleReceiptDocument(Cast<SaleReceiptModel>(model, documentType), options),
            "lot-dispatch" => new LotDispatchReceiptDocument(Cast<LotDispatchReceiptModel>(model, documentType), options),
            "coupon-voucher" => new CouponVoucherDocument(Cast<CouponVoucherModel>(model, documentType), options),
            "card-payment-voucher" => new CardPaymentVoucherDocument(Cast<CardPaymentVoucherModel>(model, documentType), options),
            "cash-open" => new CashOpenReceiptDocument(Cast<CashOpenReceiptModel>(model, documentType), options),
            "cash-close" => new CashCloseReceiptDocument(Cast<CashCloseReceiptModel>(model, documentType), options),
            "cash-movement" => new CashMovementReceiptDocument(Cast<CashMovementReceiptModel>(model, documentType), options),
            "credit-payment-receipt" => new CreditPaymentReceiptDocument(Cast<CreditPaymentReceiptModel>(model, documentType), options),
            "cash-audit" => new CashAuditReceiptDocument(Cast<CashAuditReceiptModel>(model, documentType), options),
            "delivery-dispatch" => new DeliveryDispatchTicketDocument(Cast<DeliveryDispatchTicketModel>(model, documentType), options),
            _ => throw new ArgumentOutOfRangeException(nameof(documentType), documentType, "Tipo de documento desconocido.")
        };
    }

    /// <summary>
    /// Cast uses as, so a subclass of T is accepted. A mismatch, such as a CashOpenReceiptModel
    /// passed for "cash-close", throws ArgumentException naming CashCloseReceiptModel.
    /// </summary>
    private static T Cast<T>(object model, string documentType) where T : class =>
        model as T ?? throw new ArgumentException(
            $"El modelo recibido para '{documentType}' no es un {typeof(T).Name}.", nameof(model));
}
