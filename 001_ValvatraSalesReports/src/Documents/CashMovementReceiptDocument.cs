/*
 * Renders a single-page thermal receipt for one cash movement with QuestPDF. The constructor
 * derives font sizes and margins from the normalized paper width. Compose then stacks header,
 * metadata, movement details, optional notes and footer in one column, separated by horizontal
 * rules. Optional model fields print only when they are non-blank. Money and dates use
 * invariant-culture formatters, and the print time is shifted into the configured time zone.
 */
using System.Globalization;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>Comprobante térmico de un movimiento de caja (ingreso/egreso/retiro a bóveda).</summary>
internal sealed class CashMovementReceiptDocument : IDocument
{
    private readonly CashMovementReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public CashMovementReceiptDocument(CashMovementReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model; _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Width tiers: 72 mm and up gives 10pt, 54 to 71 mm gives 9pt, anything narrower 8pt. For
        // example, 58 mm paper yields a 9pt base, an 11pt title and 8pt small text.
        _baseFont = _widthMm >= 72 ? 10f : (_widthMm >= 54 ? 9f : 8f);
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // Paper 58 mm and wider gets 4 mm margins; narrower paper gets 3 mm, applied both
        // horizontally and vertically below.
        _marginMm = _widthMm >= 58 ? 4f : 3f;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            ReceiptPageSetup.ApplySize(page, _widthMm, _o);
            page.MarginHorizontal(_marginMm, Unit.Millimetre); page.MarginVertical(_marginMm, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontSize(_baseFont).FontColor(Colors.Black));

            page.Content().Column(col =>
            {
                // The call order fixes the printed layout. ComposeNotes adds its own trailing
                // divider only when notes exist, so an empty notes section leaves no extra rule
                // before the footer.
                col.Spacing(2);
                ComposeHeader(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeMovement(col);
                Divider(col);
                ComposeNotes(col);
                ComposeFooter(col);
            });
        });
    }

    /// <summary>
    /// Any type other than the three listed codes, including null, falls through to the generic
    /// title.
    /// </summary>
    private string Title() => _m.MovementType switch
    {
        "CASH_IN" => "INGRESO DE CAJA",
        "CASH_OUT" => "EGRESO DE CAJA",
        "BANK_DROP" => "RETIRO A BÓVEDA",
        _ => "MOVIMIENTO DE CAJA"
    };

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_titleFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId)) col.Item().AlignCenter().Text("RUC: " + _m.CompanyTaxId).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.BranchName)) col.Item().AlignCenter().Text(_m.BranchName!).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.OperationPointName)) col.Item().AlignCenter().Text(_m.OperationPointName!).FontSize(_smallFont);
        col.Item().PaddingTop(3).AlignCenter().Text(Title()).FontSize(_baseFont).Bold();
        // A blank movement number falls back to the numeric movement id, so the receipt always
        // carries a reference line.
        var number = string.IsNullOrWhiteSpace(_m.MovementNumber) ? _m.CashMovementId.ToString() : _m.MovementNumber!;
        col.Item().AlignCenter().Text("N° " + number).FontSize(_smallFont);
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.CashRegisterCode)) LabelValue(col, "Caja", _m.CashRegisterCode!);
        LabelValue(col, "Sesión", _m.SessionNumber.ToString(Inv));
        LabelValue(col, "Fecha op.", FormatDateOnly(_m.BusinessDate));
        // The registration time is converted with the options' ToLocal before formatting, and the
        // row is omitted when CreatedAt has no value.
        if (_m.CreatedAt.HasValue) LabelValue(col, "Registro", FormatDate(_o.ToLocal(_m.CreatedAt.Value)));
        if (!string.IsNullOrWhiteSpace(_m.RecordedBy)) LabelValue(col, "Cajero", _m.RecordedBy!);
        if (!string.IsNullOrWhiteSpace(_m.AuthorizedBy)) LabelValue(col, "Autorizó", _m.AuthorizedBy!);
    }

    private void ComposeMovement(ColumnDescriptor col)
    {
        // The row appears if either field is non-blank, and the description is preferred over the
        // code when both are present.
        if (!string.IsNullOrWhiteSpace(_m.ReasonDescription) || !string.IsNullOrWhiteSpace(_m.ReasonCode))
            LabelValue(col, "Motivo", string.IsNullOrWhiteSpace(_m.ReasonDescription) ? _m.ReasonCode! : _m.ReasonDescription!);
        if (!string.IsNullOrWhiteSpace(_m.Beneficiary))
            LabelValue(col, "Beneficiario", _m.Beneficiary!);
        if (!string.IsNullOrWhiteSpace(_m.DocumentNumber))
            LabelValue(col, "Sobre/Bolsa", _m.DocumentNumber!);

        col.Item().PaddingTop(2).Row(row =>
        {
            row.RelativeItem(1).Text("MONTO").FontSize(_baseFont).Bold();
            // Uses the same fixed amount width as TotalRow, so the amount and the drawer balance
            // line up in one right-aligned column.
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(_m.Amount)).FontSize(_baseFont).Bold();
        });
        if (_m.CashBalanceAfter.HasValue)
            TotalRow(col, "Saldo en gaveta", _m.CashBalanceAfter.Value, small: true);
    }

    private void ComposeNotes(ColumnDescriptor col)
    {
        if (string.IsNullOrWhiteSpace(_m.Notes)) return;
        col.Item().Text("NOTAS").FontSize(_smallFont).Bold();
        col.Item().Text(_m.Notes!).FontSize(_smallFont);
        Divider(col);
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        col.Item().PaddingTop(3).AlignCenter()
            .Text("Comprobante de movimiento de caja — sin validez tributaria").FontSize(_smallFont).Italic();
        col.Item().PaddingTop(2).AlignCenter().Text("Impreso: " + FormatDate(LocalNow())).FontSize(_smallFont);
    }

    /// <summary>
    /// The label gets a fixed-width column sized by paper width, and the value takes the remaining
    /// space.
    /// </summary>
    private void LabelValue(ColumnDescriptor col, string label, string value) =>
        col.Item().Row(row =>
        {
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem(1).Text(value).FontSize(_baseFont);
        });

    private void TotalRow(ColumnDescriptor col, string label, decimal value, bool small = false)
    {
        float fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            row.RelativeItem(1).Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(value)).FontSize(fs);
        });
    }

    private static void Divider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);

    /// <summary>
    /// Amount column widths in points follow the same 72/54 mm tiers as the fonts, e.g. 58 mm paper
    /// gives 58.
    /// </summary>
    private float SafeAmountWidth() => _widthMm >= 72 ? 70f : (_widthMm >= 54 ? 58f : 46f);
    private float LabelWidth() => _widthMm >= 72 ? 64f : 50f;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    /// <summary>
    /// The format is built from the configured decimal count: Decimals = 2 gives "N2", so 1234.5
    /// prints as "1,234.50" with invariant group and decimal separators.
    /// </summary>
    private string FormatMoney(decimal value) => value.ToString("N" + _o.Decimals.ToString(), Inv);
    private static string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);
    private static string FormatDateOnly(DateTime value) => value.ToString("dd/MM/yyyy", Inv);

    /// <summary>
    /// The current UTC time is converted into the configured zone. If the zone id is not found or
    /// is invalid, the raw UTC time is returned, so the footer still prints.
    /// </summary>
    private DateTime LocalNow()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(_o.TimeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
        catch (TimeZoneNotFoundException) { return DateTime.UtcNow; }
        catch (InvalidTimeZoneException) { return DateTime.UtcNow; }
    }
}
