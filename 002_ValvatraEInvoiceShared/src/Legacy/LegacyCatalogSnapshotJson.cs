namespace Valvatra.EInvoice.Shared.Legacy;

using System.Text.Json;

/// <summary>
/// LEG-REC slice 2 of tarea C-LEGREC-01: reads the single code out of a compact VALVATRA legacy
/// catalog snapshot (ADR-DW-005 §D7) —
/// <c>{"<Family>":{"Single":{"Code":"…","Label":"…"}}}</c> — embedded in a canonical row’s
/// <c>legacy_resolution_json</c>. Reader-side; snapshot bytes remain stored. Pure JSON field
/// access, BCL-only (Shared stays dependency-free).
/// </summary>
public static class LegacyCatalogSnapshotJson
{
    /// <summary><c>…_json["Single"]["Code"]</c> for a family name; null when the snapshot or
    /// field is absent. Property lookup is case-insensitive (producer writes Pascal, never
    /// relied upon).</summary>
    public static string? TryReadSingleCode(string resolutionJson, string family)
    {
        // Blank or whitespace-only input returns null here rather than reaching the parser, which
        // throws on empty text.
        if (string.IsNullOrWhiteSpace(resolutionJson))
        {
            return null;
        }

        try
        {
            // The document is disposed at the end of this scope, so every element read has to
            // finish inside it.
            using var doc = JsonDocument.Parse(resolutionJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var fam = Property(doc.RootElement, family);
            if (fam is not { ValueKind: JsonValueKind.Object })
            {
                return null;
            }

            var single = Property(fam.Value, "Single");
            if (single is not { ValueKind: JsonValueKind.Object })
            {
                return null;
            }

            var code = Property(single.Value, "Code");
            // A Code that is present but blank counts as absent. Callers get null, never
            // whitespace.
            return code is { ValueKind: JsonValueKind.String }
                       && !string.IsNullOrWhiteSpace(code.Value.GetString())
                       ? code.Value.GetString()
                       : null;
        }
        catch (JsonException)
        {
            // Malformed snapshot -> operator-editable gap, not overwrite (ADR-DW-005 §5c).
            return null;
        }
    }

    /// <summary>
    /// Callers check for ValueKind Object first, because EnumerateObject throws on any other kind.
    /// The first case-insensitive match in document order wins. For example, with both "code" and
    /// "Code", the earlier one is returned.
    /// </summary>
    private static JsonElement? Property(JsonElement obj, string name)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }
}
