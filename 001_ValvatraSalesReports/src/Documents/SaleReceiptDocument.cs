/*
 * QuestPDF document for a sale receipt. The constructor derives font sizes and margins from the
 * normalized paper width. Compose then lays out one page whose content is a single column, filled
 * in a fixed order by the partial-class compose methods with dividers between sections. Every
 * partial reads the same model, options and derived sizes, all readonly and set once in the
 * constructor.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed partial class SaleReceiptDocument : IDocument
{
    /// <summary>
    /// Used by every number and date format in the partials.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Colour of the dividers and of the border above the Total row.
    /// </summary>
    private static readonly string Rule = Colors.Black;
    private readonly SaleReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;
    public SaleReceiptDocument(SaleReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model; _o = options; _widthMm = options.NormalizedWidthMm();
        // Fuentes adaptadas: a 80mm el ticket usa 10pt;
        // en anchos menores se achica para que las columnas quepan sin saltos.
        _baseFont = _widthMm >= 72 ? 10 : _widthMm >= 54 ? 9 : 8;
        _titleFont = _baseFont + 2;
        _smallFont = _baseFont - 1;
        // The same margin is used horizontally, vertically and in ContentWidthMm.
        _marginMm = _widthMm >= 58 ? 4f : 3f;
    }
    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
    public DocumentSettings GetSettings() => DocumentSettings.Default;
    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            ReceiptPageSetup.ApplySize(page, _widthMm, _o);
            page.MarginHorizontal(_marginMm, Unit.Millimetre);
            page.MarginVertical(_marginMm, Unit.Millimetre);
            // Text defaults to a monospace family in black. Sections override only the size and
            // weight.
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontSize(_baseFont).FontColor(Colors.Black));
            page.Content().Column(col =>
            {
                // Two points of spacing separate every item added to the column, including the
                // dividers.
                col.Spacing(2);
                ComposeHeader(col);
                Divider(col);
                ComposeTitle(col);
                Divider(col);
                ComposeDocumentMeta(col);
                ComposeCustomer(col);
                Divider(col);
                ComposeLines(col);
                ComposeGiftCards(col);
                StrongDivider(col);
                ComposeTotals(col);
                ComposeBenefits(col);
                // Returns print no payment section and no divider before it.
                if (!_m.IsReturn)
                {
                    Divider(col);
                    ComposePayments(col);
                }

                ComposeLoyalty(col);
                Divider(col);
                ComposeFooter(col);
            });
        });
    }
}
