using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Valvatra.Sales.Reports.Models;
using Xunit;
using static Valvatra.Sales.Reports.Tests.Samples;

namespace Valvatra.Sales.Reports.Tests;

/// <summary>The layout rules the documents rest on: page flow, paper width, label pages, page numbers.</summary>
public sealed class LayoutRuleTests
{
    private static readonly SalesReportRenderer Renderer = new();

    [Fact]
    public void Receipt_is_one_page_as_tall_as_its_content_unless_a_page_height_makes_it_flow()
    {
        var receipt = Read<SaleReceiptModel>("sale-receipt-long.json", out var options); // 200 mm pages

        var fixedPages = Renderer.RenderReceiptImages(receipt, options);
        var continuous = Renderer.RenderReceiptImages(receipt, options.WithoutPageHeight());

        Assert.True(fixedPages.Count >= 2);
        Assert.All(fixedPages, p => { using var b = Png(p); Assert.Equal(1599, b.Height); }); // 200 mm at 203 dpi
        using var single = Png(Assert.Single(continuous));
        Assert.True(single.Height > 1599 * (fixedPages.Count - 1));
        Assert.Equal(fixedPages.Count, PdfPages(Renderer.RenderReceiptPdf(receipt, options)));
    }

    [Fact]
    public void Receipt_ink_stays_between_the_side_margins()
    {
        // The sample has a description and an access key longer than the 72 mm line.
        using var page = Png(Renderer.RenderReceiptImages(Read<SaleReceiptModel>("sale-receipt.json"), new ReceiptRenderOptions())[0]);
        int margin = (int)(4 / 25.4 * 203) - 2;

        for (int y = 0; y < page.Height; y++)
            for (int x = 0; x < margin; x++)
            {
                Assert.Equal(SKColors.White, page.GetPixel(x, y));
                Assert.Equal(SKColors.White, page.GetPixel(page.Width - 1 - x, y));
            }
    }

    [Fact]
    public void Element_wider_than_the_paper_fails_layout_even_after_the_pdf_retry_without_height()
    {
        // The receipt's fixed 116 pt totals block cannot fit the 34 mm line of 40 mm paper.
        var receipt = Read<SaleReceiptModel>("sale-receipt.json");
        var narrow = new ReceiptRenderOptions { PaperWidthMm = 40, MaxPageHeightMm = 300 };

        Assert.Throws<DocumentLayoutException>(() => Renderer.RenderReceiptImages(receipt, narrow));
        Assert.Throws<DocumentLayoutException>(() => Renderer.RenderReceiptPdf(receipt, narrow));
    }

    [Fact]
    public void Price_labels_print_one_label_sized_page_per_copy()
    {
        // Two copies of the first label and one of the second; Extend only spaces each label out.
        var pages = Renderer.RenderPriceLabelImages(Read<PriceLabelModel>("price-label.json"), new ReceiptRenderOptions());

        Assert.Equal(3, pages.Count);
        using var first = Png(pages[0]);
        Assert.Equal((400, 280), (first.Width, first.Height)); // 50 x 35 mm at 203 dpi
    }

    [Fact]
    public void Page_number_and_total_pages_count_the_whole_document()
    {
        var numbered = new Pages(t => { t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); }).GenerateImages(Settings).ToList();
        var literal = new Pages(t => t.Span("2 / 3")).GenerateImages(Settings).ToList();

        Assert.Equal(3, numbered.Count);
        Assert.Equal(literal[1], numbered[1]);
        Assert.NotEqual(literal[0], numbered[0]);
    }

    private static readonly ImageGenerationSettings Settings = new() { ImageFormat = ImageFormat.Png, RasterDpi = 72 };

    /// <summary>Three 50 pt blocks on 100 pt pages under a footer: one block per page.</summary>
    private sealed class Pages(Action<TextDescriptor> footer) : IDocument
    {
        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
        public DocumentSettings GetSettings() => DocumentSettings.Default;

        public void Compose(IDocumentContainer container) => container.Page(page =>
        {
            page.Size(new PageSize(100, 100));
            page.Content().Column(col =>
            {
                for (int i = 0; i < 3; i++) col.Item().Height(50).Background(Colors.Black);
            });
            page.Footer().Text(footer);
        });
    }
}
