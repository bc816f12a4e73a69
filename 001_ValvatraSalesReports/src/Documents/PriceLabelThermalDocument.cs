/*
 * Renders price labels for a thermal printer as a PDF, with one page for each printed copy.
 * Compose expands each label by its quantity and gives every copy its own page, sized from the
 * model's millimetre width and height. ComposeLabel then stacks brand, name, price, barcode and
 * SKU, and each of these is gated by a model flag. SplitPrice and the shared es-EC culture format
 * the amounts.
 */
using Valvatra.Sales.Reports.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace Valvatra.Sales.Reports.Documents;

internal sealed class PriceLabelThermalDocument : IDocument
{
    private readonly PriceLabelModel _m;
    public PriceLabelThermalDocument(PriceLabelModel model) { _m = model; }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        var pageW = (float)_m.WidthMm;
        var pageH = (float)_m.HeightMm;

        // Copies are expanded before any page is built. A label with Quantity 3 adds three
        // entries, and a Quantity of 0 or below still adds one because of Math.Max.
        var labels = new List<PriceLabelItem>();
        foreach (var lbl in _m.Labels)
            for (var q = Math.Max(1, lbl.Quantity); q > 0; q--)
                labels.Add(lbl);

        foreach (var item in labels)
        {
            // Each copy opens its own page instead of sharing a page with other labels.
            container.Page(page =>
            {
                page.Size(new PageSize(pageW, pageH, Unit.Millimetre));
                page.Margin(2, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontColor(Colors.Black));
                page.Content().Element(e => ComposeLabel(e, item));
            });
        }
    }

    private void ComposeLabel(IContainer container, PriceLabelItem item)
    {
        container.Column(col =>
        {
            col.Spacing(1);
            if (_m.ShowBrand && !string.IsNullOrWhiteSpace(item.Brand))
                col.Item().Text(item.Brand!.ToUpperInvariant()).FontSize(6).Bold();

            if (_m.ShowName)
                col.Item().Text(item.ProductName).FontSize(8).SemiBold().LineHeight(1.05f);

            // Extend takes up the remaining height, which pushes the price, barcode and SKU toward
            // the bottom of the label.
            col.Item().Extend();

            if (_m.ShowPrice)
            {
                var (intPart, cents) = SplitPrice(item.Price);
                col.Item().Row(row =>
                {
                    row.AutoItem().PaddingTop(3).Text(_m.CurrencySymbol ?? "").FontSize(9).Bold();
                    row.AutoItem().Text(intPart).FontSize(20).Bold();
                    row.AutoItem().Text("." + cents).FontSize(10).Bold();

                    // The struck-through old price appears only for a markdown: PreviousPrice must
                    // be non-null, positive and above Price.
                    if (_m.ShowPreviousPrice && item.PreviousPrice is > 0 && item.PreviousPrice > item.Price)
                    {
                        row.RelativeItem().AlignRight().AlignBottom()
                           .Text(_m.CurrencySymbol + item.PreviousPrice.Value.ToString("N2", Culture))
                           .FontSize(7).Strikethrough();
                    }
                });
            }

            if (_m.ShowBarcode && !string.IsNullOrWhiteSpace(item.BarcodeValue))
            {
                var png = BarcodeRenderer.Render(item.BarcodeValue, BarcodeSymbology.Ean13, out _, 360, 90);
                // An empty image array means no barcode image was produced, so the value is
                // printed as larger bold text instead.
                if (png.Length > 0)
                {
                    col.Item().AlignCenter().Height(22).Image(png).FitHeight();
                    col.Item().AlignCenter().Text(item.BarcodeValue).FontSize(6);
                }
                else
                {
                    col.Item().AlignCenter().Text(item.BarcodeValue).FontSize(8).Bold();
                }
            }

            if (_m.ShowSku)
                col.Item().Text(item.Sku).FontSize(6);
        });
    }

    /// <summary>
    /// The absolute value is rounded to cents first, so 12.345 becomes 12.35 and splits into "12"
    /// and "35". The sign goes on the integer part only, so -3.5 gives "-3" and "50".
    /// </summary>
    private static (string int_, string cents) SplitPrice(decimal value)
    {
        var abs = Math.Round(Math.Abs(value), 2, MidpointRounding.AwayFromZero);
        var intPart = Math.Truncate(abs);
        var cents = (int)Math.Round((abs - intPart) * 100, MidpointRounding.AwayFromZero);
        return ((value < 0 ? "-" : string.Empty) + intPart.ToString("#,0", Culture), cents.ToString("00", Culture));
    }

    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("es-EC");
}
