/*
 * Checks the issuer tax IDs read from a legacy document against the company's own tax ID. Both
 * sides are reduced to digits first, so formatting differences never block a match, and extraction
 * is allowed only on Match.
 */
namespace Valvatra.EInvoice.Shared.Legacy;

/// <summary>HGLOB-PE-GOVERNED-01: veredicto determinista de identidad del emisor legacy.</summary>
public sealed record LegacyIdentityVerdict(LegacyIdentityOutcome Outcome, string ExpectedTaxId, IReadOnlyList<string> FoundTaxIds)
{
    public bool CanExtract => Outcome == LegacyIdentityOutcome.Match;
}

public static class LegacyIdentityEvaluator
{
    public static LegacyIdentityVerdict Evaluate(string? companyTaxId, IReadOnlyCollection<string> foundTaxIds)
    {
        var expected = TaxIdDigits.Normalize(companyTaxId);
        // A null or digit-free own tax ID stops here, before the found IDs are read.
        if (expected.Length == 0)
        {
            return new LegacyIdentityVerdict(LegacyIdentityOutcome.OwnTaxIdMissing, string.Empty, Array.Empty<string>());
        }

        // Values that become empty are dropped and duplicates collapse, so "900.123-4" and
        // "9001234" end up as one entry.
        var found = foundTaxIds.Select(TaxIdDigits.Normalize).Where(r => r.Length > 0).Distinct().ToList();
        if (found.Count == 0)
        {
            return new LegacyIdentityVerdict(LegacyIdentityOutcome.NoReadableTaxId, expected, Array.Empty<string>());
        }

        return found.Contains(expected)
            ? new LegacyIdentityVerdict(LegacyIdentityOutcome.Match, expected, found)
            : new LegacyIdentityVerdict(LegacyIdentityOutcome.Mismatch, expected, found);
    }
}

public static class TaxIdDigits
{
    /// <summary>
    /// Null yields an empty string, which Evaluate treats as missing.
    /// </summary>
    public static string Normalize(string? value) => value is null ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
}
