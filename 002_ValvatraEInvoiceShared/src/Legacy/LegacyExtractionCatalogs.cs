namespace Valvatra.EInvoice.Shared.Legacy;

/// <summary>
/// Constantes canónicas compartidas del extractor legacy v1 (HomologacionRep/Rep): catálogos cerrados del
/// contrato (acotados por los extractores actuales) y el pull genérico multi-tenant. Scope puro (sin BD ni IO):
/// UNA sola versión de la matriz formato↔tipo y de los catálogos.
/// </summary>
public static class LegacyExtractionCatalogs
{
    /// <summary>Matriz formato fuente → tipos de comprobante que su extractor soporta (catálogo cerrado del contrato =
    /// extractores actuales; añadir un formato/tipo exige extender su extractor. CxP es XML-only hasta que exista el
    /// JSON de la app). Orden invariante (ordinal).</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> FormatMatrix =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["cxp-xml"]           = new[] { "03", "07" },
            ["pos-json"]          = new[] { "01", "04" },
            ["routesheet-json"]   = new[] { "06" },
            ["transaccion-xml"]   = new[] { "01", "04", "05" },
            ["traspaso-xml"]      = new[] { "06" },
        };

    /// <summary>Plantillas de consulta admitidas (hoy sólo el reporte de rangos del eForma C#). Catálogo cerrado: añadir
    /// una plantilla exige extender <c>LegacyLookupReportBuilder</c>, no basta un string en el payload.</summary>
    public static readonly IReadOnlyList<string> QueryTemplateKeys = new[] { "comprobante-electronico-lote" };

    /// <summary>Ninguna plantilla SELECT-lookup admitida.</summary>
    public static readonly IReadOnlyList<string> LookupTemplateKeys = Array.Empty<string>();

    /// <summary>
    /// The key is trimmed, so " comprobante-electronico-lote " is accepted. Matching stays
    /// case-sensitive, because list Contains uses default string equality.
    /// </summary>
    public static bool IsKnownQueryTemplate(string key) => key is not null && QueryTemplateKeys.Contains(key.Trim());

    /// <summary>
    /// LookupTemplateKeys is empty, so this returns false for every key.
    /// </summary>
    public static bool IsKnownLookupTemplate(string key) => key is not null && LookupTemplateKeys.Contains(key.Trim());

    /// <summary>Formato legacy con pull: source_format terminado en "-xml" (comparación ordinal).</summary>
    public static bool IsLegacySourceFormat(string sourceFormat) => sourceFormat is not null
                                                                   && sourceFormat.EndsWith("-xml", StringComparison.Ordinal);
    /// <summary>
    /// Both inputs are trimmed, but the format lookup stays ordinal and case-sensitive. For
    /// example, ("transaccion-xml", " 05 ") is true and ("pos-json", "06") is false.
    /// IsLegacySourceFormat does not trim, so PullableFormats is built from the untrimmed matrix
    /// keys.
    /// </summary>
    public static bool SupportsPair(string sourceFormat, string documentTypeCode) => sourceFormat is not null
                                                                                     && documentTypeCode is not null
                                                                                     && FormatMatrix.TryGetValue(sourceFormat.Trim(), out var types)
                                                                                     && types.Contains(documentTypeCode.Trim());

    /// <summary>Formatos con pull PJ (source lookup multi-tenant), orden invariante — alimenta el warning de concurrencia.</summary>
    public static readonly IReadOnlyList<string> PullableFormats = FormatMatrix.Keys.Where(IsLegacySourceFormat).OrderBy(f => f, StringComparer.Ordinal).ToList();
}
