/*
 * Strips percentage rates from tax labels and tidies the spacing left behind.
 */
using System.Text.RegularExpressions;

namespace Valvatra.Sales.Reports.Composition;

public static class TaxLabelFormatter
{
    public static string CleanLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return string.Empty;
        // Example: "VAT 21 % exempt" loses "21 %", giving "VAT  exempt", which the next step
        // collapses to "VAT exempt".
        var withoutRates = Regex.Replace(label, @"\d+(?:[.,]\d+)?\s*%", string.Empty);
        return Regex.Replace(withoutRates, @"\s{2,}", " ").Trim();
    }
}
