namespace Valvatra.Sales.Reports.Composition;

public readonly record struct SaleReceiptDesglose(
    decimal SubtotalNet,
    decimal DiscountNet,
    decimal BaseExempt);

public static class SaleReceiptTotals
{
    private static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Suma por línea = neto de la línea sin IVA si la tasa es positiva, o el neto tal cual;
    /// SubtotalNet = <paramref name="neto"/> redondeado + esa suma; DiscountNet = esa suma;
    /// BaseExempt = neto − <paramref name="taxableBaseWithRate"/>, ambos redondeados a 2 decimales.
    /// </summary>
    public static SaleReceiptDesglose Compute(decimal neto, decimal taxableBaseWithRate,
        IEnumerable<(decimal LineNet, decimal Rate)> lines)
    {
        var rawNeto = Round2(neto);
        // Rate is a percentage, so a line of 116 at rate 16 adds 116 / 1.16 = 100. A zero or
        // negative rate adds the line unchanged, and no lines add 0. Rounding applies to the sum,
        // not to each line.
        var ivaCalculado = Round2(lines.Sum(l => l.Rate > 0 ? l.LineNet / (1 + l.Rate / 100m) : l.LineNet));
        var subtotalNet = rawNeto + ivaCalculado;
        var discountNet = rawNeto - Round2(taxableBaseWithRate);
        // Positional order puts the line sum in DiscountNet and neto minus the taxable base in
        // BaseExempt.
        return new SaleReceiptDesglose(subtotalNet, ivaCalculado, discountNet);
    }
}
