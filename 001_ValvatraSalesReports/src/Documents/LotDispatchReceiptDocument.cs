/*
 * Builds a narrow receipt-style QuestPDF document for one sale, listing each product with the
 * lots, expiry dates and quantities to hand over, then a signature line and a print timestamp. The
 * constructor derives font sizes and margins from the normalized paper width once, and every
 * compose step reads those fields. Compose lays out a single page whose content column calls
 * header, title, meta, products and footer in that order, separated by dividers. Model dates go
 * through the options' local conversion, while the print time is computed here from the options'
 * time zone.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using System.Globalization;

namespace Valvatra.Sales.Reports.Documents;

internal sealed class LotDispatchReceiptDocument : IDocument
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly LotDispatchReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public LotDispatchReceiptDocument(LotDispatchReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Font steps by width: 80 mm gives 10 pt, 58 mm gives 9 pt and 50 mm gives 8 pt. Title and
        // small fonts stay 2 pt above and 1 pt below this base.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // Widths of 58 mm and up get 4 mm margins on every side, narrower ones 3 mm.
        // ContentWidthMm subtracts this twice, so 80 mm paper leaves 72 mm.
        _marginMm = _widthMm >= 58 ? 4f : 3f;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Page size comes from ReceiptPageSetup using the same width that drives fonts and
            // margins, keeping text fitting consistent with the page.
            ReceiptPageSetup.ApplySize(page, _widthMm, _o);
            page.MarginHorizontal(_marginMm, Unit.Millimetre);
            page.MarginVertical(_marginMm, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontSize(_baseFont).FontColor(Colors.Black));

            page.Content().Column(col =>
            {
                col.Spacing(2f, Unit.Point);
                ComposeHeader(col);
                Divider(col);
                ComposeTitle(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeProducts(col);
                StrongDivider(col);
                ComposeFooter(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_titleFont).Bold();

        if (!string.IsNullOrWhiteSpace(_m.CompanyTradeName))
        {
            col.Item().AlignCenter().Text(_m.CompanyTradeName!).FontSize(_baseFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.BranchName))
        {
            col.Item().AlignCenter().Text("Sucursal: " + _m.BranchName).FontSize(_smallFont);
        }
    }

    private void ComposeTitle(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("ORDEN DE DESPACHO").FontSize(_titleFont).Bold();
        col.Item().AlignCenter().Text("Productos con lote a despachar").FontSize(_smallFont).Italic();
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("Venta No. " + _m.DocumentNumber).FontSize(_baseFont).Bold();
        LabelValue(col, "Fecha", FormatDate(_o.ToLocal(_m.IssuedAt)));
        // An empty or whitespace customer name prints the fixed default label rather than a blank
        // value.
        LabelValue(col, "Cliente", string.IsNullOrWhiteSpace(_m.CustomerName) ? "CONSUMIDOR FINAL" : _m.CustomerName);

        if (!string.IsNullOrWhiteSpace(_m.CashierName))
        {
            LabelValue(col, "Atendió", _m.CashierName);
        }
    }

    private void ComposeProducts(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("DETALLE DE LOTES").FontSize(_smallFont).Bold();

        foreach (var product in _m.Products)
        {
            // Without a SKU the header is the description alone; otherwise it reads "SKU -
            // description".
            var header = string.IsNullOrWhiteSpace(product.Sku)
                ? product.Description
                : $"{product.Sku} - {product.Description}";

            // The header goes through ReceiptTextFit.ToSingleLine with the printable width (paper
            // width minus both margins) and the base font size.
            col.Item().PaddingTop(2f, Unit.Point).Text(ReceiptTextFit.ToSingleLine(header, ContentWidthMm(), _baseFont))
                .FontSize(_baseFont).Bold();

            // The 5:3:2 weights for lot, expiry and quantity are repeated in each lot row below so
            // headings line up with values; change both together.
            col.Item().Row(row =>
            {
                row.RelativeItem(5f).Text("Lote").FontSize(_smallFont).Bold();
                row.RelativeItem(3f).AlignRight().Text("Vence").FontSize(_smallFont).Bold();
                row.RelativeItem(2f).AlignRight().Text("Cant.").FontSize(_smallFont).Bold();
            });

            foreach (var lot in product.Lots)
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem(5f).Text(lot.LotNumber).FontSize(_baseFont);
                    row.RelativeItem(3f).AlignRight().Text(FormatDateOnly(lot.ExpiryDate)).FontSize(_smallFont);
                    // The product's unit code is appended to each lot quantity only when it is
                    // present.
                    var qty = !string.IsNullOrWhiteSpace(product.UomCode)
                        ? FormatQty(lot.Quantity) + " " + product.UomCode
                        : FormatQty(lot.Quantity);
                    row.RelativeItem(2f).AlignRight().Text(qty).FontSize(_baseFont);
                });
            }
        }
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        col.Item().PaddingTop(8f, Unit.Point).Text("Recibí conforme: ____________________")
            .FontSize(_smallFont);
        col.Item().PaddingTop(2f, Unit.Point).AlignCenter()
            .Text("Impreso: " + FormatDate(LocalNow())).FontSize(_smallFont);
    }

    private void LabelValue(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(row =>
        {
            // The label column has a fixed width in points (60 below 72 mm paper, 70 otherwise)
            // and the value takes the remaining space.
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private static void Divider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1f, Unit.Point).LineHorizontal(0.75f).LineColor(Rule);

    private static void StrongDivider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1f, Unit.Point).LineHorizontal(1f).LineColor(Rule);

    private float LabelWidth() => _widthMm < 72 ? 60f : 70f;

    private float ContentWidthMm() => _widthMm - (2f * _marginMm);

    private static string FormatQty(decimal value)
    {
        // Whole numbers print with invariant group separators, e.g. 1500 becomes "1,500".
        // Fractional values show up to three decimals without grouping, e.g. 2.5000 becomes "2.5".
        return value == Math.Floor(value)
            ? value.ToString("N0", Inv)
            : value.ToString("0.###", Inv);
    }

    private static string FormatDateOnly(DateOnly? value) =>
        value?.ToString("dd/MM/yyyy", Inv) ?? "—";

    private string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);

    /// <summary>
    /// The print time uses the options' time zone id. If that zone is not found or is invalid, the
    /// UTC time is returned unconverted, so the footer then shows UTC.
    /// </summary>
    private DateTime LocalNow()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(_o.TimeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
        catch (TimeZoneNotFoundException)
        {
            return DateTime.UtcNow;
        }
        catch (InvalidTimeZoneException)
        {
            return DateTime.UtcNow;
        }
    }
}
