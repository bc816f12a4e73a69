/*
 * Draws the top of the receipt: company identity, the document title with its fiscal-status note,
 * and the document number with any original-document reference and access key. Every optional
 * field is drawn only when non-blank, so missing data leaves no empty line. All lines are centred
 * except the access-key label and value.
 */
using QuestPDF.Fluent;
using Valvatra.Sales.Reports.Composition;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed partial class SaleReceiptDocument : IDocument
{
    private void ComposeHeader(ColumnDescriptor col)
    {
        // CompanyName is the only header field used without a blank check, so it is expected to be
        // set. It is uppercased with invariant rules.
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_titleFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTradeName))
        {
            col.Item().AlignCenter().Text(_m.CompanyTradeName).FontSize(_baseFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId))
        {
            col.Item().AlignCenter().Text($"RUC: {_m.CompanyTaxId}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.CompanyAddress))
        {
            col.Item().AlignCenter().Text(_m.CompanyAddress).FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.CompanyPhone))
        {
            col.Item().AlignCenter().Text($"Tel.: {_m.CompanyPhone}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.SpecialContributorResolution))
        {
            col.Item().AlignCenter().Text($"CONTRIBUYENTE ESPECIAL Nro. {_m.SpecialContributorResolution}").FontSize(_smallFont).Bold();
        }
    }

    private void ComposeTitle(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.DocumentTypeLabel).FontSize(_baseFont).Bold();

        // The note is shown only when there is no access key and no gift-card lines. It reads
        // "Clave de acceso en trámite" while FiscalKeyInProgress is set, and "sin validez
        // tributaria" otherwise.
        if (string.IsNullOrWhiteSpace(_m.FiscalAccessKey)
            && _m.GiftCardLines.Count == 0)
        {
            col.Item().AlignCenter()
                .Text(_m.FiscalKeyInProgress ? "Clave de acceso en trámite" : "sin validez tributaria")
                .FontSize(_smallFont)
                .Italic();
        }

        if (!string.IsNullOrWhiteSpace(_m.BranchName))
        {
            col.Item().AlignCenter().Text($"Sucursal: {_m.BranchName}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.StatusLabel))
        {
            // The status label prints uppercased and bold, below the branch line.
            col.Item().AlignCenter().Text(_m.StatusLabel.ToUpperInvariant()).FontSize(_smallFont).Bold();
        }
    }

    private void ComposeDocumentMeta(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text($"No. {_m.DocumentNumber}").FontSize(_baseFont).Bold();
        // The reference to the modified document is shown only for returns or sales with gift-card
        // lines, and only when an original number is set.
        if ((_m.IsReturn || _m.GiftCardLines.Count > 0) && !string.IsNullOrWhiteSpace(_m.OriginalDocumentNumber))
        {
            col.Item().AlignCenter().Text($"Modifica a: {_m.OriginalDocumentNumber}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.FiscalAccessKey))
        {
            col.Item().PaddingTop(1).Text("Clave de Acceso:").FontSize(_smallFont).Bold();
            // The key is printed half a point smaller than the other small text, on its own line
            // under its bold label.
            col.Item().Text(_m.FiscalAccessKey!).FontSize(_smallFont - 0.5f);
        }
    }
}
