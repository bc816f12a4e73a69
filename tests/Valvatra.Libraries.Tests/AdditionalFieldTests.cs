/*
 * Checks the additional-info path end to end: definitions are filtered by document type and
 * payload format, then resolved against a JSON or XML payload. Header fields come from static text
 * or payload paths, and line fields come from payload details or product values. The JSON test
 * matches detail entries to lines by SKU, and the XML test matches them by position. Each result
 * is flattened by Show into one string, so a single equality pins down names, values, order and
 * which lines received fields.
 */
using System.Globalization;
using Valvatra.EInvoice.Shared.AdditionalInfo;
using Xunit;

namespace Valvatra.Libraries.Tests;

/// <summary>002: selecting the additional-info definitions of a document and resolving them on a JSON or XML payload.</summary>
public sealed class AdditionalFieldTests
{
    /// <summary>
    /// The same pair of evaluators is passed to every Resolve call, so both tests hand the resolver
    /// a JSON and an XML evaluator.
    /// </summary>
    private static readonly IPayloadFieldEvaluator[] Evaluators = [new JsonPayloadFieldEvaluator(), new XmlPayloadFieldEvaluator()];

    /// <summary>
    /// docType defaults to "01", the type both tests select. Passing null keeps it null, and the
    /// JSON test shows that such a row (Canal) is still selected for "01".
    /// </summary>
    private static AdditionalFieldDefinition Def(string format, string level, string name, string kind, string key, short order, string? docType = "01") =>
        new(docType!, format, level, name, kind, key, order);

    private static string Show(ResolvedAdditionalInfo info) =>
        string.Join(" | ", info.Header.Select(f => $"{f.Nombre}={f.Valor}")) + " || " +
        string.Join(" | ", info.LinesByOrdinal.OrderBy(l => l.Key).Select(l => $"{l.Key}: " + string.Join(", ", l.Value.Select(f => $"{f.Nombre}={f.Valor}"))));

    private sealed class EcuadorCulture : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so it captures the culture in
        /// effect before es-EC is set, and Dispose puts that culture back.
        /// </summary>
        private readonly CultureInfo _saved = CultureInfo.CurrentCulture;
        public EcuadorCulture() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-EC");
        public void Dispose() => CultureInfo.CurrentCulture = _saved;
    }

    [Fact]
    public void Json_payload_gives_header_fields_and_line_fields_by_sku()
    {
        using var culture = new EcuadorCulture();   // a weight still prints with a point
        var definitions = new[]
        {
            Def("RPX", "DETAIL", "Lote", "PAYLOAD_FIELD", "Lot", 1),
            Def("ALL", "HEADER", "Canal", "STATIC", "Tienda", 1, docType: null),
            Def("RPX", "HEADER", "Email", "PAYLOAD_FIELD", "Headers.BillingInformation.BillingEmail", 2),
            Def("RPX", "HEADER", "Motivo", "STATIC", "otro tipo", 3, docType: "04"),
            Def("LEGACY", "HEADER", "Email XML", "PAYLOAD_FIELD", "BillingInformation/BillingEmail", 4),
            Def("ALL", "DETAIL", "Peso", "PRODUCT_FIELD", "Weight", 2),
            Def("RPX", "HEADER", "Fecha", "PAYLOAD_FIELD", "Headers.IssueDate", 5),
            Def("RPX", "HEADER", "Total", "PAYLOAD_FIELD", "Headers.Total", 6),
        };
        const string payload = """
            {"Headers":{"BillingInformation":{"BillingEmail":"a@b.ec"},"IssueDate":"2026-03-05T10:30:00","Total":12.5},
             "Details":[{"ProductCode":"P1","Lot":"L-1"},{"ProductCode":"P2"},{"ProductCode":"P1","Lot":"L-3"}]}
            """;

        // For "01" and the rpx format, Motivo (type "04") and Email XML (LEGACY) are left out, and
        // the header rows come out sorted by order: Canal 1, Email 2, Fecha 5, Total 6.
        var selected = AdditionalFieldSelection.Select(definitions, "01", AdditionalFieldSelection.MapConfigFormat("rpx"));
        var info = AdditionalFieldResolver.Resolve(selected, "rpx", payload, AdditionalFieldResolver.NumberLines(["P2", "P1", "P1"]),
            new Dictionary<string, ProductFieldValues> { ["P1"] = new("P1", "", "", 0.92m, "", "") }, Evaluators);

        // Total keeps the JSON number 12.5 as written, and Peso prints 0.92 with a point even
        // though es-EC uses a comma as its decimal separator.
        Assert.Equal("Canal=Tienda | Email=a@b.ec | Fecha=2026-03-05T10:30:00 | Total=12.5 || 2: Lote=L-1, Peso=0.92 | 3: Lote=L-3, Peso=0.92", Show(info));
        // Detail names follow definition order (Lote 1, Peso 2), whichever line they came from.
        Assert.Equal(["Lote", "Peso"], info.LineFieldNames);
    }

    [Fact]
    public void Xml_payload_gives_header_fields_and_line_fields_by_ordinal()
    {
        var definitions = new[]
        {
            Def("LEGACY", "HEADER", "Dirección", "PAYLOAD_FIELD", "BillingInformation/Address", 1),
            Def("RPX", "HEADER", "Email", "PAYLOAD_FIELD", "Headers.BillingInformation.BillingEmail", 2),
            Def("LEGACY", "DETAIL", "Lote", "PAYLOAD_FIELD", "Lote", 1),
            Def("LEGACY", "DETAIL", "Total", "PAYLOAD_FIELD", "Total", 2),
        };
        const string payload = """
            <Transaccion><BillingInformation><Address>Av. Amazonas
            Quito</Address></BillingInformation>
            <TransaccionDet><Lote>L-1</Lote><Total>1.5E+01</Total></TransaccionDet>
            <TransaccionDet><Total>3.75</Total></TransaccionDet></Transaccion>
            """;

        // With the factura-xml format only the LEGACY rows survive, so the RPX Email never
        // appears.
        var selected = AdditionalFieldSelection.Select(definitions, "01", AdditionalFieldSelection.MapConfigFormat("factura-xml"));
        var info = AdditionalFieldResolver.Resolve(selected, "factura-xml", payload, AdditionalFieldResolver.NumberLines(["P1", "P1", "P3"]),
            new Dictionary<string, ProductFieldValues>(), Evaluators);

        // The line break inside Address collapses to one space, and 1.5E+01 comes out as 15.00
        // while 3.75 passes through unchanged.
        Assert.Equal("Dirección=Av. Amazonas Quito || 1: Lote=L-1, Total=15.00 | 2: Total=3.75", Show(info));
    }
}
