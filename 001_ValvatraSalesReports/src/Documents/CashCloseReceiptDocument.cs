/*
 * Lays out a cash-close count receipt as a narrow QuestPDF page, driven by a CashCloseReceiptModel
 * and ReceiptRenderOptions. Compose sets the page size, margins and a monospace default style,
 * then stacks header, session data, cash count, other tenders, shift summary, notes and footer in
 * one column with dividers between them. Font sizes, margins and the widths of the amount and
 * label columns all derive from the normalized paper width, so that one value scales the whole
 * layout. Expected amounts and variances print only when the model's CanViewExpected is true, and
 * money uses the options' decimal count.
 */
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Valvatra.Sales.Reports.Documents;

internal sealed class CashCloseReceiptDocument(
    CashCloseReceiptModel model,
    ReceiptRenderOptions options) : IDocument
{
    /// <summary>
    /// Invariant culture keeps number and date text identical whatever culture the host runs under,
    /// e.g. a thousands comma and a decimal point.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly CashCloseReceiptModel _m = model;
    private readonly ReceiptRenderOptions _o = options;
    /// <summary>
    /// Every size helper below compares against this one width, so paper width alone selects the
    /// layout tier.
    /// </summary>
    private readonly int _widthMm = options.NormalizedWidthMm();

    /// <summary>
    /// Width tiers: 80 mm gives 10 pt, 58 mm gives 9 pt, 48 mm gives 8 pt. Title and small fonts
    /// are offsets from this, so the narrowest paper prints small text at 7 pt.
    /// </summary>
    private readonly float _baseFont = options.NormalizedWidthMm() >= 72 ? 10f : options.NormalizedWidthMm() >= 54 ? 9f : 8f;

    private float _titleFont => _baseFont + 2f;
    private float _smallFont => _baseFont - 1f;
    /// <summary>
    /// Papers of 58 mm and wider get 4 mm margins on every side, narrower ones 3 mm.
    /// </summary>
    private float _marginMm => _widthMm >= 58 ? 4f : 3f;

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

            // No divider follows notes here because ComposeNotes adds its own only when notes
            // exist, which avoids two rules in a row when notes are blank.
            page.Content().Column(col =>
            {
                col.Spacing(2);

                ComposeHeader(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeCash(col);
                Divider(col);
                ComposeTenders(col);
                Divider(col);
                ComposeShiftSummary(col);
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
            col.Item().AlignCenter().Text("RUC: " + _m.CompanyTaxId).FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.BranchName))
        {
            col.Item().AlignCenter().Text(_m.BranchName).FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.OperationPointName))
        {
            col.Item().AlignCenter().Text(_m.OperationPointName).FontSize(_smallFont);
        }

        col.Item().PaddingTop(3).AlignCenter().Text("CIERRE DE CAJA — ARQUEO").FontSize(_baseFont).Bold();

        if (!string.IsNullOrWhiteSpace(_m.StatusLabel))
        {
            col.Item().AlignCenter().Text(_m.StatusLabel).FontSize(_smallFont).Bold();
        }
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.CashRegisterCode))
        {
            LabelValue(col, "Caja", _m.CashRegisterCode);
        }

        LabelValue(col, "Sesión", _m.SessionNumber.ToString(Inv));
        // The business date is printed as a plain date without time-zone conversion, unlike the
        // open and close timestamps below.
        LabelValue(col, "Fecha op.", FormatDateOnly(_m.BusinessDate));

        // Optional timestamps are converted to local time through the options before formatting,
        // and their rows are left out when they are absent.
        if (_m.OpenedAt is { } opened)
        {
            LabelValue(col, "Apertura", FormatDate(_o.ToLocal(opened)));
        }

        if (_m.ClosedAt is { } closed)
        {
            LabelValue(col, "Cierre", FormatDate(_o.ToLocal(closed)));
        }

        if (!string.IsNullOrWhiteSpace(_m.OpenedByUserName))
        {
            LabelValue(col, "Abrió", _m.OpenedByUserName);
        }

        if (!string.IsNullOrWhiteSpace(_m.ClosedByUserName))
        {
            LabelValue(col, "Cerró", _m.ClosedByUserName);
        }
    }

    private void ComposeCash(ColumnDescriptor col)
    {
        col.Item().Text("EFECTIVO").FontSize(_smallFont).Bold();

        // Each denomination prints as "value x quantity" with its Amount from the model on the
        // right. The amount is not recomputed from value and quantity here.
        foreach (var line in _m.CashDenominations)
        {
            col.Item().Row(row =>
            {
                row.RelativeItem()
                    .Text($"{FormatMoney(line.Value)} x {line.Quantity}")
                    .FontSize(_smallFont);
                row.ConstantItem(SafeAmountWidth())
                    .AlignRight()
                    .Text(FormatMoney(line.Amount))
                    .FontSize(_smallFont);
            });
        }

        TotalRow(col, "Declarado", _m.CashDeclared);
        // Without permission to see expected figures, only the declared cash total prints, with no
        // expected value or difference.
        if (_m.CanViewExpected)
        {
            TotalRow(col, "Esperado", _m.CashExpected);
            VarianceRow(col, "Diferencia", _m.CashVariance);
        }
    }

    private void ComposeTenders(ColumnDescriptor col)
    {
        col.Item().Text("OTRAS FORMAS DE PAGO").FontSize(_smallFont).Bold();

        // An empty tender list still prints the section heading, followed by a placeholder line.
        if (_m.TenderLines.Count == 0)
        {
            col.Item().Text("Sin movimientos.").FontSize(_smallFont).Italic();
        }
        else
        {
            foreach (var t in _m.TenderLines)
            {
                col.Item().PaddingTop(1).Text(t.Label).FontSize(_baseFont);

                if (_m.CanViewExpected)
                {
                    TotalRow(col, "Esperado", t.Expected, small: true);
                    TotalRow(col, "Declarado", t.Declared, small: true);
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text("Diferencia").FontSize(_smallFont);
                        var text = row.ConstantItem(SafeAmountWidth()).AlignRight()
                            .Text(FormatSigned(t.Variance)).FontSize(_smallFont);
                        // A non-zero difference is bolded so mismatched tenders stand out. A zero
                        // difference stays regular weight.
                        if (t.Variance != 0)
                        {
                            text.Bold();
                        }
                    });
                }
                else
                {
                    TotalRow(col, "Declarado", t.Declared, small: true);
                }
            }
        }

        if (_m.CanViewExpected)
        {
            // An empty item with only a top border works as a separator rule above the grand total
            // variance, with padding on both sides of the line.
            col.Item().PaddingTop(1).BorderTop(0.75f).BorderColor(Rule).PaddingTop(2);
            VarianceRow(col, "DIFERENCIA TOTAL", _m.TotalVariance);
        }
    }

    private void ComposeShiftSummary(ColumnDescriptor col)
    {
        col.Item().Text("RESUMEN DEL TURNO").FontSize(_smallFont).Bold();
        TotalRow(col, "Ventas", _m.TotalSales, small: true);
        // Returns, cash out and bank drops are negated so they print as deductions, e.g. returns
        // of 150 with two decimals show "-150.00".
        TotalRow(col, "Devoluciones", -_m.TotalReturns, small: true);
        TotalRow(col, "Venta neta", _m.NetSales, small: true);
        // Cash movements that are exactly zero are omitted rather than printed as zero rows.
        if (_m.CashIn != 0)
        {
            TotalRow(col, "Ingresos de efectivo", _m.CashIn, small: true);
        }

        if (_m.CashOut != 0)
        {
            TotalRow(col, "Egresos de efectivo", -_m.CashOut, small: true);
        }

        if (_m.BankDrops != 0)
        {
            TotalRow(col, "Depósitos a bóveda", -_m.BankDrops, small: true);
        }

        col.Item().Row(row =>
        {
            row.RelativeItem().Text("Transacciones").FontSize(_smallFont);
            row.ConstantItem(SafeAmountWidth()).AlignRight()
                .Text(_m.TransactionCount.ToString(Inv)).FontSize(_smallFont);
        });
    }

    private void ComposeNotes(ColumnDescriptor col)
    {
        // Blank or whitespace notes skip the whole section, including its trailing divider.
        if (string.IsNullOrWhiteSpace(_m.Notes))
        {
            return;
        }

        col.Item().Text("NOTAS").FontSize(_smallFont).Bold();
        col.Item().Text(_m.Notes).FontSize(_smallFont);
        Divider(col);
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        col.Item().PaddingTop(3)
            .AlignCenter()
            .Text("Documento de arqueo — sin validez tributaria")
            .FontSize(_smallFont)
            .Italic();

        col.Item().PaddingTop(2)
            .AlignCenter()
            .Text("Impreso: " + FormatDate(LocalNow()))
            .FontSize(_smallFont);
    }

    /// <summary>
    /// The label sits in a fixed-width column and the value takes the remaining width.
    /// </summary>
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
        var fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight()
                .Text(FormatMoney(value)).FontSize(fs);
        });
    }

    private void VarianceRow(ColumnDescriptor col, string label, decimal value)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight()
                .Text(FormatSigned(value)).FontSize(_baseFont).Bold();
        });
    }

    private static void Divider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);
    }

    /// <summary>
    /// Amount column width in QuestPDF's default point unit, using the same tiers as the base font:
    /// below 54 mm it is 46, from 54 up to 72 mm it is 58, and 72 mm and up it is 70.
    /// </summary>
    private float SafeAmountWidth()
    {
        if (_widthMm < 72)
        {
            return _widthMm < 54 ? 46f : 58f;
        }

        return 70f;
    }

    private float LabelWidth()
    {
        return _widthMm < 72 ? 50f : 64f;
    }

    private string FormatMoney(decimal value)
    {
        var decimals = _o.Decimals;
        // With Decimals set to 2 the format is "N2", so 1234.5 becomes "1,234.50". A negative
        // value keeps its leading minus sign.
        return value.ToString("N" + decimals, Inv);
    }

    private string FormatSigned(decimal value)
    {
        // The sign is added explicitly so variances read clearly: -3.5 gives "-3.50", 3.5 gives
        // "+3.50", and zero gives "0.00" with no sign.
        var abs = FormatMoney(Math.Abs(value));
        return value < 0 ? "-" + abs
            : value > 0 ? "+" + abs
            : abs;
    }

    /// <summary>
    /// Day-first date with a 24-hour clock, e.g. "05/03/2024 17:45".
    /// </summary>
    private static string FormatDate(DateTime value)
        => value.ToString("dd/MM/yyyy HH:mm", Inv);

    private static string FormatDateOnly(DateTime value)
        => value.ToString("dd/MM/yyyy", Inv);

    /// <summary>
    /// If the configured zone id is unknown or its data is invalid, the footer falls back to the
    /// current UTC time instead of failing the render. Other exceptions still propagate.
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
