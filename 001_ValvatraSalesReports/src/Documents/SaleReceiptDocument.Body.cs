/*
 * Draws the customer block and the product-line table into the single QuestPDF column that Compose
 * passes in. Customer rows share the narrower customer label width. Blank optional fields are
 * skipped, and a missing name prints as "CONSUMIDOR FINAL". Each sale line becomes a one-line
 * description followed by a four-cell row whose 2:3:2:3 weights match the header row, so the
 * figures stay under their headings.
 */
using QuestPDF.Fluent;
using Valvatra.Sales.Reports.Composition;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed partial class SaleReceiptDocument : IDocument
{
    private void ComposeCustomer(ColumnDescriptor col)
    {
        // Computed once so every customer row uses the same label column: 42 points below 72 mm of
        // paper width, 50 points otherwise.
        var labelW = CustomerLabelWidth();
        LabelValue(col, "Sr.(ES)",
            string.IsNullOrWhiteSpace(_m.CustomerName) ? "CONSUMIDOR FINAL" : _m.CustomerName!, labelW);
        // The tax ID row is left out entirely when blank, with no placeholder.
        if (!string.IsNullOrWhiteSpace(_m.CustomerTaxId))
        {
            LabelValue(col, "RUC/CI", _m.CustomerTaxId!, labelW);
        }

        LabelValueIfPresent(col, "Dir", _m.CustomerAddress, labelW);
        LabelValueIfPresent(col, "Telf", _m.CustomerPhone, labelW);
        LabelValueIfPresent(col, "Mail", _m.CustomerEmail, labelW);

        // IssuedAt goes through the options' local-time conversion before FormatDate prints it as
        // dd/MM/yyyy HH:mm.
        LabelValue(col, "Fecha", FormatDate(_o.ToLocal(_m.IssuedAt)), labelW);
    }

    private void ComposeLines(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("DETALLE DE PRODUCTOS").FontSize(_smallFont).Bold();

        col.Item()
            .PaddingTop(1)
            .Row(row =>
            {
                // The weights add up to 10, so quantity and discount each take 20% of the width
                // and unit price and subtotal 30% each. The data rows below must keep the same
                // weights or the columns stop aligning.
                row.RelativeItem(2).Text("Cant.").FontSize(_smallFont).Bold();
                row.RelativeItem(3).AlignRight().Text("P.Unit").FontSize(_smallFont).Bold();
                row.RelativeItem(2).AlignRight().Text("%Desc").FontSize(_smallFont).Bold();
                row.RelativeItem(3).AlignRight().Text("Subtotal").FontSize(_smallFont).Bold();
            });
        foreach (var line in _m.Lines)
        {
            // The SKU is prefixed only when present, for example SKU "A12" and description "Cable"
            // give "A12 - Cable".
            var desc = string.IsNullOrWhiteSpace(line.Sku)
                ? line.Description
                : $"{line.Sku} - {line.Description}";
            // Nunca partir la descripción a dos líneas.
            var descOne = ReceiptTextFit.ToSingleLine(desc, ContentWidthMm(), _baseFont);
            col.Item().PaddingTop(1).Text(descOne).FontSize(_baseFont);

            col.Item().Row(row =>
                {
                    // A unit code is appended when present, for example 2.5 with "KG" prints "2.5
                    // KG".
                    var qty = string.IsNullOrWhiteSpace(line.UomCode)
                        ? FormatQty(line.Quantity)
                        : $"{FormatQty(line.Quantity)} {line.UomCode}";
                    row.RelativeItem(2).Text(qty).FontSize(_smallFont);
                    row.RelativeItem(3).AlignRight().Text(FormatMoney(line.UnitPrice)).FontSize(_smallFont);
                    // %Desc = descuento / (cant × P.Unit) × 100.
                    row.RelativeItem(2).AlignRight().Text(FormatDiscountPercent(line)).FontSize(_smallFont);
                    // The line subtotal uses the base font, so it stands out from the other cells,
                    // which use the small font.
                    row.RelativeItem(3).AlignRight().Text(FormatMoney(line.LineSubTotal)).FontSize(_baseFont);
                });
        }
    }
}
