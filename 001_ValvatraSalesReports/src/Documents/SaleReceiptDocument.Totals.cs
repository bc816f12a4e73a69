/*
 * Builds the totals block and the optional sections after it (gift cards, promotions, points,
 * payments and footer), plus the label/value and amount-row helpers used across the partial class.
 * Amount rows put the label in a relative cell and the amount in a fixed SafeAmountWidth cell, so
 * amounts stay right-aligned across sections. The gift-card, promotion and points sections return
 * before drawing their divider when they have nothing to show, so no empty heading appears.
 */
using System.Linq;
using Valvatra.Sales.Reports.Composition;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed partial class SaleReceiptDocument : IDocument
{
    private void ComposeTotals(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("TOTALES").FontSize(_smallFont).Bold();

        // El bloque de impuestos necesita ancho real: ponerlo dentro de un
        // Row sin ConstantItem hace que QuestPDF le deje ~1 carácter por
        // columna Base/Imp., lo que parte los montos a muchas líneas. Usar un
        // Column con ancho fijo y filas propias garantiza espacio suficiente.
        col.Item().AlignRight().Width(TotalsTableWidth()).Column(totals =>
        {
            TotalsTableRow(totals, "SubTotal", _m.SubtotalNet);
            // Discount and Neto rows appear only when DiscountNet is positive. Otherwise the block
            // opens with the SubTotal row alone.
            if (_m.DiscountNet > 0)
            {
                TotalsTableRow(totals, "Descuento", _m.DiscountNet);
                TotalsTableRow(totals, "Neto", _m.SubTotal);
            }

            // All bases are printed first and then all tax amounts, in two passes over the same
            // list. For example, rates of 12% and 15% give Base 12%, Base 15%, Imp. 12%, Imp. 15%.
            // The cleaned label is appended only when it is not blank.
            foreach (var tax in _m.Taxes)
            {
                var taxName = TaxLabelFormatter.CleanLabel(tax.Label);
                var taxSuffix = string.IsNullOrWhiteSpace(taxName) ? string.Empty : $" {taxName}";
                TotalsTableRow(totals, $"Base {FormatRate(tax.Rate)}{taxSuffix}", tax.TaxableBase, small: true);
            }

            foreach (var tax in _m.Taxes)
            {
                var taxName = TaxLabelFormatter.CleanLabel(tax.Label);
                var taxSuffix = string.IsNullOrWhiteSpace(taxName) ? string.Empty : $" {taxName}";
                TotalsTableRow(totals, $"Imp. {FormatRate(tax.Rate)}{taxSuffix}", tax.TaxAmount, small: true);
            }

            // The exempt base is a separate model value, printed only when positive.
            if (_m.BaseExempt > 0)
            {
                TotalsTableRow(totals, "Base 0% IVA", _m.BaseExempt, small: true);
            }

            // The Total row is set off by a top border inside the fixed-width block and drawn in
            // the title font.
            totals.Item()
                .PaddingTop(1)
                .BorderTop(0.75f)
                .BorderColor(Rule)
                .PaddingTop(2)
                .Row(row =>
                {
                    row.RelativeItem().AlignRight().Text("Total").FontSize(_titleFont).Bold();
                    row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(_m.Total)).FontSize(_titleFont).Bold();
                });
        });

        // Units sum the quantities, while "Total artículos" counts lines. For example, lines of 2
        // and 1.5 give 2 artículos and 3.5 unidades.
        var qtyUnits = _m.Lines.Sum(l => l.Quantity);
        // The salesperson falls back to the cashier. The row is omitted when both are blank.
        var vendedor = string.IsNullOrWhiteSpace(_m.SalespersonName) ? _m.CashierName : _m.SalespersonName;

        // Always printed, even with no discount. With two decimals that reads "0.00" followed by
        // the currency code.
        LabelValue(col, "Su Ahorro", FormatMoney(_m.DiscountNet) + " " + _m.CurrencyCode);
        LabelValue(col, "Total artículos", _m.Lines.Count.ToString("N0", Inv));
        LabelValue(col, "Total unidades", FormatQty(qtyUnits));
        if (!string.IsNullOrWhiteSpace(vendedor))
        {
            LabelValue(col, "Vendedores", vendedor);
        }
    }

    private void ComposeGiftCards(ColumnDescriptor col)
    {
        if (_m.GiftCardLines.Count == 0)
        {
            return;
        }

        Divider(col);
        col.Item().AlignCenter().Text("TARJETAS DE REGALO").FontSize(_smallFont).Bold();
        foreach (var line in _m.GiftCardLines)
        {
            TotalRow(col, $"{line.MaskedNumber} · {line.OperationLabel}", line.Amount, small: true);
            // The balance uses fixed two-decimal invariant formatting rather than the Decimals
            // option that FormatMoney follows.
            var expiry = line.ExpiresOn is { } exp ? $"Vence: {exp:dd/MM/yyyy}" : "No vence";
            col.Item().Text($"Saldo: {line.BalanceAfter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} · {expiry}")
                .FontSize(_smallFont - 0.5f);
        }
    }

    private void ComposeBenefits(ColumnDescriptor col)
    {
        if (_m.Benefits.Count == 0)
        {
            return;
        }

        Divider(col);
        col.Item().AlignCenter().Text("PROMOCIONES APLICADAS").FontSize(_smallFont).Bold();
        foreach (var b in _m.Benefits)
        {
            TotalRow(col, b.PromotionName, b.DiscountAmount, small: true);
        }
    }

    private void ComposeLoyalty(ColumnDescriptor col)
    {
        // The section is skipped unless at least one point count is positive. Each count row is
        // then shown only when it is positive.
        if (_m.PointsRedeemed <= 0 && _m.PointsEarned <= 0)
        {
            return;
        }

        Divider(col);
        col.Item().AlignCenter().Text("PUNTOS").FontSize(_smallFont).Bold();
        if (_m.PointsRedeemed > 0)
        {
            LabelValue(col, "Puntos canjeados", _m.PointsRedeemed.ToString("N0", Inv));
        }

        if (_m.PointsEarned > 0)
        {
            LabelValue(col, "Puntos ganados", _m.PointsEarned.ToString("N0", Inv));
        }
    }

    private void ComposePayments(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("FORMA DE PAGO").FontSize(_smallFont).Bold();
        foreach (var p in _m.Payments)
        {
            // Each payment is labelled with the receipt's currency code. The received and change
            // rows follow whatever the payment count.
            TotalRow(col, $"{p.Label} ({_m.CurrencyCode})", p.Amount);
        }

        TotalRow(col, "Total Recibido", _m.TotalPaid);
        TotalRow(col, "Su cambio", _m.ChangeAmount);

        if (!string.IsNullOrWhiteSpace(_m.CashierName))
        {
            col.Item().PaddingTop(1).Text($"Lo atendió: {_m.CashierName}").FontSize(_smallFont);
        }
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        var footer = string.IsNullOrWhiteSpace(_m.FooterMessage)
            ? "¡Fue un placer atenderle! Esperamos su pronto regreso."
            : _m.FooterMessage!;
        // The footer text is drawn with 6 points of padding above it, set apart from the preceding
        // section.
        col.Item().PaddingTop(6).AlignCenter().Text(footer).FontSize(_baseFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyWebsite))
        {
            col.Item().AlignCenter().Text(_m.CompanyWebsite).FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(_m.CompanyEmail))
        {
            col.Item().AlignCenter().Text(_m.CompanyEmail).FontSize(_smallFont);
        }

        // The print time comes from LocalNow at render time, so it can differ from the issue date
        // shown in the customer block.
        col.Item().PaddingTop(2).AlignCenter().Text($"Impreso: {FormatDate(LocalNow())}").FontSize(_smallFont);
    }

    /// <summary>
    /// The label sits in a fixed-width cell, 76 or 88 points by default, or the width the caller
    /// passes. The value fills the rest of the row.
    /// </summary>
    private void LabelValue(ColumnDescriptor col, string label, string value, float? labelWidth = null)
    {
        col.Item().Row(row =>
        {
            row.ConstantItem(labelWidth ?? LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private void LabelValueIfPresent(ColumnDescriptor col, string label, string? value, float? labelWidth = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        LabelValue(col, label, value, labelWidth);
    }

    private void TotalRow(ColumnDescriptor col, string label, decimal value, bool small = false)
    {
        // A small row uses the small font for both label and amount.
        var fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(value)).FontSize(fs);
        });
    }

    private void TotalsTableRow(ColumnDescriptor col, string label, decimal value, bool small = false)
    {
        var fs = small ? _smallFont : _baseFont;
        col.Item().Row(row =>
        {
            // Unlike TotalRow, the label is right-aligned so it sits next to its amount inside the
            // narrow totals block.
            row.RelativeItem().AlignRight().Text(label).FontSize(fs);
            row.ConstantItem(SafeAmountWidth()).AlignRight().Text(FormatMoney(value)).FontSize(fs);
        });
    }

    /// <summary>
    /// Paper width minus both side margins, in millimetres. For example, 80 mm with 4 mm margins
    /// gives 72 mm.
    /// </summary>
    private float ContentWidthMm() => _widthMm - (2 * _marginMm);

    // Ancho del bloque derecho de totales (en puntos), suficiente para que
    // etiqueta y monto nunca se partan en dos líneas.
    private float TotalsTableWidth()
    {
        // Uses the same 54 and 72 mm thresholds as SafeAmountWidth: 116, 140 or 170 points.
        if (_widthMm < 72)
        {
            return _widthMm < 54 ? 116f : 140f;
        }

        return 170f;
    }
}
