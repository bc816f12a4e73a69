/*
 * Prints PNG receipt pages on a Windows printer through GDI. PrintImagesAsync resolves the printer
 * name once, fails if there is none or the OS is not Windows, then prints each non-empty page as
 * its own job under PrintTimeoutGuard. PrintPage decodes the PNG, scales it to the printable
 * width, and splits it across as many physical pages as its height needs.
 */
using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

public sealed class GdiImageReceiptPrinter : IReceiptImagePrinter
{
    private readonly IPrinterResolver _resolver;
    private readonly TimeSpan _timeout;
    private readonly ILogger<GdiImageReceiptPrinter> _logger;

    public GdiImageReceiptPrinter(IPrinterResolver resolver, TimeSpan timeout, ILogger<GdiImageReceiptPrinter> logger)
    {
        _resolver = resolver;
        _timeout = timeout;
        _logger = logger;
    }

    public bool IsAvailable => OperatingSystem.IsWindows() && _resolver.Resolve().IsUsable;

    public string? ResolvedPrinterName => OperatingSystem.IsWindows() ? _resolver.Resolve().Name : null;

    public async Task PrintImagesAsync(IReadOnlyList<byte[]> pngPages, string documentName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The name is resolved before the platform check and captured once, so every page of this
        // call goes to the same queue.
        var printer = _resolver.Resolve().Name
            ?? throw new InvalidOperationException("No hay una impresora disponible.");
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La impresión por GDI solo está soportada en Windows.");
        var pages = 0;
        foreach (var png in pngPages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skipped entries are not counted, so the logged total can be lower than
            // pngPages.Count.
            if (png is null || png.Length == 0) continue;
            // Each PNG is a separate PrintDocument, so the timeout applies per page rather than to
            // the whole call.
            await PrintTimeoutGuard.RunAsync(() => PrintPage(printer, documentName, png), printer, _timeout, cancellationToken).ConfigureAwait(false);
            pages++;
        }
        _logger.LogInformation("printing: {Pages} página(s) impresas por GDI en '{Printer}' como '{Document}'.", pages, printer, documentName);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void PrintPage(string printerName, string documentName, byte[] png)
    {
        using var stream = new MemoryStream(png);
        using var image = Image.FromStream(stream);
        // StandardPrintController replaces the default controller, which shows a print-progress
        // dialog.
        using var document = new PrintDocument
        {
            DocumentName = documentName,
            PrintController = new StandardPrintController()
        };
        document.PrinterSettings.PrinterName = printerName;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Captured by the handler and kept across PrintPage events; it holds how many source rows
        // are already printed.
        var sourceOffsetPx = 0;

        document.PrintPage += (_, args) =>
        {
            var graphics = args.Graphics;
            if (graphics is null) { args.HasMorePages = false; return; }
            var printable = args.PageSettings.PrintableArea;
            // Falls back to the full page bounds when the driver reports a zero printable size.
            var pageWidthPx = printable.Width > 0 ? (int)printable.Width : args.PageBounds.Width;
            var pageHeightPx = printable.Height > 0 ? (int)printable.Height : args.PageBounds.Height;
            if (pageWidthPx <= 0 || pageHeightPx <= 0) { args.HasMorePages = false; return; }
            // Example: page 280 wide, image 560 wide gives scale 0.5; with page height 1100 each
            // slice takes 2200 source rows, and Math.Max keeps at least one row so the loop always
            // advances.
            var scale = (float)pageWidthPx / image.Width;
            var sourceSliceHeight = Math.Max(1, (int)(pageHeightPx / scale));
            var remaining = image.Height - sourceOffsetPx;
            var takeHeight = Math.Min(sourceSliceHeight, remaining);
            var source = new Rectangle(0, sourceOffsetPx, image.Width, takeHeight);
            var dest = new Rectangle(0, 0, pageWidthPx, (int)(takeHeight * scale));
            graphics.DrawImage(image, dest, source, GraphicsUnit.Pixel);
            sourceOffsetPx += takeHeight;
            // Example: a 3000-row image prints rows 0–2199, then the last 800 rows drawn 400 high,
            // and stops.
            args.HasMorePages = sourceOffsetPx < image.Height;
        };
        document.Print();
    }
}
