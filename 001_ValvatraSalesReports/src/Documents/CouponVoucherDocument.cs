/*
 * Renders a QuestPDF thermal-paper document holding every coupon issued for one sale, each with a
 * barcode image and its printed code. The constructor uses the same width tiers as the other
 * receipts, plus a larger font for the coupon code. Compose prints the header, title and sale data
 * once, then each coupon between heavier dividers, then the footer with the issue time. Customer
 * tax id and email lines appear only when at least one coupon is a raffle.
 */
using System;
using System.Linq;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>
/// Cupón de descuento/sorteo con código de barras impreso en papel.
/// Diseñado para uno o varios cupones por documento; el cliente los
/// guarda, y al presentarlos (o al leer el código) se canjean por
/// descuento o participan en un sorteo.
/// El código de barras se genera como PNG y se inserta como imagen.
/// </summary>
internal sealed class CouponVoucherDocument : IDocument
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Rule = Colors.Black;

    private readonly CouponVoucherModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _codeFont;
    private readonly float _marginMm;

    public CouponVoucherDocument(CouponVoucherModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();

        _baseFont  = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // The code font is base + 4: 14 at 80 mm, 13 at 58 mm, 12 below 54 mm.
        _codeFont  = _baseFont + 4f;
        _marginMm  = _widthMm >= 58 ? 4f : 3f;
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
                col.Spacing(2);
                ComposeHeader(col);
                Divider(col);
                ComposeTitle(col);
                Divider(col);
                ComposeMeta(col);

                // One strong divider precedes each coupon and one more follows the loop, so n
                // coupons give n + 1 strong dividers; with no coupons only a single one separates
                // meta from footer.
                foreach (var c in _m.Coupons)
                {
                    StrongDivider(col);
                    ComposeCoupon(col, c);
                }

                StrongDivider(col);
                ComposeFooter(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant())
            .FontSize(_titleFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTradeName))
            col.Item().AlignCenter().Text(_m.CompanyTradeName).FontSize(_baseFont);
        if (!string.IsNullOrWhiteSpace(_m.BranchName))
            col.Item().AlignCenter().Text("Sucursal: " + _m.BranchName).FontSize(_smallFont);
    }

    private void ComposeTitle(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("CUPÓN DE DESCUENTO")
            .FontSize(_titleFont).Bold();
        col.Item().AlignCenter().Text("Presente este cupón para canjearlo")
            .FontSize(_smallFont).Italic();
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("Venta No. " + _m.DocumentNumber).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.CustomerName))
            col.Item().AlignCenter().Text(_m.CustomerName).FontSize(_smallFont);
        // Any() checks all coupons, so a single raffle coupon makes the tax id and email print
        // once for the whole document.
        if (_m.Coupons.Any(c => c.IsRaffle))
        {
            if (!string.IsNullOrWhiteSpace(_m.CustomerTaxId))
                col.Item().AlignCenter().Text("Cédula/RUC: " + _m.CustomerTaxId).FontSize(_smallFont);
            if (!string.IsNullOrWhiteSpace(_m.CustomerEmail))
                col.Item().AlignCenter().Text("Correo: " + _m.CustomerEmail).FontSize(_smallFont);
        }
    }

    private void ComposeCoupon(ColumnDescriptor col, CouponVoucherItem coupon)
    {
        if (!string.IsNullOrWhiteSpace(coupon.PromotionName))
            col.Item().AlignCenter().Text(coupon.PromotionName).FontSize(_baseFont).Bold();

        // Código de barras generado como PNG → imagen.
        var barcode = CouponBarcode.RenderPng(coupon.Code, 480, 120);
        if (barcode.Length > 0)
        {
            // FitWidth scales the image to the column width, so the same PNG serves every paper
            // width.
            col.Item().PaddingVertical(2).AlignCenter().Image(barcode).FitWidth();
        }

        col.Item().AlignCenter().Text(coupon.Code).FontSize(_codeFont).Bold();

        // ValidTo is shown as a date only and is not passed through ToLocal, unlike IssuedAt in
        // the footer.
        if (coupon.ValidTo is { } validTo)
            col.Item().AlignCenter().Text($"Válido hasta {validTo.ToString("dd/MM/yyyy", Inv)}")
                .FontSize(_smallFont);

        // A MaxUses of 1 or less prints nothing; 3 prints "Usos máximos: 3".
        if (coupon.MaxUses > 1)
            col.Item().AlignCenter().Text($"Usos máximos: {coupon.MaxUses}")
                .FontSize(_smallFont);

        if (!string.IsNullOrWhiteSpace(coupon.PrintLegend))
            col.Item().PaddingTop(1).AlignCenter().Text(coupon.PrintLegend)
                .FontSize(_smallFont).Italic();
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        // A blank footer message falls back to the generic terms-and-conditions line.
        var foot = string.IsNullOrWhiteSpace(_m.FooterMessage)
            ? "Sujeto a términos y condiciones de la promoción."
            : _m.FooterMessage;
        col.Item().PaddingTop(2).AlignCenter().Text(foot).FontSize(_smallFont);
        // IssuedAt is converted through the options' ToLocal before formatting.
        col.Item().PaddingTop(2).AlignCenter()
            .Text("Emitido: " + FormatDate(_o.ToLocal(_m.IssuedAt))).FontSize(_smallFont);
    }

    // ---- primitivas ----
    private static void Divider(ColumnDescriptor col)
        => col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);

    /// <summary>
    /// The 1 pt line is thicker than the 0.75 pt Divider, so coupon boundaries stand out from
    /// section breaks.
    /// </summary>
    private static void StrongDivider(ColumnDescriptor col)
        => col.Item().PaddingVertical(1).LineHorizontal(1f).LineColor(Rule);

    /// <summary>
    /// Same day/month/year 24-hour pattern as the cash-opening receipt, fixed by the invariant
    /// culture.
    /// </summary>
    private string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);
}
