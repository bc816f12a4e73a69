/*
 * Renders a delivery dispatch ticket as one receipt-width page with QuestPDF. The constructor
 * fixes fonts and margins from the normalized paper width. Compose then stacks header, title,
 * order metadata, stops and footer in a single column, with divider rules between the sections.
 * The same width thresholds pick font sizes and label column widths, so one layout serves both
 * narrow and wide rolls. Model timestamps are converted through the options before printing, and
 * the print time uses the options' time zone, falling back to UTC.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>
/// Ticket de despacho (orden de reparto) en tirilla: paradas con datos de
/// contacto y, por cada entrega, factura, monto total y formas de pago.
/// </summary>
internal sealed class DeliveryDispatchTicketDocument : IDocument
{
    /// <summary>
    /// Invariant culture keeps stop counts and dates in the same digits and separators whatever the
    /// thread culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// One colour shared by every divider and signature rule.
    /// </summary>
    private static readonly string Rule = Colors.Black;
    /// <summary>Espacio (mm) sobre la línea de firma de cada entrega.</summary>
    internal const float StopSignatureSpaceMm = 10f;

    /// <summary>Línea de firma final: "Recibí ruta conforme".</summary>
    internal const float RouteReceiptSpaceMm = 15f;
    /// <summary>Ancho de etiqueta alineada a la derecha en tirillas angostas.</summary>
    private const float NarrowRightLabelWidth = 40f;

    private readonly DeliveryDispatchTicketModel _m;
    private readonly ReceiptRenderOptions _o;
    private readonly int _widthMm;
    private readonly float _baseFont;
    private readonly float _titleFont;
    private readonly float _smallFont;
    private readonly float _marginMm;

    public DeliveryDispatchTicketDocument(
        DeliveryDispatchTicketModel model,
        ReceiptRenderOptions options)
    {
        _m = model;
        _o = options;
        _widthMm = options.NormalizedWidthMm();
        // Worked sizes: 80 mm gives base 10, title 12, small 9; 58 mm gives 9/11/8; 48 mm gives
        // 8/10/7.
        _baseFont = _widthMm >= 72 ? 10f : _widthMm >= 54 ? 9f : 8f;
        _titleFont = _baseFont + 2f;
        _smallFont = _baseFont - 1f;
        // Margins are 4 mm from 58 mm paper upward and 3 mm below, so 54–57 mm rolls get the
        // 9-point font but the smaller margin.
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
            // DejaVu Sans Mono: monoespaciada, soporta UTF-8 completo
            // (ñ, acentos) y el símbolo $.
            page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans Mono")
                .FontSize(_baseFont).FontColor(Colors.Black));

            page.Content().Column(col =>
            {
                col.Spacing(2);
                ComposeHeader(col);
                Divider(col);
                ComposeTitle(col);
                Divider(col);
                ComposeMeta(col);
                Divider(col);
                ComposeStops(col);
                ComposeFooter(col);
            });
        });
    }

    private void ComposeHeader(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text(_m.CompanyName.ToUpperInvariant())
            .FontSize(_titleFont).Bold();
        if (!string.IsNullOrWhiteSpace(_m.CompanyTradeName))
        {
            col.Item().AlignCenter().Text(_m.CompanyTradeName).FontSize(_baseFont);
        }
        if (!string.IsNullOrWhiteSpace(_m.BranchName))
        {
            col.Item().AlignCenter().Text("Sucursal: " + _m.BranchName)
                .FontSize(_smallFont);
        }
    }

    private void ComposeTitle(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("TICKET DE DESPACHO").FontSize(_titleFont).Bold();
        col.Item().AlignCenter().Text("Orden de reparto").FontSize(_smallFont).Italic();
    }

    private void ComposeMeta(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("Orden No. " + _m.DocumentNumber)
            .FontSize(_baseFont).Bold();
        // Creation time goes through the options' local conversion, unlike the footer print time,
        // which LocalNow computes itself.
        LabelValue(col, "Generada", FormatDate(_o.ToLocal(_m.CreatedAt)));
        // The departure line appears only when a scheduled departure is set.
        if (_m.ScheduledDepartureAt is { } dep)
        {
            LabelValue(col, "Salida", FormatDate(_o.ToLocal(dep)));
        }
        // A blank or whitespace-only name prints "SIN ASIGNAR" rather than an empty value.
        LabelValue(col, "Repartidor",
            string.IsNullOrWhiteSpace(_m.DeliveryPersonName)
                ? "SIN ASIGNAR" : _m.DeliveryPersonName);
        LabelValue(col, "Generó", _m.CreatedBy);
        // The count shown comes from TotalStops, not from Stops.Count, so it is not tied to the
        // rows printed below.
        LabelValue(col, "Entregas", _m.TotalStops.ToString(Inv));
    }

    private void ComposeStops(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("ENTREGAS").FontSize(_smallFont).Bold();
        var stops = _m.Stops;
        for (int i = 0; i < stops.Count; i++)
        {
            var s = stops[i];
            // The match is exact and case-sensitive; any other StopType, including null, is
            // labelled ENTREGA.
            string tipo = s.StopType == "PICKUP" ? "RECOLECCIÓN" : "ENTREGA";
            col.Item().PaddingTop(4).Text($"{s.Sequence}. [{tipo}]").FontSize(_baseFont).Bold();
            if (!string.IsNullOrWhiteSpace(s.ContactName))
            {
                col.Item().Text(s.ContactName).FontSize(_baseFont);
            }
            if (!string.IsNullOrWhiteSpace(s.Address))
            {
                col.Item().Text(s.Address).FontSize(_smallFont);
            }
            if (!string.IsNullOrWhiteSpace(s.ContactPhone))
            {
                col.Item().Text("Tel.: " + s.ContactPhone).FontSize(_smallFont);
            }
            if (!string.IsNullOrWhiteSpace(s.Notes))
            {
                col.Item().Text("Nota: " + s.Notes).FontSize(_smallFont).Italic();
            }
            // The invoice block depends only on IsDelivery, not on the label chosen above, so a
            // stop labelled ENTREGA can still lack invoice rows.
            if (s.IsDelivery)
            {
                LabelValueRight(col, "Factura", s.InvoiceNumber);
                if (s.InvoiceDate is { } d)
                {
                    LabelValueRight(col, "Fecha", d.ToString("dd/MM/yyyy", Inv));
                }
                if (!string.IsNullOrWhiteSpace(s.CustomerName))
                {
                    LabelValueRight(col, "Cliente", s.CustomerName);
                }
                // Delivery stops must carry InvoiceTotal, since .Value throws
                // InvalidOperationException when it is null. Narrow paper uses the shorter label
                // to fit the 40-point column.
                LabelValueRight(col,
                    Narrow ? "Total" : "Total factura",
                    FormatMoney(s.InvoiceTotal!.Value));
                // Each payment prints as its own label/amount row; an empty list prints only the
                // total.
                foreach (var p in s.Payments)
                {
                    PaymentRow(col, p.Label, FormatMoney(p.Amount));
                }
                SignatureLine(col, "Firma:", StopSignatureSpaceMm);
            }
            // The rule is skipped after the last stop because ComposeFooter opens with its own
            // divider.
            if (i < stops.Count - 1)
            {
                Divider(col);
            }
        }
    }

    private void ComposeFooter(ColumnDescriptor col)
    {
        Divider(col);
        SignatureLine(col, "Recibí ruta conforme:", RouteReceiptSpaceMm);
        col.Item().PaddingTop(2).AlignCenter().Text("Impreso: " + FormatDate(LocalNow()))
            .FontSize(_smallFont);
    }

    /// <summary>
    /// The label column has a fixed width from LabelWidth (60 points below 72 mm, 70 otherwise),
    /// and the value fills the rest of the row.
    /// </summary>
    private void LabelValue(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(row =>
        {
            row.ConstantItem(LabelWidth()).Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(value).FontSize(_baseFont);
        });
    }

    private void LabelValueRight(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(row =>
        {
            // On narrow paper the label column drops to 40 points, leaving more room for the
            // right-aligned value.
            row.ConstantItem(Narrow ? NarrowRightLabelWidth : LabelWidth())
                .Text(label).FontSize(_smallFont).SemiBold();
            row.RelativeItem().Text(text =>
            {
                text.AlignRight();
                text.Span(value).FontSize(Narrow ? _smallFont : _baseFont);
            });
        });
    }

    /// <summary>
    /// The 72 mm threshold matches the one in LabelWidth and the one that raises the base font to
    /// 10.
    /// </summary>
    private bool Narrow => _widthMm < 72;

    private void PaymentRow(ColumnDescriptor col, string label, string amount)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(_smallFont);
            // AutoItem sizes the column to the amount, so a long payment label wraps instead of
            // pushing the amount off the row.
            row.AutoItem().AlignRight().Text(amount)
                .FontSize(Narrow ? _smallFont : _baseFont);
        });
    }

    /// <summary>
    /// Línea de firma precedida de un espacio en milímetros para firmar a mano.
    /// </summary>
    private void SignatureLine(ColumnDescriptor col, string caption, float spaceMm)
    {
        // The padding is in millimetres, giving a fixed blank height for a handwritten signature
        // above the rule.
        col.Item().PaddingTop(spaceMm, Unit.Millimetre)
            .LineHorizontal(0.75f).LineColor(Rule);
        col.Item().Text(caption).FontSize(_smallFont);
    }

    private static void Divider(ColumnDescriptor col)
    {
        col.Item().PaddingVertical(1).LineHorizontal(0.75f).LineColor(Rule);
    }

    private float LabelWidth()
    {
        if (_widthMm < 72)
        {
            return 60f;
        }

        return 70f;
    }

    private string FormatMoney(decimal value)
    {
        // Ecuador currency formatting with exactly two decimals. The symbol and separators come
        // from that culture, not from the invariant one.
        var culture = CultureInfo.GetCultureInfo("es-EC");
        return value.ToString("C2", culture);
    }

    /// <summary>
    /// A fixed day/month/year 24-hour pattern with invariant culture, so the output does not vary
    /// with machine settings.
    /// </summary>
    private string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Inv);

    /// <summary>
    /// When the configured zone id is not found or is invalid, the raw UTC time is returned, and
    /// the footer prints it without any marker.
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
