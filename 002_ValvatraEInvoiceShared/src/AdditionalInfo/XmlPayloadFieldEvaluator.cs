using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>
/// Evaluates a field definition's source XPath path on the legacy XML payload.
/// Paths are relative to the document-line element (detail fields) — e.g. <c>CodigoInterno</c> —
/// or to the document root (header fields) — e.g. <c>BillingInformation/BillingEmail</c>. Line
/// breaks in the returned text become spaces and the text is trimmed. When the text is
/// a bare scientific-notation numeral, it is expanded as a fixed-point decimal (two decimal digits).
/// </summary>
public sealed class XmlPayloadFieldEvaluator : IPayloadFieldEvaluator
{
    /// <summary>
    /// Root element local name → the local name of its detail-line elements, picked by
    /// 1-based ordinal in FindLineNode.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> DetailElementByRoot =
        new Dictionary<string, string>
        {
            ["Transaccion"] = "TransaccionDet",
            ["CxP"] = "CXPLiquidacionDetalle",
            ["Traspaso"] = "TraspasoDetalle"
        };

    /// <summary>
    /// The bare scientific-notation numerals the source emits; anything else —
    /// dates, codes, leading-zero strings — stays as written.
    /// </summary>
    private static readonly Regex LegacyScientificNotation =
        new(@"^[+-]?\d+\.\d+[eE][+-]\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <inheritdoc />
    public string Format => AdditionalFieldSelection.FormatLegacy;

    /// <inheritdoc />
    public string? Evaluate(string? sourcePayload, string path, PayloadLineRef? line)
    {
        if (string.IsNullOrWhiteSpace(sourcePayload) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            using var reader = new StringReader(sourcePayload);
            // DTDs are skipped and no external resources are resolved while the payload is read.
            using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var doc = new XPathDocument(xmlReader);
            var root = doc.CreateNavigator().SelectSingleNode("/*");
            // A HEADER field scopes at the payload root; a DETAIL field at its detail line element.
            var scope = line == null || root == null ? root : FindLineNode(root, line.Ordinal);
            if (scope == null)
            {
                return null;
            }

            // Only the first matching node is used; an element's Value is the joined text of all
            // its descendants.
            var value = scope.SelectSingleNode(path)?.Value;
            // Whitespace-only text trims to "" and is then dropped by the resolver.
            return string.IsNullOrEmpty(value) ? null : NormalizeLegacyValue(value);
        }
        catch
        {
            // A malformed payload/path behaves like unresolvable content.
            return null;
        }
    }

    /// <summary>
    /// Normalizes the node text (line breaks, surrounding whitespace and bare scientific notation);
    /// other values pass through unchanged.
    /// </summary>
    private static string NormalizeLegacyValue(string value)
    {
        // CR and LF each become one space, so "\r\n" leaves two spaces; inner runs of spaces are
        // not collapsed.
        var trimmed = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Requires digits on both sides of the point and a signed exponent: "1.5E+03" matches, but
        // "1E3" and "1.5E3" do not.
        if (!LegacyScientificNotation.IsMatch(trimmed))
        {
            return trimmed;
        }

        // "1.5E+03" becomes "1500.00". A numeral outside the decimal range fails to parse and is
        // returned as trimmed.
        return decimal.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("0.00", CultureInfo.InvariantCulture)
            : trimmed;
    }

    /// <summary>
    /// Navigator on the document line element (1-based ordinal in document order); null when
    /// the root is not a known detail-line document or the element does not exist.
    /// </summary>
    private static XPathNavigator? FindLineNode(XPathNavigator root, int ordinal)
    {
        // Detail fields on any root not listed in DetailElementByRoot never resolve.
        if (ordinal < 1 || !DetailElementByRoot.TryGetValue(root.LocalName, out var element))
        {
            return null;
        }

        // local-name() ignores namespace prefixes, and [ordinal] counts only children with this
        // element name.
        return root.SelectSingleNode($"*[local-name()='{element}'][{ordinal}]");
    }
}
