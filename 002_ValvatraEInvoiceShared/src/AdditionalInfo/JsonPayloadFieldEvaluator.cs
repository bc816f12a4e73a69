using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>
/// Evaluates a field definition's source path on the RPX JSON payload with Json.NET's SelectToken —
/// e.g. "ProductCode", "Details[0].ProductCode", "Headers.BillingInformation.BillingEmail".
/// An invalid path or payload, or a missing or null node, yields null (the field is omitted).
/// </summary>
public sealed class JsonPayloadFieldEvaluator : IPayloadFieldEvaluator
{
    /// <summary>Collection where the RPX JSON payload line objects live.</summary>
    private static readonly string[] DetailArrayNames = ["Details"];

    /// <summary>Property names that may hold the line's SKU inside a line object (ignoring case).</summary>
    private static readonly string[] SkuFieldNames = ["Sku", "ProductCode", "CodigoInterno"];

    /// <inheritdoc />
    public string Format => AdditionalFieldSelection.FormatRpx;

    /// <inheritdoc />
    public string? Evaluate(string? sourcePayload, string path, PayloadLineRef? line)
    {
        if (string.IsNullOrWhiteSpace(sourcePayload) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // The payload is parsed again on every call. A root that is not a JSON object throws
            // here and ends as null.
            using var reader = new JsonTextReader(new StringReader(sourcePayload)) { DateParseHandling = DateParseHandling.None };
            var root = JObject.Load(reader);
            // A HEADER field scopes at the payload root; a DETAIL field at its line object.
            var scope = line == null ? root : FindLineNode(root, line.Sku, line.Ordinal);
            if (scope == null)
            {
                return null;
            }

            // SelectToken throws when the path matches more than one token; the catch turns that
            // into null.
            var node = scope.SelectToken(path);
            // An object or array node returns its JSON text; an empty string value comes back as
            // "" and the resolver drops it.
            return node == null || node.Type is JTokenType.Null or JTokenType.Undefined
                ? null
                : node is JValue value
                    ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                    : node.ToString();
        }
        catch
        {
            // A malformed path or payload behaves like an unresolvable node.
            return null;
        }
    }

    /// <summary>
    /// Locates the document line whose product code matches the SKU across the known
    /// detail collections (ignoring case on both sides): the line at the 1-based ordinal when it
    /// carries the SKU, else the first line that does.
    /// </summary>
    private static JObject? FindLineNode(JObject root, string sku, int ordinal)
    {
        foreach (var arrayName in DetailArrayNames)
        {
            if (GetPropertyCaseInsensitive(root, arrayName) is not JArray lines)
            {
                continue;
            }

            // Lines sharing a SKU each read their own line object by ordinal.
            if (lines.OfType<JObject>().ElementAtOrDefault(ordinal - 1) is { } atOrdinal
                && SkuFieldNames.Any(f => string.Equals(GetPropertyCaseInsensitive(atOrdinal, f)?.ToString(), sku, StringComparison.OrdinalIgnoreCase)))
            {
                return atOrdinal;
            }

            foreach (var line in lines.OfType<JObject>())
            {
                // Property names are tried in SkuFieldNames order, and the first that equals the
                // SKU wins.
                foreach (var skuField in SkuFieldNames)
                {
                    if (string.Equals(GetPropertyCaseInsensitive(line, skuField)?.ToString(), sku, StringComparison.OrdinalIgnoreCase))
                    {
                        return line;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>Looks a property up ignoring case; null when absent.</summary>
    private static JToken? GetPropertyCaseInsensitive(JObject obj, string name) =>
        obj.Properties()
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?.Value;
}
