/*
 * Renders one loyalty-points statement as an A4 PDF with QuestPDF from a single model, with every
 * label chosen by the model's IsEnglish flag and otherwise in Spanish. Compose sets the page size,
 * margins and default 9-point text, then hands the header, content and footer areas to the private
 * composer methods. The content stacks the customer box, the points summary table and the
 * transaction table in that order. HeaderCell, BodyCell and SummaryRow share the cell styling, and
 * Points and Money turn every number into text using the invariant culture.
 */
using Valvatra.Sales.Reports.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace Valvatra.Sales.Reports.Documents;

internal sealed class LoyaltyAccountStatementDocument : IDocument
{
    private const string Ink = "#1F2933";
    private const string Muted = "#6B7280";
    private const string Rule = "#D1D5DB";
    private const string HeaderBg = "#F3F4F6";
    private const string Accent = "#1B4D8A";
    /// <summary>
    /// Invariant culture keeps dates and number separators the same whatever the server locale is:
    /// comma for thousands and a period for decimals.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.InvariantCulture;
    /// <summary>
    /// Set once by the constructor and only read afterwards. Every section reads its text and
    /// numbers from here.
    /// </summary>
    private readonly LoyaltyAccountStatementModel _m;

    public LoyaltyAccountStatementDocument(LoyaltyAccountStatementModel model) => _m = model;

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(1.5f, Unit.Centimetre);
            page.DefaultTextStyle(x => x.FontSize(9f).FontColor(Ink));
            // The header and footer are drawn again on every page, while the content flows onto as
            // many pages as the transaction table needs.
            page.Header().Element(ComposeHeader);
            page.Content().Element(ComposeContent);
            page.Footer().Element(ComposeFooter);
        });
    }

    private void ComposeHeader(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(_m.CompanyName).FontSize(14f).FontColor(Accent).SemiBold();
                    // The tax ID line is labelled "RUC:" in both languages and is left out when
                    // the value is null, empty or whitespace. The address on the next line follows
                    // the same rule.
                    if (!string.IsNullOrWhiteSpace(_m.CompanyTaxId)) c.Item().Text("RUC: " + _m.CompanyTaxId).FontSize(8f).FontColor(Muted);
                    if (!string.IsNullOrWhiteSpace(_m.CompanyAddress)) c.Item().Text(_m.CompanyAddress).FontSize(8f).FontColor(Muted);
                });
                // The title block has a fixed width of 200 points on the right, and the company
                // block to its left takes whatever width remains.
                row.ConstantItem(200).AlignRight().Column(c =>
                {
                    c.Item().Text(_m.IsEnglish ? "LOYALTY POINTS STATEMENT" : "ESTADO DE CUENTA DE PUNTOS").FontSize(12f).Bold();
                    c.Item().Text(_m.ProgramName).FontSize(9f).FontColor(Muted);
                    // The issue time uses a 24-hour clock with day first, following the same
                    // day/month/year order as the dates in the transaction table.
                    c.Item().Text((_m.IsEnglish ? "Issued" : "Emitido") + ": " + _m.GeneratedAt.ToString("dd/MM/yyyy HH:mm", Es)).FontSize(8f).FontColor(Muted);
                });
            });
            col.Item().PaddingTop(6).LineHorizontal(1f).LineColor(Accent);
            // This empty item only adds 4 points of space under the accent rule, before the
            // content starts.
            col.Item().PaddingBottom(4);
        });
    }

    private void ComposeContent(IContainer container)
    {
        container.PaddingVertical(6).Column(col =>
        {
            // Puts 10 points between the customer box, the summary and the transactions. The three
            // calls below fill the column in the order they are called.
            col.Spacing(10);
            ComposeCustomer(col);
            ComposeSummary(col);
            ComposeKardex(col);
        });
    }

    private void ComposeCustomer(ColumnDescriptor col)
    {
        col.Item().Background(HeaderBg).Padding(8).Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                c.Item().Text(_m.IsEnglish ? "CUSTOMER" : "CLIENTE").FontSize(7f).FontColor(Muted).LetterSpacing(.05f);
                c.Item().Text(_m.CustomerName).SemiBold();
                if (!string.IsNullOrWhiteSpace(_m.CustomerTaxId))
                    c.Item().Text((_m.IsEnglish ? "Tax ID" : "Identificacion") + ": " + _m.CustomerTaxId).FontSize(8f).FontColor(Muted);
            });
            row.RelativeItem().Column(c =>
            {
                c.Item().Text(_m.IsEnglish ? "ACCOUNT" : "CUENTA").FontSize(7f).FontColor(Muted).LetterSpacing(.05f);
                if (!string.IsNullOrWhiteSpace(_m.CardNumber)) c.Item().Text((_m.IsEnglish ? "Card" : "Tarjeta") + ": " + _m.CardNumber).FontSize(8f);
                if (!string.IsNullOrWhiteSpace(_m.TierLabel)) c.Item().Text((_m.IsEnglish ? "Tier" : "Nivel") + ": " + _m.TierLabel).FontSize(8f);
                // The status line is always shown, in red when blocked and green when active.
                c.Item().Text(_m.IsBlocked
                    ? (_m.IsEnglish ? "Status: BLOCKED" : "Estado: BLOQUEADA")
                    : (_m.IsEnglish ? "Status: Active" : "Estado: Activa"))
                    .FontSize(8f).FontColor(_m.IsBlocked ? "#B91C1C" : "#166534");
            });
        });
    }

    private void ComposeSummary(ColumnDescriptor col)
    {
        col.Item().Column(c =>
        {
            c.Item().Text(_m.IsEnglish ? "SUMMARY" : "RESUMEN").FontSize(8f).FontColor(Accent).SemiBold().LetterSpacing(.05f);
            c.Item().PaddingTop(4).Table(table =>
            {
                // Splits the width 3:2:2 between the label, points and value columns. The header
                // cells and each SummaryRow below fill these three columns in order.
                table.ColumnsDefinition(cols => { cols.RelativeColumn(3); cols.RelativeColumn(2); cols.RelativeColumn(2); });
                HeaderCell(table, _m.IsEnglish ? "Concept" : "Concepto");
                HeaderCell(table, _m.IsEnglish ? "Points" : "Puntos", right: true);
                HeaderCell(table, _m.IsEnglish ? "Value" : "Valor", right: true);

                // Only the balance and the 30-day expiry rows carry a monetary value. The lifetime
                // rows pass null, so their Value cell stays blank.
                SummaryRow(table, _m.IsEnglish ? "Current balance" : "Saldo actual", _m.PointsBalance, _m.BalanceMonetary, bold: true);
                SummaryRow(table, _m.IsEnglish ? "Expiring in 30 days" : "Por vencer en 30 dias", _m.ExpiringPoints30d, _m.ExpiringMonetary30d);
                SummaryRow(table, _m.IsEnglish ? "Earned (lifetime)" : "Ganados (historico)", _m.LifetimeEarned, null);
                SummaryRow(table, _m.IsEnglish ? "Redeemed (lifetime)" : "Canjeados (historico)", _m.LifetimeRedeemed, null);
                SummaryRow(table, _m.IsEnglish ? "Expired (lifetime)" : "Expirados (historico)", _m.LifetimeExpired, null);
                SummaryRow(table, _m.IsEnglish ? "Adjustments (lifetime)" : "Ajustes (historico)", _m.LifetimeAdjust, null);
            });
        });
    }

    private void ComposeKardex(ColumnDescriptor col)
    {
        col.Item().Column(c =>
        {
            c.Item().Text(_m.IsEnglish ? "TRANSACTIONS" : "MOVIMIENTOS").FontSize(8f).FontColor(Accent).SemiBold().LetterSpacing(.05f);
            if (!string.IsNullOrWhiteSpace(_m.KardexFilterLabel))
                c.Item().Text(_m.KardexFilterLabel).FontSize(7f).FontColor(Muted);

            // With no entries the section shows an italic note and returns early, so no empty
            // table or column headers are drawn.
            if (_m.Kardex.Count == 0)
            {
                c.Item().PaddingTop(6).Text(_m.IsEnglish ? "No transactions for the selected filter." : "Sin movimientos para el filtro seleccionado.")
                    .FontSize(8f).Italic().FontColor(Muted);
                return;
            }

            c.Item().PaddingTop(4).Table(table =>
            {
                // The five fixed columns take 58+70+55+60+58 = 301 points, and the description
                // column stretches over the rest of the width.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(58); cols.ConstantColumn(70);
                    cols.RelativeColumn();
                    cols.ConstantColumn(55); cols.ConstantColumn(60);
                    cols.ConstantColumn(58);
                });

                HeaderCell(table, _m.IsEnglish ? "Date" : "Fecha");
                HeaderCell(table, _m.IsEnglish ? "Type" : "Tipo");
                HeaderCell(table, _m.IsEnglish ? "Description" : "Descripcion");
                HeaderCell(table, _m.IsEnglish ? "Points" : "Puntos", right: true);
                HeaderCell(table, _m.IsEnglish ? "Balance" : "Saldo", right: true);
                HeaderCell(table, _m.IsEnglish ? "Expires" : "Vence");

                // Each entry adds exactly six cells, in the same order as the column headers. The
                // table fills cells left to right, so changing this order or count would shift
                // every later cell into the wrong column.
                foreach (var e in _m.Kardex)
                {
                    BodyCell(table).Text(e.BusinessDate.ToString("dd/MM/yyyy", Es)).FontSize(8f);
                    BodyCell(table).Text(e.TypeLabel).FontSize(8f);
                    BodyCell(table).Text(e.Description ?? "").FontSize(8f);
                    // Negative movements are red, while zero and positive movements are green.
                    BodyCell(table).AlignRight().Text(Points(e.Points)).FontSize(8f)
                        .FontColor(e.Points < 0 ? "#B91C1C" : "#166534");
                    BodyCell(table).AlignRight().Text(Points(e.PointsBalanceAfter)).FontSize(8f);
                    // Entries with no expiry date get an empty cell, so the row still has six
                    // cells.
                    BodyCell(table).Text(e.ExpiresAt?.ToString("dd/MM/yyyy", Es) ?? "").FontSize(8f).FontColor(Muted);
                }
            });
        });
    }

    private void ComposeFooter(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().LineHorizontal(.5f).LineColor(Rule);
            col.Item().PaddingTop(3).Row(row =>
            {
                row.RelativeItem().Text(_m.IsEnglish
                        ? "Informational document generated by the system. Monetary values are referential based on the current redemption rate."
                        : "Documento informativo generado por el sistema. Los valores monetarios son referenciales segun la tasa de canje vigente.")
                    .FontSize(7f).FontColor(Muted);
                // Prints for example "Page 2 / 5". The numbers are filled in by QuestPDF when it
                // lays out the pages.
                row.ConstantItem(80).AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(x => x.FontSize(7f).FontColor(Muted));
                    t.Span(_m.IsEnglish ? "Page " : "Pag. "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                });
            });
        });
    }

    private static void HeaderCell(TableDescriptor table, string text, bool right = false)
    {
        // The same padded cell is then either right-aligned or used as it is, so the numeric
        // column headers line up with the numbers below them.
        var cell = table.Cell().Background(HeaderBg).PaddingVertical(3).PaddingHorizontal(4);
        (right ? cell.AlignRight() : cell).Text(text).FontSize(7f).SemiBold().FontColor(Muted);
    }

    /// <summary>
    /// Each body cell draws its own thin bottom border, and together these form the line under each
    /// transaction row.
    /// </summary>
    private static IContainer BodyCell(TableDescriptor table) =>
        table.Cell().BorderBottom(.5f).BorderColor(Rule).PaddingVertical(2).PaddingHorizontal(4);

    /// <summary>
    /// Adds exactly three cells, which is one full row of the three-column summary table. When bold
    /// is set, all three texts become semi-bold.
    /// </summary>
    private void SummaryRow(TableDescriptor table, string label, decimal points, decimal? monetary, bool bold = false)
    {
        var cell = table.Cell().PaddingVertical(2).PaddingHorizontal(4);
        (bold ? cell.AlignLeft() : cell).Text(t =>
        {
            var s = t.Span(label).FontSize(8f);
            if (bold) s.SemiBold();
        });
        table.Cell().AlignRight().PaddingVertical(2).PaddingHorizontal(4).Text(t =>
        {
            var s = t.Span(Points(points)).FontSize(8f);
            if (bold) s.SemiBold();
        });
        table.Cell().AlignRight().PaddingVertical(2).PaddingHorizontal(4).Text(t =>
        {
            var s = t.Span(monetary.HasValue ? Money(monetary.Value) : "").FontSize(8f);
            if (bold) s.SemiBold();
        });
    }

    /// <summary>
    /// N0 rounds to whole points with thousands separators, for example 1234.6 becomes "1,235" and
    /// -1234.6 becomes "-1,235".
    /// </summary>
    private static string Points(decimal v) => v.ToString("N0", Es);
    /// <summary>
    /// The currency symbol is put directly in front of the number, with no space. For example, "$"
    /// and 1234.5 give "$1,234.50", and -5 gives "$-5.00".
    /// </summary>
    private string Money(decimal v) => _m.CurrencySymbol + v.ToString("N2", Es);
}
