/*
 * Renders a credit-invoice payment receipt as a narrow QuestPDF page for a roll printer. The
 * constructor derives font sizes and margins from the normalized paper width, and the helper
 * widths use the same width later. Compose stacks the sections top to bottom in a fixed order with
 * dividers between them. The voided status adds a banner, a void section and drops the thank-you
 * line. All numbers and dates use invariant culture, and timestamps pass through the render
 * options' local-time conversion.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed class CreditPaymentReceiptDocument : IDocument
{
    /// <summary>
    /// Compared ordinally against the model's status, so a status of "voided" in lower case is not
    /// treated as voided.
    /// </summary>
    private const string StatusVoided = "VOIDED";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly CreditPaymentReceiptModel _m;
    private readonly ReceiptRenderOptions _o;
    /// <summary>
    /// Stored once so the fonts, margin, amount column and label column all use the same normalized
    /// width.
    /// </summary>
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public CreditPaymentReceiptDocument(CreditPaymentReceiptModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Three size steps keyed to width: 80 mm gives 10/12/9 pt for base/title/small and a 4 mm
        // margin, 58 mm gives 9/11/8 pt with 4 mm, and 50 mm gives 8/10/7 pt with 3 mm.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2;
        _smallFont = _baseFont - 1;
        _marginMm = _widthMm >= 58 ? 4f : 3f;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Page size comes from the shared setup helper; this class only adds margins and the
            // monospace text style on top of it.
            ReceiptPageSetup.ApplySize(page, _widthMm, _o);
            page.MarginHorizontal(_marginMm, Unit.Millimetre);
            page.MarginVertical(_marginMm, Unit.Millimetre);
            page.DefaultTextStyle(x => x
                .FontFamily("DejaVu Sans Mono")
                .FontSize(_baseFont)
                .FontColor(Colors.Black));

            // Section order is fixed. ComposePayments adds no divider after itself, so ComposeVoid
            // draws its own leading divider only when it actually renders.
            page.Content().Column(col =>
            {
                col.Spacing(2f);
                ComposeHeader(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeCustomer(col);
                Divider(col);
                ComposeInvoices(col);
                Divider(col);
                ComposeTotal(col);
                Divider(col);
                ComposePayments(col);
                ComposeVoid(col);
                ComposeFooter(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        // The company name is upper-cased with invariant rules so the result does not depend on
        // the machine's culture.
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_titleFont).Bold();

        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId))
            col.Item().AlignCenter().Text("RUC: " + _m.CompanyTaxId).FontSize(_smallFont);

        if (!string.IsNullOrWhiteSpace(_m.BranchName))
            col.Item().AlignCenter().Text(_m.BranchName).FontSize(_smallFont);

        if (!string.IsNullOrWhiteSpace(_m.OperationPointName))
            col.Item().AlignCenter().Text(_m.OperationPointName).FontSize(_smallFont);

        col.Item().PaddingTop(3).AlignCenter().Text("RECIBO DE COBRO").FontSize(_baseFont).Bold();
        col.Item().AlignCenter().Text("FACTURAS A CRÉDITO").FontSize(_smallFont).Bold();

        if (!string.IsNullOrWhiteSpace(_m.DocumentNumber))
            col.Item().PaddingTop(1).AlignCenter().Text(_m.DocumentNumber).FontSize(_baseFont).Bold();

        // The voided banner sits in the header as well as in the void section, so it stays visible
        // at the top of a long receipt.
        if (IsVoided)
            col.Item().PaddingTop(2).AlignCenter()
                .Text("*** ANULADO ***").FontSize(_titleFont).Bold();
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.CashRegisterCode))
            LabelValue(col, "Caja", _m.CashRegisterCode);

        // The session number and the business date are always printed, while the other meta rows
        // appear only when they have a value.
        LabelValue(col, "Sesión", _m.SessionNumber.ToString(Inv));
        LabelValue(col, "Fecha op.", FormatDateOnly(_m.BusinessDate));

        // CreatedAt is optional and converted to local time before formatting. BusinessDate is
        // printed as given, without conversion.
        if (_m.CreatedAt is { } created)
            LabelValue(col, "Registro", FormatDate(_o.ToLocal(created)));

        if (!string.IsNullOrWhiteSpace(_m.RecordedBy))
            LabelValue(col, "Cajero", _m.RecordedBy);
    }

    private void ComposeCustomer(ColumnDescriptor col)
    {
        col.Item().Text("CLIENTE").FontSize(_smallFont).Bold();
        // The customer name is printed even when it is blank, so this block always has at least
        // its heading and one line.
        col.Item().Text(_m.CustomerName).FontSize(_baseFont);
        if (!string.IsNullOrWhiteSpace(_m.CustomerTaxId))
            col.Item().Text("RUC/CI: " + _m.CustomerTaxId).FontSize(_smallFont);
    }

    private void ComposeInvoices(ColumnDescriptor col)
    {
        col.Item().Text("FACTURAS PAGADAS").FontSize(_smallFont).Bold();
        foreach (var inv in _m.Invoices)
        {
            col.Item().PaddingTop(2).Row(row =>
            {
                row.RelativeItem().Text(inv.InvoiceNumber).FontSize(_baseFont);
                // Each amount sits in a fixed-width right-aligned column so that the figures line
                // up under the invoice numbers, while the number takes the remaining width.
                row.ConstantItem(SafeAmountWidth()).AlignRight()
                    .Text(FormatMoney(inv.AmountApplied)).FontSize(_baseFont);
            });
            col.Item().Text("  Saldo anterior: " + FormatMoney(inv.BalanceBefore))
                .FontSize(_smallFont);
            // The pending balance appears only when some balance remains; a zero or negative
            // remainder prints no line.
            if (inv.BalanceAfter > 0)
                col.Item().Text("  Saldo pendiente: " + FormatMoney(inv.BalanceAfter))
                    .FontSize(_smallFont);
        }
    }

    private void ComposeTotal(ColumnDescriptor col)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Text("TOTAL COBRADO").FontSize(_baseFont).Bold();
            row.ConstantItem(SafeAmountWidth()).AlignRight()
                .Text(FormatMoney(_m.TotalAmount)).FontSize(_baseFont).Bold();
        });
    }

    private void ComposePayments(ColumnDescriptor col)
    {
        col.Item().Text("FORMAS DE PAGO").FontSize(_smallFont).Bold();
        foreach (var p in _m.Payments)
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Text(PaymentLabel(p)).FontSize(_baseFont);
                row.ConstantItem(SafeAmountWidth()).AlignRight()
                    .Text(FormatMoney(p.Amount)).FontSize(_baseFont);
            });
            if (!string.IsNullOrWhiteSpace(p.ReferenceNumber))
                col.Item().Text("  Ref: " + p.ReferenceNumber).FontSize(_smallFont);
        }
    }

    /// <summary>
    /// Appends the optional card parts to the method name. For example, "Tarjeta" with brand "Visa"
    /// and last four "1234" gives "Tarjeta Visa *1234", and with neither part it is just "Tarjeta".
    /// </summary>
    private static string PaymentLabel(CreditPaymentReceiptPaymentLine p)
    {
        var label = p.PaymentMethodName;
        if (!string.IsNullOrWhiteSpace(p.CardBrandName))
            label += " " + p.CardBrandName;
        if (!string.IsNullOrWhiteSpace(p.CardLastFour))
            label += " *" + p.CardLastFour;
        return label;
    }

    private void ComposeVoid(ColumnDescriptor col)
    {
        // On a receipt that is not voided this method adds nothing, not even a divider.
        if (!IsVoided) return;
        Divider(col);
        col.Item().Text("ANULACIÓN").FontSize(_smallFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.VoidedBy))
            LabelValue(col, "Anuló", _m.VoidedBy);
        if (_m.VoidedAt is { } voidedAt)
            LabelValue(col, "Fecha", FormatDate(_o.ToLocal(voidedAt)));
        if (!string.IsNullOrWhiteSpace(_m.VoidReason))
            col.Item().Text(_m.VoidReason!).FontSize(_smallFont);
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        if (!string.IsNullOrWhiteSpace(_m.ExternalReceiptNumber))
            col.Item().PaddingTop(2).AlignCenter()
                .Text("Ref. Financiero: " + _m.ExternalReceiptNumber).FontSize(_smallFont);

        col.Item().PaddingTop(3).AlignCenter()
            .Text("Comprobante de pago — sin validez tributaria")
            .FontSize(_smallFont)
            .Italic();

        // The thank-you line is dropped on voided receipts, but the disclaimer and print time
        // still appear.
        if (!IsVoided)
            col.Item().PaddingTop(1).AlignCenter()
                .Text("Gracias por su pago.").FontSize(_smallFont);

        // The print time is the moment of rendering, not a model value, so rendering the same
        // model twice gives different output.
        col.Item().PaddingTop(2).AlignCenter()
            .Text("Impreso: " + FormatDate(LocalNow())).FontSize(_smallFont);
    }

    private bool IsVoided =>
        string.Equals(_m.Status, StatusVoided, StringComparison.Ordinal);

    private void LabelValue(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(row =>
        {
            // The label column has a fixed width (64 at 72 mm and wider, otherwise 50), so values
            // in consecutive rows start at the same position.
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private static void Divider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);
    }

    /// <summary>
    /// Uses the same 72/54 steps as the font sizes: 70 for wide paper, 58 for medium and 46 for
    /// narrow.
    /// </summary>
    private float SafeAmountWidth() => _widthMm >= 72 ? 70f : _widthMm >= 54 ? 58f : 46f;

    private float LabelWidth() => _widthMm >= 72 ? 64f : 50f;

    /// <summary>
    /// The decimal count comes from the options, and invariant "N" formatting adds group
    /// separators. With 2 decimals, 1234.5 becomes "1,234.50", and with 0 decimals it rounds to
    /// "1,235".
    /// </summary>
    private string FormatMoney(decimal value) =>
        value.ToString("N" + _o.Decimals, Inv);

    private static string FormatDate(DateTime value) =>
        value.ToString("dd/MM/yyyy HH:mm", Inv);

    private static string FormatDateOnly(DateTime value) =>
        value.ToString("dd/MM/yyyy", Inv);

    /// <summary>
    /// Converts the current UTC time into the configured zone. If the zone is unknown or its data
    /// is invalid, the raw UTC time is used, so the printed time silently shifts by the zone's
    /// offset.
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
