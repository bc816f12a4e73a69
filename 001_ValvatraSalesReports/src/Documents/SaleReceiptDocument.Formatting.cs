/*
 * Shared helpers for the receipt partials: layout widths chosen by paper-width thresholds of 54
 * and 72 mm, and number, date and clock formatting. All formatting uses the invariant culture, so
 * the output does not depend on the host's locale.
 */
using System;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

internal sealed partial class SaleReceiptDocument : IDocument
{
    private static void Divider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);
    }

    private static void StrongDivider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1).LineHorizontal(1f).LineColor(Rule);
    }

    /// <summary>
    /// Width in points of the fixed amount column used by TotalRow, TotalsTableRow and the Total
    /// row: 46 below 54 mm, 58 from 54 to 71 mm, and 70 at 72 mm or more.
    /// </summary>
    private float SafeAmountWidth()
    {
        if (_widthMm < 72)
        {
            return _widthMm < 54 ? 46f : 58f;
        }

        return 70f;
    }

    private float LabelWidth() => _widthMm < 72 ? 76f : 88f;

    private float CustomerLabelWidth() => _widthMm < 72 ? 42f : 50f;

    /// <summary>
    /// Precision comes from the Decimals option. With Decimals 2, 1234.5 prints as "1,234.50".
    /// </summary>
    private string FormatMoney(decimal value) => value.ToString("N" + _o.Decimals.ToString(), Inv);

    private static string FormatRate(decimal rate)
    {
        if (rate == 0)
        {
            return "0%";
        }

        return rate.ToString("0.##", Inv) + "%";
    }

    /// <summary>
    /// The percentage is derived from the discount amount. For example, quantity 2 at 5.00 with a
    /// 1.00 discount gives a gross of 10 and prints "10%". A gross or discount that is zero or
    /// negative returns "0%", which also avoids dividing by zero.
    /// </summary>
    private static string FormatDiscountPercent(SaleReceiptLine line)
    {
        var gross = line.Quantity * line.UnitPrice;
        if (gross <= 0 || line.DiscountAmount <= 0)
        {
            return "0%";
        }

        return (line.DiscountAmount / gross * 100m).ToString("0.##", Inv) + "%";
    }

    /// <summary>
    /// Whole quantities are grouped with no decimals (1200 gives "1,200"). Fractional ones keep up
    /// to three decimals without grouping (1200.5 gives "1200.5").
    /// </summary>
    private static string FormatQty(decimal value)
    {
        if (value == Math.Floor(value))
        {
            return value.ToString("N0", Inv);
        }

        return value.ToString("0.###", Inv);
    }

    private string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);

    /// <summary>
    /// Converts the current UTC time to the configured zone. If the zone ID is unknown or invalid,
    /// it falls back to plain UTC so the receipt still renders.
    /// </summary>
    private DateTime LocalNow()
    {
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(_o.TimeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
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
