using System;
using System.Collections.Generic;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>
/// Thermal-printer card-payment voucher (VALVATRA_PAYMENT_METER). One document = one copy.
/// Original and Client copies share the consumption block; the Original adds the
/// bank-authorization/terminal block and signature line.
/// </summary>
internal sealed class CardPaymentVoucherDocument : IDocument
{
    // Fixed formatting regardless of the current thread's culture.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly CardPaymentVoucherModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont, _titleFont, _smallFont, _marginMm;
    private readonly bool _isOriginal;

    private const string CreditClause =
        "PAGARE INCONDICIONALMENTE A LA ORDEN DEL BANCO EMISOR EL VALOR TOTAL DE ESTE COMPROBANTE.";
    private const string DebitClause =
        "DECLARO QUE LOS FONDOS DE ESTA TRANSACCION PROVIENEN DE ACTIVIDADES LICITAS.";

    public CardPaymentVoucherDocument(CardPaymentVoucherModel model, ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Any Copy value other than Original renders as the client copy, without terminal data,
        // authorization code or the signature tail.
        _isOriginal = model.Copy == CardVoucherCopy.Original;

        // Monospaced thermal voucher. 80mm defaults to 10pt so CONSUMO, IVA, VR.TOTAL and SUBTOTAL fit without wrapping.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // Narrow paper of 57mm or less gets the 3mm margin, leaving more room for the fixed amount
        // column.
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
            // Monospaced so the column-aligned rows line up exactly like the real voucher.
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono").FontSize(_baseFont).FontColor(Colors.Black));

            page.Content().Column(col =>
            {
                // Two points of spacing between every item; the dividers add their own padding on
                // top.
                col.Spacing(2);
                ComposeHeader(col);
                StrongDivider(col);
                ComposeVoucher(col, _m.Voucher);
                StrongDivider(col);
                ComposeCopyLabel(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("VOUCHER").FontSize(_titleFont).Bold();
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant()).FontSize(_baseFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId))
            col.Item().AlignCenter().Text("RUC: " + _m.CompanyTaxId).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.BranchName))
            col.Item().AlignCenter().Text(_m.BranchName).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.CompanyAddress))
            col.Item().AlignCenter().Text(_m.CompanyAddress).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(_m.CompanyPhone))
            col.Item().AlignCenter().Text("Tel.: " + _m.CompanyPhone).FontSize(_smallFont);
    }

    private void ComposeVoucher(ColumnDescriptor col, CardVoucherItem v)
    {
        // Terminal block (Original only): MID/TID identify the terminal.
        if (_isOriginal)
        {
            // The read mode is appended with a separator only when present. This avoids a trailing
            // " - " after the TID.
            var readMode = string.IsNullOrWhiteSpace(v.ReadModeLabel) ? string.Empty : " - " + v.ReadModeLabel;
            col.Item().AlignCenter().Text($"MID {v.Mid} - TID {v.Tid}{readMode}").FontSize(_smallFont);
        }

        if (!string.IsNullOrWhiteSpace(v.AcquirerName))
            col.Item().AlignCenter().Text(v.AcquirerName.ToUpperInvariant()).FontSize(_smallFont).Bold();

        // Card mask LEFT, expiry RIGHT.
        col.Item().PaddingTop(1).Row(row =>
        {
            // TARJETA: mask on the left; V: expiry lives in the same row, on the right.
            row.RelativeItem().Text("TARJETA: " + (v.CardMaskedPan ?? string.Empty)).FontSize(_baseFont);
            // With no expiry, the fixed-width column is not added, so the card mask takes the
            // whole row.
            if (!string.IsNullOrWhiteSpace(v.CardExpiry))
                row.ConstantItem(VWidth())
                    .AlignRight().Text("V: " + v.CardExpiry)
                    .FontSize(_smallFont);
        });
        if (!string.IsNullOrWhiteSpace(v.CardBrandName))
            col.Item().Text(v.CardBrandName).FontSize(_smallFont);

        col.Item().Row(row =>
        {
            // Batch and reference labels print even when their values are null. This keeps both
            // halves of the row in place.
            row.RelativeItem().Text("LOTE: " + (v.BatchNumber ?? string.Empty)).FontSize(_smallFont);
            row.RelativeItem().AlignRight().Text("REF: " + (v.ReferenceNumber ?? string.Empty)).FontSize(_smallFont);
        });

        // Date and time are taken from one converted instant, so FECHA and HORA always agree.
        var issued = _o.ToLocal(_m.IssuedAt);
        col.Item().Row(row =>
        {
            row.RelativeItem().Text("FECHA: " + issued.ToString("dd/MM/yyyy", Inv)).FontSize(_smallFont);
            row.RelativeItem().AlignRight().Text("HORA: " + issued.ToString("HH:mm", Inv)).FontSize(_smallFont);
        });

        if (v.IsDeferred)
        {
            var diferido = v.HasInterest ? "DIF CON INTERES" : "DIF SIN INTERES";
            // A null Installments count prints as "00". D2 pads to two digits, so 3 prints "03"
            // and 12 prints "12".
            var meses = v.Installments.GetValueOrDefault().ToString("D2", Inv);
            // A null or zero GraceMonths leaves out the grace text entirely, so a zero never shows
            // as "GRACIA: 0".
            var gracia = v.GraceMonths is > 0 ? $"  GRACIA: {v.GraceMonths}" : string.Empty;
            col.Item().Text($"{diferido}  MESES: {meses}{gracia}").FontSize(_smallFont).Bold();
        }
        if (v.IsVoid)
        {
            // Centered, matching the real voucher.
            col.Item().AlignCenter().Text("ANULACION").FontSize(_baseFont).Bold();
        }

        // The authorization code is shown only on the Original. An empty code prints no line at
        // all.
        if (_isOriginal && !string.IsNullOrWhiteSpace(v.AuthorizationCode))
            col.Item().Text("APROBACION # " + v.AuthorizationCode).FontSize(_smallFont);

        Divider(col);

        // ── Amount block ────────────────────────────────────────────────────
        // Voided vouchers show only the total. The taxed base and IVA lines appear
        // only when a tax rate applies; the zero-rate base is always shown.
        if (!v.IsVoid)
        {
            // This check and the IVA line share one condition, so the taxed base and its tax
            // appear or disappear together.
            if (v.TaxRate > 0m)
                AmountRow(col, "BASE CONSUMO TARIFA " + FormatRate(v.TaxRate), v.TaxableBase, false);
            AmountRow(col, "BASE CONSUMO TARIFA 0", v.ZeroBase, false);
            AmountRow(col, "SUBTOTAL CONSUMOS", v.SubTotal, false);
            if (v.TaxRate > 0m)
                AmountRow(col, "IVA " + FormatRate(v.TaxRate), v.Tax, false);
        }

        // VR. TOTAL is printed for voided vouchers too. For a voided voucher it is the only amount
        // line.
        AmountRow(col, "VR. TOTAL", v.ChargedAmount, bold: true);

        // Interest follows VR. TOTAL; GRAN TOTAL includes interest.
        if (v.ShowsInterestLines)
        {
            // Interest appears only when the model asks for it, and GRAN TOTAL follows it as the
            // last amount.
            AmountRow(col, "INTERES", v.SignedInterestAmount, false);
            AmountRow(col, "GRAN TOTAL", v.GrandTotal, bold: true);
        }

        // ── Original-only tail: bank authorization / terminal data + clause ──
        if (_isOriginal && !v.IsVoid)
            ComposeOriginalTail(col, v);

        if (!string.IsNullOrWhiteSpace(v.CardHolderName))
            col.Item().PaddingTop(1).Text("NOMBRE: " + v.CardHolderName).FontSize(_smallFont);

        // Promotional message: centered, after the holder name.
        if (!string.IsNullOrWhiteSpace(v.AdvertisingMessage))
            col.Item().PaddingTop(1).AlignCenter().Text(v.AdvertisingMessage)
                .FontSize(_smallFont).Italic();
    }

    private void ComposeOriginalTail(ColumnDescriptor col, CardVoucherItem v)
    {
        Divider(col);
        col.Item().AlignCenter().Text("CAP ELEC PRIRONOR").FontSize(_smallFont);
        // Credit gets the promissory clause; debit gets the fund-origin declaration instead.
        col.Item().PaddingTop(1)
            .Text(v.IsDebit ? DebitClause : CreditClause)
            .FontSize(_smallFont);
        // Debit vouchers never get the signature line or the C.I./phone blanks, only the
        // fund-origin clause above.
        if (!v.IsDebit)
        {
            if (!v.IsNoSignature)
            {
                col.Item().PaddingTop(3).Text("X_______________________________").FontSize(_smallFont);
                col.Item().AlignCenter()
                    .Text("EL ESTABLECIMIENTO VERIFICA QUE LA")
                    .FontSize(_smallFont);
                col.Item().AlignCenter()
                    .Text("FIRMA DEL CLIENTE ES AUTENTICA")
                    .FontSize(_smallFont);
                col.Item().Text("C.I.: ____________").FontSize(_smallFont);
                col.Item().Text("TELEFONO: ____________").FontSize(_smallFont);
            }
            else
            {
                // Only PublicityCode "016" selects the "sin firma" wording. Any other value,
                // including null, gets "no requiere firma".
                var label = v.PublicityCode == "016"
                    ? "*VOUCHER SIN FIRMA*"
                    : "*NO REQUIERE FIRMA*";
                col.Item().PaddingTop(2).AlignCenter().Text(label).FontSize(_smallFont).Bold();
            }
        }
        if (!string.IsNullOrWhiteSpace(v.EmvCryptogram))
            col.Item().PaddingTop(1).Text("TAG: " + v.EmvCryptogram).FontSize(_smallFont);
        if (!string.IsNullOrWhiteSpace(v.EmvAid))
            col.Item().Text("AID: " + v.EmvAid).FontSize(_smallFont);
    }

    /// <summary>
    /// This is the last line of the page, below the closing strong rule.
    /// </summary>
    private void ComposeCopyLabel(ColumnDescriptor col) =>
        col.Item().AlignCenter().Text(_isOriginal ? "ORIGINAL" : "CLIENTE")
            .FontSize(_smallFont).Bold();

    private void AmountRow(ColumnDescriptor col, string label, decimal value, bool bold = false)
    {
        col.Item().Row(row =>
        {
            // Labels on the left, amounts right-aligned in a fixed-width column.
            var labelText = row.RelativeItem().Text(label).FontSize(_smallFont);
            if (bold) labelText.Bold();

            // Invariant culture keeps the group and decimal marks fixed. With Decimals = 2, 1234.5
            // prints as "1,234.50", after the currency code and a space.
            var formatted = _m.CurrencyCode + " " + value.ToString("N" + _o.Decimals, Inv);
            var valueText = row.ConstantItem(AmountWidth())
                .AlignRight().Text(formatted)
                .FontSize(_smallFont);
            if (bold) valueText.Bold();
        });
    }

    /// <summary>
    /// Thin rule (0.75pt) separates sections inside the body. The strong 1pt rule is reserved for
    /// the frame.
    /// </summary>
    private static void Divider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);

    // Strong rules frame the voucher body: one below the header and one above the copy label.
    private static void StrongDivider(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1).LineHorizontal(1.0f).LineColor(Rule);

    // Fixed column widths in points: the amount column and the V: expiry column.
    private float AmountWidth() =>
        _widthMm >= 72 ? 90f : _widthMm >= 54 ? 76f : 60f;

    /// <summary>
    /// VWidth has only two tiers, so every width under 72mm shares the narrow column.
    /// </summary>
    private float VWidth() =>
        _widthMm >= 72 ? 64f : 52f;

    // "12" for whole rates, "15.5" for fractions.
    private static string FormatRate(decimal rate) =>
        rate == decimal.Floor(rate) ? ((int)rate).ToString(Inv) : rate.ToString("0.##", Inv);

    private static readonly string Rule = Colors.Black;
}
