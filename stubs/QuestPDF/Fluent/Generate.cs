// Stand-in for QuestPDF (not served here): page sets and output. Pages are laid out twice — once
// to count them (for "page x of y"), once to draw — into a PDF (SKDocument) or one PNG per page
// (SKSurface at RasterDpi).
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = new();
}

public static class PageExtensions
{
    /// <summary>Adds a page set; page sets follow one another in call order.</summary>
    public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
        return document;
    }
}

public static class GenerateExtensions
{
    /// <summary>Tallest page a continuous page set may grow to before it goes on to another page.</summary>
    private const float MaxContinuousHeight = 14400;
    private const int MaxPages = 10000;

    public static byte[] GeneratePdf(this IDocument document)
    {
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            Render(document, (w, h) => pdf.BeginPage(w, h), _ => pdf.EndPage());
            pdf.Close();
        }
        return stream.ToArray();
    }

    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        float scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        SKSurface? surface = null;
        Render(document, (w, h) =>
        {
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, _ =>
        {
            using var image = surface!.Snapshot();
            var format = settings.ImageFormat switch
            {
                ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                ImageFormat.Webp => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png
            };
            // Quality is always 100 here, whatever the settings say. QuestPDF takes it from the
            // settings' compression quality.
            using var data = image.Encode(format, 100);
            images.Add(data.ToArray());
            surface.Dispose();
        });
        return images;
    }

    private static void Render(IDocument document, Func<float, float, SKCanvas> beginPage, Action<SKCanvas> endPage)
    {
        ArgumentNullException.ThrowIfNull(document);
        int total = Layout(Compose(document), null, null, 0);
        Layout(Compose(document), beginPage, endPage, total);
    }

    private static List<PageDescriptor> Compose(IDocument document)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        return container.Pages;
    }

    /// <summary>Lays out every page set; draws when given a page sink. Returns the page count.</summary>
    private static int Layout(List<PageDescriptor> pageSets, Func<float, float, SKCanvas>? beginPage, Action<SKCanvas>? endPage, int totalPages)
    {
        var context = RenderContext.Current;
        context.TotalPages = totalPages;
        int number = 0;
        try
        {
            foreach (var set in pageSets)
            {
                context.PageStyle = set.Style;
                context.Continuous = set.Continuous;
                float width = set.Width - set.MarginLeft - set.MarginRight;
                float pageHeight = set.Continuous ? MaxContinuousHeight : set.Height;
                float height = pageHeight - set.MarginTop - set.MarginBottom;
                Space content;
                do
                {
                    context.PageNumber = ++number;
                    context.Canvas = null;
                    if (number > MaxPages)
                        throw new DocumentLayoutException($"El documento supera {MaxPages} páginas.");

                    var header = set.HeaderSlot.Measure(new Size(width, height));
                    var footer = set.FooterSlot.Measure(new Size(width, height));
                    float body = height - header.Height - footer.Height;
                    if (!header.Fits || !footer.Fits || body < 0)
                        throw new DocumentLayoutException($"El encabezado o el pie no caben en la página {number}.");

                    content = set.ContentSlot.Measure(new Size(width, body));
                    if (content.Kind == SpaceKind.Wrap)
                        throw new DocumentLayoutException(
                            $"Un elemento no cabe en la página {number} ({width:0.#} x {body:0.#} pt) ni estando vacía.");

                    float actualHeight = set.Continuous
                        ? set.MarginTop + header.Height + content.Height + footer.Height + set.MarginBottom
                        : pageHeight;
                    float footerTop = set.Continuous ? set.MarginTop + header.Height + content.Height : pageHeight - set.MarginBottom - footer.Height;
                    var canvas = beginPage?.Invoke(set.Width, actualHeight);
                    context.Canvas = canvas;
                    context.At(set.MarginLeft, set.MarginTop, () => set.HeaderSlot.Draw(new Size(width, header.Height)));
                    context.At(set.MarginLeft, set.MarginTop + header.Height, () => set.ContentSlot.Draw(new Size(width, body)));
                    context.At(set.MarginLeft, footerTop, () => set.FooterSlot.Draw(new Size(width, footer.Height)));
                    if (canvas is not null) endPage?.Invoke(canvas);
                } while (content.Kind == SpaceKind.Partial);
            }
        }
        finally
        {
            context.Canvas = null;
        }

        return number;
    }
}
