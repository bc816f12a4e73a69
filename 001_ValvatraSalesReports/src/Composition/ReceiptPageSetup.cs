/*
 * Sizes a QuestPDF receipt page to the given width in millimetres, taking the height from the
 * render options.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Valvatra.Sales.Reports.Composition;

internal static class ReceiptPageSetup
{
    public static void ApplySize(PageDescriptor page, float widthMm, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(options);

        // A null normalized height gives a continuous page that grows with its content.
        if (options.NormalizedPageHeightMm() is { } height)
            page.Size(new PageSize(widthMm, height, Unit.Millimetre));
        else
            page.ContinuousSize(widthMm, Unit.Millimetre);
    }
}
