/*
 * Groups header fields, line fields keyed by ordinal, and the names of line fields.
 */
namespace Valvatra.EInvoice.Shared.AdditionalInfo;

public sealed record ResolvedAdditionalInfo(
    IReadOnlyList<ResolvedAdditionalField> Header,
    IReadOnlyDictionary<int, IReadOnlyList<ResolvedAdditionalField>> LinesByOrdinal,
    IReadOnlyList<string> LineFieldNames);
