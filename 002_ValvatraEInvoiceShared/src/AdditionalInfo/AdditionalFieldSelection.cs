namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>
/// Selects and lays out the additional-info fields used in a document from the
/// candidate definitions of its configuration: per document type ×
/// payload format, ordered by DisplayOrder, at most 15 header
/// fields and 3 line ("detail") fields.
/// </summary>
public static class AdditionalFieldSelection
{
    /// <summary>Maximum number of header fields per document.</summary>
    public const int MaxHeaderFields = 15;

    /// <summary>Maximum number of line ("detail") fields per document.</summary>
    public const int MaxLineFields = 3;

    /// <summary>Maximum length of a field value; longer values are truncated.</summary>
    public const int MaxValueLength = 300;

    /// <summary>Additional-info Level of a header field (a <see cref="AdditionalFieldDefinition"/> Level value).</summary>
    public const string LevelHeader = "HEADER";

    /// <summary>Additional-info Level of a line ("detail") field.</summary>
    public const string LevelDetail = "DETAIL";

    /// <summary>Payload-format code of a path resolved from the RPX JSON payload.</summary>
    public const string FormatRpx = "RPX";

    /// <summary>Payload-format code of a path evaluated over the legacy XML payload.</summary>
    public const string FormatLegacy = "LEGACY";

    /// <summary>Definition SourceFormat = applies to every payload format.</summary>
    public const string FormatAll = "ALL";

    /// <summary>
    /// The additional-info payload format a payload source's format code resolves to: a code
    /// ending in "-xml" (ordinal comparison) is resolved over the legacy XML payload;
    /// every other code is addressed by its RPX JSON path.
    /// </summary>
    public static string MapConfigFormat(string documentSourceFormat) =>
        documentSourceFormat.EndsWith("-xml", StringComparison.Ordinal) ? FormatLegacy : FormatRpx;

    /// <summary>
    /// True when a definition applies to this document: for its document type (null = any)
    /// in the payload source's additional-info format (SourceFormat = that format, or "ALL" for every format).
    /// </summary>
    public static bool Applies(
        AdditionalFieldDefinition definition,
        string documentTypeCode,
        string configFormat) =>
        (definition.DocumentTypeCode == null || definition.DocumentTypeCode == documentTypeCode) &&
        (definition.SourceFormat == configFormat || definition.SourceFormat == FormatAll);

    /// <summary>
    /// The definitions that apply to this document for its document type and source format,
    /// sorted by DisplayOrder.
    /// </summary>
    public static IReadOnlyList<AdditionalFieldDefinition> Select(
        IEnumerable<AdditionalFieldDefinition> candidates,
        string documentTypeCode,
        string configFormat) =>
        candidates
            .Where(d => Applies(d, documentTypeCode, configFormat))
            .OrderBy(d => d.DisplayOrder)
            .ToList();

    /// <summary>
    /// The header ("HEADER") fields: up to MaxHeaderFields, kept in the selected order
    /// (already sorted by DisplayOrder).
    /// </summary>
    public static IReadOnlyList<AdditionalFieldDefinition> HeaderFields(
        IEnumerable<AdditionalFieldDefinition> selected) =>
        selected.Where(d => d.Level == LevelHeader).Take(MaxHeaderFields).ToList();

    /// <summary>
    /// The line ("detail") fields ("DETAIL"): up to MaxLineFields, kept in the selected
    /// order (already sorted by DisplayOrder).
    /// </summary>
    public static IReadOnlyList<AdditionalFieldDefinition> LineFields(
        IEnumerable<AdditionalFieldDefinition> selected) =>
        selected.Where(d => d.Level == LevelDetail).Take(MaxLineFields).ToList();

    /// <summary>Truncates a value to MaxValueLength characters.</summary>
    public static string Truncate(string value) =>
        value.Length <= MaxValueLength ? value : value[..MaxValueLength];
}
