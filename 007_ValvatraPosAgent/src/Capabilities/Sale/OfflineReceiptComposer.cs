using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Arma el comprobante offline: emisor de la configuración de recibo persistida, venta del
/// snapshot, número y clave de acceso locales. Devuelve también el ancho de papel configurado.
/// </summary>
public static class OfflineReceiptComposer
{
    /// <summary>
    /// Every offline receipt carries this label, whatever the snapshot holds.
    /// </summary>
    private const string DocumentTypeLabel = "FACTURA";

    public static (SaleReceiptModel Model, int PaperWidthMm) Compose(
        OfflineReceiptSnapshot snapshot,
        AgentReceiptConfig config,
        string? documentNumber,
        string? accessKey,
        DateTime issuedAtUtc)
    {
        // "" is the stored form of "no key": the receipt then says the key is still in progress.
        var key = string.IsNullOrWhiteSpace(accessKey) ? null : accessKey;
        var model = new SaleReceiptModel
        {
            CompanyName = config.CompanyName,
            CompanyTradeName = config.CompanyTradeName,
            CompanyTaxId = config.CompanyTaxId,
            CompanyAddress = config.CompanyAddress,
            CompanyPhone = config.CompanyPhone,
            CompanyEmail = config.CompanyEmail,
            CompanyWebsite = config.CompanyWebsite,
            SpecialContributorResolution = config.SpecialContributorResolution,
            BranchName = config.BranchName,
            DocumentTypeLabel = DocumentTypeLabel,
            DocumentNumber = documentNumber ?? string.Empty,
            FiscalAccessKey = key,
            FiscalKeyInProgress = key is null,
            IssuedAt = DateTime.SpecifyKind(issuedAtUtc, DateTimeKind.Utc),
            CashierName = snapshot.CashierName,
            CustomerName = snapshot.CustomerName,
            CustomerTaxId = snapshot.CustomerTaxId,
            CurrencyCode = string.IsNullOrWhiteSpace(snapshot.CurrencyCode) ? "USD" : snapshot.CurrencyCode,
            Lines = (snapshot.Lines ?? []).Select(l => new SaleReceiptLine
            {
                Sku = l.Sku,
                Description = l.Description,
                UomCode = l.UomCode,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                DiscountAmount = l.DiscountAmount,
                LineSubTotal = l.LineSubtotal,
                LineTotal = l.LineTotal,
            }).ToList(),
            Taxes = (snapshot.Taxes ?? []).Select(t => new SaleReceiptTaxLine
            {
                Label = t.Label,
                Rate = t.Rate,
                TaxableBase = t.TaxableBase,
                TaxAmount = t.TaxAmount,
            }).ToList(),
            Benefits = (snapshot.Benefits ?? []).Select(b => new SaleReceiptBenefitLine
            {
                PromotionName = b.PromotionName,
                DiscountAmount = b.DiscountAmount,
            }).ToList(),
            Payments = (snapshot.Payments ?? []).Select(p => new SaleReceiptPaymentLine
            {
                Label = p.Label,
                Amount = p.Amount,
            }).ToList(),
            SubtotalNet = snapshot.Totals.SubtotalNet,
            DiscountNet = snapshot.Totals.DiscountNet,
            SubTotal = snapshot.Totals.SubTotal,
            BaseExempt = snapshot.Totals.BaseExempt,
            Total = snapshot.Totals.Total,
            TotalPaid = snapshot.Totals.TotalPaid,
            ChangeAmount = snapshot.Totals.ChangeAmount,
        };

        // A zero or negative configured width falls back to the renderer default.
        var paperWidthMm = config.PaperWidthMm > 0 ? config.PaperWidthMm : ReceiptRenderOptions.DefaultPaperWidthMm;
        return (model, paperWidthMm);
    }
}
