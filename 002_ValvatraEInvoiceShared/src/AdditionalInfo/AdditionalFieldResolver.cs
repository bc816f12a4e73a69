namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>
/// Resolves the additional info of a document: takes the header and line definitions,
/// evaluates them with the document's values and builds the <see cref="ResolvedAdditionalInfo"/>.
/// Sources: STATIC (the definition's constant value), PAYLOAD_FIELD (evaluated on the payload) and
/// PRODUCT_FIELD (from the line's product data).
/// </summary>
public static class AdditionalFieldResolver
{
    public const string SourceKindStatic = "STATIC";
    public const string SourceKindPayloadField = "PAYLOAD_FIELD";
    public const string SourceKindProductField = "PRODUCT_FIELD";

    /// <summary>
    /// Distinct SKUs of the lines (ignoring blanks), preserving order.
    /// </summary>
    public static IReadOnlyList<string> DistinctSkus(IEnumerable<string> lineSkus) =>
        lineSkus.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

    /// <summary>True when any of the line definitions resolves from the product data (PRODUCT_FIELD) — when
    /// none does, the caller can skip the product lookup entirely.</summary>
    public static bool RequiresProducts(IReadOnlyList<AdditionalFieldDefinition> definitions) =>
        AdditionalFieldSelection.LineFields(definitions).Any(d => d.SourceKind == SourceKindProductField);

    /// <summary>
    /// Resolves the document's definitions with the document's values: the header values and
    /// each line's, keyed by <see cref="PayloadLineRef.Ordinal"/>.
    /// A field that evaluates empty does not appear in the result.
    /// </summary>
    /// <param name="definitions">The document's definitions.</param>
    /// <param name="sourceFormat">The payload source's format code.</param>
    /// <param name="sourcePayload">The raw source payload the PAYLOAD_FIELD paths are evaluated on; null/empty resolves nothing.</param>
    /// <param name="lines">The document's lines with their 1-based ordinals.</param>
    /// <param name="productBySku">The line SKUs' product data.</param>
    /// <param name="payloadFieldEvaluators">The per-format path evaluator implementations.</param>
    public static ResolvedAdditionalInfo Resolve(
        IReadOnlyList<AdditionalFieldDefinition> definitions,
        string sourceFormat,
        string? sourcePayload,
        IReadOnlyList<PayloadLineRef> lines,
        IReadOnlyDictionary<string, ProductFieldValues> productBySku,
        IEnumerable<IPayloadFieldEvaluator> payloadFieldEvaluators)
    {
        // A source code ending in "-xml" uses the LEGACY evaluator and any other code uses RPX; if
        // no evaluator is registered for that format, every PAYLOAD_FIELD resolves to null and is
        // omitted.
        var configFormat = AdditionalFieldSelection.MapConfigFormat(sourceFormat);
        var evaluator = payloadFieldEvaluators.FirstOrDefault(e => e.Format == configFormat);

        // HeaderFields and LineFields keep the input order and take the first 15 and first 3, so
        // the definitions should arrive already sorted by DisplayOrder.
        var headerDefs = AdditionalFieldSelection.HeaderFields(definitions);
        var lineDefs = AdditionalFieldSelection.LineFields(definitions);

        // Header fields get no line, so a PRODUCT_FIELD header definition never resolves and the
        // evaluators scope at the payload root.
        var header = ResolveFields(headerDefs, sourcePayload, null, productBySku, evaluator);

        var byLine = new Dictionary<int, IReadOnlyList<ResolvedAdditionalField>>();
        if (lineDefs.Count > 0)
        {
            foreach (var line in lines)
            {
                var fields = ResolveFields(lineDefs, sourcePayload, line, productBySku, evaluator);
                // A line whose fields all come out empty gets no entry, so readers must treat a
                // missing ordinal as having no fields.
                if (fields.Count > 0)
                {
                    // If two lines share an ordinal, the later one overwrites the earlier.
                    byLine[line.Ordinal] = fields;
                }
            }
        }

        // Lists every line definition, even one that is empty on every line, so the column names
        // stay fixed whatever values resolve.
        var displayNames = lineDefs.Select(d => AdditionalFieldSelection.Truncate(d.FieldName)).ToList();
        return new ResolvedAdditionalInfo(header, byLine, displayNames);
    }

    /// <summary>Numbers the line SKUs in payload order with 1-based ordinals; a null SKU becomes empty.</summary>
    public static IReadOnlyList<PayloadLineRef> NumberLines(IEnumerable<string?> lineSkus) =>
        lineSkus.Select((sku, i) => new PayloadLineRef(i + 1, sku ?? string.Empty)).ToList();

    /// <summary>
    /// The 1-based starting ordinal of each group of consecutive lines, given the group sizes in order.
    /// </summary>
    public static IReadOnlyList<int> FirstOrdinalByGroup(IEnumerable<int> groupSizes)
    {
        var result = new List<int>();
        // Sizes [2, 3, 1] give [1, 3, 6]; a zero-size group shares the next group's start.
        var ordinal = 1;
        foreach (var size in groupSizes)
        {
            result.Add(ordinal);
            ordinal += size;
        }

        return result;
    }

    /// <summary>
    /// Resolves the definitions of one scope (header or line): STATIC → its SourceKey;
    /// PAYLOAD_FIELD → the evaluator on the payload with SourceKey as path;
    /// PRODUCT_FIELD → the line's product field named by SourceKey. Empty values are discarded;
    /// the survivors' name and value are truncated to the maximum length.
    /// </summary>
    private static List<ResolvedAdditionalField> ResolveFields(
        IReadOnlyList<AdditionalFieldDefinition> defs,
        string? sourcePayload,
        PayloadLineRef? line,
        IReadOnlyDictionary<string, ProductFieldValues> productBySku,
        IPayloadFieldEvaluator? evaluator)
    {
        var fields = new List<ResolvedAdditionalField>();
        foreach (var def in defs)
        {
            // An unknown SourceKind yields null and the field is skipped. PAYLOAD_FIELD and
            // PRODUCT_FIELD rely on SourceKey being set.
            var value = def.SourceKind switch
            {
                SourceKindStatic => def.SourceKey,
                SourceKindPayloadField => evaluator?.Evaluate(sourcePayload, def.SourceKey!, line),
                SourceKindProductField => line != null && productBySku.TryGetValue(line.Sku, out var product)
                    ? product.Resolve(def.SourceKey!) : null,
                _ => null
            };

            // Whitespace-only values are dropped as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            fields.Add(new ResolvedAdditionalField(
                AdditionalFieldSelection.Truncate(def.FieldName),
                AdditionalFieldSelection.Truncate(value)));
        }

        return fields;
    }
}
