/*
 * Holds the two accepted protocol version strings and maps a missing version to 1.2.1.
 */
namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Versiones admitidas del protocolo PriroNor; sin versión indicada se usa 1.2.1.
/// </summary>
public static class PriroNorVersions
{
    public const string V121 = "1.2.1";
    public const string V171 = "1.7.1";

    public const string Default = V121;

    public static string Normalize(string? version)
    {
        // Trimming makes whitespace-only input fall back to the default and lets padded values
        // such as " 1.7.1 " match.
        var normalized = version?.Trim();
        return string.IsNullOrEmpty(normalized) ? Default : normalized;
    }

    public static bool IsSupported(string? version)
    {
        var normalized = Normalize(version);
        return normalized is V121 or V171;
    }
}
