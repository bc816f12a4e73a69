/*
 * Builds a one-page QuestPDF receipt for a cash-register opening, sized for thermal paper. The
 * constructor derives font sizes and margin once from the normalized paper width. Compose sets the
 * page size, margins and default monospace style, then stacks header, session data, the cash count
 * by denomination with totals, optional notes and a footer into a single column with dividers
 * between them. The width helpers use the same width tiers, so the amount, label and denomination
 * columns scale together with the fonts. The opening time is converted through the render options,
 * while the print time is computed here from the configured time zone.
 */
using System;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>
/// Documento térmico con el comprobante de apertura de caja (fondo inicial
/// por denominación). NO es un documento fiscal: el encabezado dice
/// claramente que es un resguardo de apertura. No se comparte con el
/// documento de venta porque requiere el detalle por denominación y la
/// asociación al usuario que abrió.
/// </summary>
internal sealed class CashOpenReceiptDocument : IDocument
{
    /// <summary>
    /// Every number and date goes through the invariant culture, so separators do not depend on the
    /// thread culture of the machine rendering the PDF.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly CashOpenReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public CashOpenReceiptDocument(CashOpenReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();

        // Width tiers: 80 mm gives base 10, title 12, small 9; 58 mm gives base 9; below 54 mm,
        // e.g. 48, gives base 8 and small 7. The margin threshold (58) differs from the font
        // threshold (54), so a 56 mm roll gets 9 pt text with 3 mm margins.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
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
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono")
                                        .FontSize(_baseFont)
                                        .FontColor(Colors.Black));

            page.Content().Column(col =>
            {
                // Sections are listed in printed order; ComposeNotes draws its own trailing
                // divider only when notes exist, so with empty notes the footer follows the cash
                // block directly.
                col.Spacing(2);
                ComposeHeader(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeCash(col);
                Divider(col);
                ComposeNotes(col);
                ComposeFooter(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        // The company name line is always emitted, while the tax id, branch and operation point
        // lines below appear only when non-blank.
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant())
            .FontSize(_titleFont).Bold();

        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId))
            col.Item().AlignCenter().Text("RUC: " + _m.CompanyTaxId).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.BranchName))
            col.Item().AlignCenter().Text(_m.BranchName).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.OperationPointName))
            col.Item().AlignCenter().Text(_m.OperationPointName).FontSize(_smallFont);

        col.Item().AlignCenter().PaddingTop(3)
            .Text("APERTURA DE CAJA")
            .FontSize(_baseFont).Bold();
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.CashRegisterCode))
            LabelValue(col, "Caja", _m.CashRegisterCode);

        // Session number and business date are always printed; BusinessDate is formatted as given,
        // without the ToLocal conversion applied to OpenedAt.
        LabelValue(col, "Sesión", _m.SessionNumber.ToString(Inv));
        LabelValue(col, "Fecha op.", FormatDateOnly(_m.BusinessDate));

        // The property pattern matches only a non-null OpenedAt, so the opening-time row is
        // omitted when it is null.
        if (_m.OpenedAt is { } openedAt)
            LabelValue(col, "Apertura", FormatDate(_o.ToLocal(openedAt)));

        if (!string.IsNullOrWhiteSpace(_m.OpenedByUserName))
            LabelValue(col, "Abrió", _m.OpenedByUserName);
    }

    private void ComposeCash(ColumnDescriptor col)
    {
        col.Item().Text("FONDO DE APERTURA").FontSize(_smallFont).Bold();
        // Each row reads value × quantity … amount; the empty relative item absorbs leftover width
        // so the amount sits at the right edge. At 80 mm the fixed parts are 36 + 10 + 24 + 70
        // points. Amount is printed from the model, not computed from value and quantity here.
        foreach (var d in _m.CashDenominations)
        {
            col.Item().Row(row =>
            {
                row.ConstantItem(DenomValueWidth()).AlignRight().Text(FormatMoney(d.Value)).FontSize(_smallFont);
                row.ConstantItem(DenomTimesWidth()).AlignCenter().Text("x").FontSize(_smallFont);
                row.ConstantItem(DenomQtyWidth()).AlignRight().Text(d.Quantity.ToString(Inv)).FontSize(_smallFont);
                row.RelativeItem();
                row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(d.Amount)).FontSize(_smallFont);
            });
        }
        // Declared, expected and variance all come from the model; the variance is not recomputed
        // from the other two.
        TotalRow(col, "Declarado", _m.CashDeclared);
        TotalRow(col, "Esperado", _m.CashExpected);
        VarianceRow(col, "Diferencia", _m.CashVariance);
    }

    private void ComposeNotes(ColumnDescriptor col)
    {
        // Returning before anything is drawn keeps blank notes from leaving an empty title or an
        // extra divider.
        if (string.IsNullOrWhiteSpace(_m.Notes)) return;
        col.Item().Text("NOTAS").FontSize(_smallFont).Bold();
        col.Item().Text(_m.Notes).FontSize(_smallFont);
        Divider(col);
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        col.Item().AlignCenter().PaddingTop(3).Text("Documento de apertura — sin validez tributaria")
            .FontSize(_smallFont).Italic();
        col.Item().AlignCenter().PaddingTop(2).Text("Impreso: " + FormatDate(LocalNow()))
            .FontSize(_smallFont);
    }

    // ---- primitivas ----
    private void LabelValue(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(row =>
        {
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private void TotalRow(ColumnDescriptor col, string label, decimal value, bool small = false)
    {
        // Chooses the small font when the flag is set, otherwise the base font, for both the label
        // and the amount.
        float fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(value)).FontSize(fs);
        });
    }

    private void VarianceRow(ColumnDescriptor col, string label, decimal value)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(_baseFont).Bold();
            // The variance is printed bold with an explicit sign so shortages and overages stand
            // out.
            row.ConstantItem(SafeAmountWidth()).AlignRight()
                .Text(FormatSigned(value)).FontSize(_baseFont).Bold();
        });
    }

    private static void Divider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1)
            .LineHorizontal(0.75f)
            .LineColor(Rule);
    }

    // ---- dimensiones ----
    private float SafeAmountWidth() => _widthMm >= 72 ? 70f : _widthMm >= 54 ? 58f : 46f;
    private float LabelWidth()      => _widthMm >= 72 ? 64f : 50f;

    private float DenomValueWidth() => _widthMm >= 72 ? 36f : _widthMm >= 54 ? 30f : 26f;
    private float DenomTimesWidth() => 10f;
    private float DenomQtyWidth()   => _widthMm >= 72 ? 24f : 20f;

    /// <summary>
    /// "N" plus the configured decimals: with 2 decimals, 1234.5 becomes "1,234.50" (comma
    /// grouping, dot decimal).
    /// </summary>
    private string FormatMoney(decimal value) => value.ToString("N" + _o.Decimals, Inv);
    private string FormatSigned(decimal value)
    {
        // The absolute value is formatted and the sign prefixed by hand: -5 gives "-5.00", 3 gives
        // "+3.00", and zero gives "0.00" with no sign.
        var abs = Math.Abs(value);
        string s = abs.ToString("N" + _o.Decimals, Inv);
        return value < 0 ? "-" + s : value > 0 ? "+" + s : s;
    }

    /// <summary>
    /// HH is the 24-hour clock; the invariant culture keeps the slash separators fixed.
    /// </summary>
    private static string FormatDate(DateTime value)     => value.ToString("dd/MM/yyyy HH:mm", Inv);
    private static string FormatDateOnly(DateTime value) => value.ToString("dd/MM/yyyy", Inv);

    private DateTime LocalNow()
    {
        // Capturar solo los fallos esperados de la zona configurada (id
        // faltante o zona inválida) y recurrir a UTC. Las demás excepciones
        // se propagan.
        try
        {
            // DateTime.UtcNow has UTC kind, which ConvertTimeFromUtc accepts; the fallback returns
            // the UTC time itself.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(_o.TimeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
        }
        catch (TimeZoneNotFoundException) { return DateTime.UtcNow; }
        catch (InvalidTimeZoneException)  { return DateTime.UtcNow; }
    }
}
