/*
 * Renders a partial cash audit (X) receipt as one narrow PDF page with QuestPDF. The constructor
 * derives font sizes and margins from the normalized paper width. Compose then stacks the sections
 * in a fixed order: header, session details, counted denominations, expected-versus-physical
 * comparison, non-cash tenders, notes and footer, with horizontal rules between them. Each section
 * reads only from the model and render options, and the denomination, tender and notes sections
 * return early when they have nothing to show. Amounts are formatted with invariant culture and
 * the configured decimal count, and times go through the configured time zone.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>
/// Tipo de documento interno para comprobantes de arqueo parcial (X).
/// </summary>
internal sealed class CashAuditReceiptDocument : IDocument
{
    /// <summary>
    /// Invariant culture makes output independent of the host locale, so 1234.5 with two decimals
    /// always prints as "1,234.50".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly CashAuditReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public CashAuditReceiptDocument(CashAuditReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Font tiers by width: 80 gives 10pt, 58 gives 9pt and 48 gives 8pt. Titles are two points
        // larger and small text one point smaller, so an 8pt base yields 10pt titles and 7pt
        // details.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // Margins are 4 mm from 58 mm paper upward and 3 mm below that, leaving more printable
        // width on the narrowest rolls.
        _marginMm = _widthMm >= 58 ? 4f : 3f;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        container
            .Page(page =>
            {
                // The page size comes from the shared setup helper. Margins and the default
                // monospace text style are applied on top of it.
                ReceiptPageSetup.ApplySize(page, _widthMm, _o);
                page.MarginHorizontal(_marginMm, Unit.Millimetre);
                page.MarginVertical(_marginMm, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontSize(_baseFont).FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    col.Spacing(2);
                    ComposeHeader(col);
                    Divider(col);
                    ComposeMeta(col);
                    Divider(col);
                    ComposeDenominations(col);
                    Divider(col);
                    ComposeComparison(col);
                    // No divider precedes this call because ComposeTenders draws its own only when
                    // tenders exist. Likewise, ComposeNotes adds its closing rule only when it
                    // prints something.
                    ComposeTenders(col);
                    Divider(col);
                    ComposeNotes(col);
                    ComposeFooter(col);
                });
            });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_titleFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId))
        {
            col.Item().AlignCenter().Text($"RUC: {_m.CompanyTaxId}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.BranchName))
        {
            col.Item().AlignCenter().Text(_m.BranchName).FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.OperationPointName))
        {
            col.Item().AlignCenter().Text(_m.OperationPointName).FontSize(_smallFont);
        }

        col.Item().PaddingTop(3).AlignCenter().Text("ARQUEO DE CAJA (X)").FontSize(_baseFont).Bold();
        // The sequential audit number and the internal identifier are joined on one centered line.
        col.Item().AlignCenter().Text($"N° {_m.AuditNumber} · ID {_m.CashAuditId}").FontSize(_smallFont);
        if (_m.IsBlindCount)
        {
            col.Item().AlignCenter().Text("CONTEO CIEGO").FontSize(_smallFont).Bold();
        }
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.CashRegisterCode))
        {
            LabelValue(col, "Caja", _m.CashRegisterCode);
        }

        LabelValue(col, "Sesión", _m.SessionNumber.ToString(Inv));
        // The business date is printed as a plain date with no time-zone conversion. The
        // completion timestamp below is converted through the options before formatting.
        LabelValue(col, "Fecha op.", FormatDateOnly(_m.BusinessDate));
        // CompletedAt is nullable, and the row is omitted entirely while the audit has no
        // completion time.
        if (_m.CompletedAt is { } done)
        {
            LabelValue(col, "Completado", FormatDate(_o.ToLocal(done)));
        }

        if (!string.IsNullOrWhiteSpace(_m.RequestedByUserName))
        {
            LabelValue(col, "Solicitó", _m.RequestedByUserName);
        }

        if (!string.IsNullOrWhiteSpace(_m.CountedByUserName))
        {
            LabelValue(col, "Contó", _m.CountedByUserName);
        }
    }

    private void ComposeDenominations(ColumnDescriptor col)
    {
        if (_m.Denominations.Count == 0)
        {
            return;
        }

        col.Item().Text("DENOMINACIONES").FontSize(_smallFont).Bold();
        foreach (var denom in _m.Denominations)
        {
            // The label falls back in this order: description, then formatted face value, then
            // "Otros". For example, value 20, quantity 3 and two decimals gives "20.00 x 3".
            string label = denom.Description ?? (denom.Value is { } v ? FormatMoney(v) : "Otros");
            col.Item().Row(row =>
            {
                row.RelativeItem().Text(label + " x " + denom.Quantity.ToString(Inv)).FontSize(_smallFont);
                row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(denom.Amount)).FontSize(_smallFont);
            });
        }
    }

    private void ComposeComparison(ColumnDescriptor col)
    {
        // This recovers cash sales by undoing the other movements. With SystemCash 500, cash in
        // 50, cash out 30 and drops 100, the result is 500 − 50 + 30 + 100 = 580. The four rows
        // below then sum back to 500 because outflows are printed negated.
        decimal systemCashWithoutFloat = _m.SystemCash - _m.SystemCashIn + _m.SystemCashOut + _m.SystemBankDrops;
        TotalRow(col, "Ventas efectivo", systemCashWithoutFloat, small: true);
        TotalRow(col, "Ingresos", _m.SystemCashIn, small: true);
        TotalRow(col, "Egresos", -_m.SystemCashOut, small: true);
        TotalRow(col, "Retiros a bóveda", -_m.SystemBankDrops, small: true);
        col.Item().PaddingTop(1).Row(row =>
        {
            row.RelativeItem().Text("ESPERADO").FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(_m.SystemCash)).FontSize(_baseFont).Bold();
        });

        col.Item().Row(row =>
        {
            row.RelativeItem().Text("FÍSICO").FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(_m.PhysicalCash)).FontSize(_baseFont).Bold();
        });

        // Only a positive variance gets an explicit "+". A negative one already carries its minus
        // from the N format, and zero prints unsigned.
        string sign = _m.CashVariance > 0 ? "+" : string.Empty;
        // The out-of-tolerance flag comes from the model's HasVariance and is not computed from
        // the amount here. The leading space is trimmed before printing on its own line.
        string overUnder = _m.HasVariance ? " (FUERA DE TOLERANCIA)" : string.Empty;
        col.Item().PaddingTop(2).Row(row =>
        {
            row.RelativeItem().Text("VARIANZA").FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(sign + FormatMoney(_m.CashVariance)).FontSize(_baseFont).Bold();
        });
        if (!string.IsNullOrEmpty(overUnder))
        {
            col.Item().AlignRight().Text(overUnder.Trim()).FontSize(_smallFont).Bold();
        }

        // The opening float is shown for reference only when positive. It takes no part in any of
        // the totals above.
        if (_m.OpeningCashDeclared > 0)
        {
            col.Item().PaddingTop(1).Text($"Fondo de caja (no se cuenta): {FormatMoney(_m.OpeningCashDeclared)}").FontSize(_smallFont);
        }

        col.Item().PaddingTop(1).Text($"Transacciones: {_m.SystemTransactionCount.ToString(Inv)}").FontSize(_smallFont);
    }

    private void ComposeTenders(ColumnDescriptor col)
    {
        if (_m.NonCashTenders.Count == 0)
        {
            return;
        }

        Divider(col);
        col.Item().Text("FORMAS DE PAGO").FontSize(_smallFont).Bold();
        foreach (var tender in _m.NonCashTenders)
        {
            col.Item().PaddingTop(1).Text(tender.Name).FontSize(_smallFont);
            TotalRow(col, "Físico", tender.PhysicalAmount, small: true);
            TotalRow(col, "Esperado", tender.SystemAmount, small: true);
        }

        // The total variance is taken from the model as-is rather than summed from the tender rows
        // printed above. It follows the same sign rule as the cash variance.
        decimal totalVariance = _m.TotalVariance;
        string sign = totalVariance > 0 ? "+" : string.Empty;
        col.Item().PaddingTop(2).Row(row =>
        {
            row.RelativeItem().Text("VARIANZA TOTAL").FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(sign + FormatMoney(totalVariance)).FontSize(_baseFont).Bold();
        });
    }

    private void ComposeNotes(ColumnDescriptor col)
    {
        // When all three texts are blank, the whole section is skipped, including its closing
        // divider.
        if (string.IsNullOrWhiteSpace(_m.AuditReason) && string.IsNullOrWhiteSpace(_m.CashierNote) && string.IsNullOrWhiteSpace(_m.SupervisorNote))
        {
            return;
        }

        col.Item().Text("NOTAS").FontSize(_smallFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.AuditReason))
        {
            col.Item().Text($"Motivo: {_m.AuditReason}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.CashierNote))
        {
            col.Item().Text($"Cajero: {_m.CashierNote}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.SupervisorNote))
        {
            col.Item().Text($"Supervisor: {_m.SupervisorNote}").FontSize(_smallFont);
        }

        Divider(col);
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        col.Item().PaddingTop(3)
            .AlignCenter()
            .Text("Comprobante de arqueo de caja — sin validez tributaria")
            .FontSize(_smallFont)
            .Italic();
        // The print time reads the current clock, so rendering the same model twice yields
        // different footers.
        col.Item().PaddingTop(2).AlignCenter().Text($"Impreso: {FormatDate(LocalNow())}").FontSize(_smallFont);
    }

    private void LabelValue(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row((row) =>
        {
            // The label column has a fixed width so values line up across rows. The value takes
            // the remaining space.
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private void TotalRow(ColumnDescriptor col, string label, decimal value, bool small = false)
    {
        // The small flag only switches the font size. Layout widths stay the same so that amounts
        // align with the bold summary rows.
        float fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(value)).FontSize(fs);
        });
    }

    /// <summary>
    /// Every rule has the same thickness and colour, with one unit of padding above and below.
    /// </summary>
    private static void Divider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);

    /// <summary>
    /// Amount column widths step with paper width: 48 mm gives 46, 58 mm gives 58 and 80 mm gives
    /// 70. Every amount row shares this width, so figures right-align in one column.
    /// </summary>
    private float SafeAmountWidth() =>
        _widthMm switch
        {
            < 54 => 46f,
            < 72 => 58f,
            _ => 70f,
        };

    private float LabelWidth() =>
        _widthMm switch
        {
            < 72 => 50f,
            _ => 64f,
        };

    /// <summary>
    /// For example, Decimals 2 builds "N2" and prints -1234.5 as "-1,234.50". Decimals 0 builds
    /// "N0" and rounds to whole units.
    /// </summary>
    private string FormatMoney(decimal value) => value.ToString("N" + _o.Decimals, Inv);

    private static string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);

    private static string FormatDateOnly(DateTime value) => value.ToString("dd/MM/yyyy", Inv);

    /// <summary>
    /// The current UTC time is converted to the configured zone. If the id is unknown or its data
    /// is invalid, the method falls back to plain UTC rather than failing the render, so the footer
    /// may then show UTC time.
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
