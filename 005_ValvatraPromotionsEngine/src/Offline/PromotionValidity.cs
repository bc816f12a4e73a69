using Valvatra.Promotions.Engine.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Valvatra.Promotions.Engine.Offline
{
    /// <summary>
    /// Helpers for validating a promotion's <see cref="Promotion.ValidDaysOfWeek"/> CSV field
    /// (an optional set of weekday codes: MON, TUE, WED, THU, FRI, SAT, SUN) and
    /// checking whether it applies on a given day, both offline (<see cref="DayOfWeekMatches(Valvatra.Promotions.Engine.Model.Promotion,System.DayOfWeek)"/>)
    /// and inside a LINQ query (<see cref="DayOfWeekMatches(string)"/>).
    /// </summary>
    public static class PromotionValidity
    {
        // Index = .NET DayOfWeek value (Sunday = 0 ... Saturday = 6).
        private static readonly string[] Codes = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

        /// <summary>
        /// All valid weekday codes, in Monday–Sunday order, for populating UI pickers
        /// or validating a CSV field.
        /// </summary>
        public static IReadOnlyList<string> CanonicalCodes { get; } =
            ["MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN"];

        /// <summary>
        /// The canonical <see cref="Promotion.ValidDaysOfWeek"/> code (MON/TUE/WED/THU/FRI/SAT/SUN) for the
        /// given <see cref="DayOfWeek"/> value — used when calling
        /// <see cref="DayOfWeekMatches(string)"/> in a query.
        /// </summary>
        public static string DayCode(DayOfWeek day) => Codes[(int)day];

        /// <summary>
        /// Day-applicability expression for a given <see cref="DayCode"/>. Matches when
        /// <see cref="Promotion.ValidDaysOfWeek"/> is null/empty (meaning "no restriction") or
        /// contains the given code. The stored value has its spaces removed and is upper-cased
        /// before the comparison; the given code is used as it stands.
        /// </summary>
        public static Expression<Func<Promotion, bool>> DayOfWeekMatches(string dayCode) =>
            p => p.ValidDaysOfWeek == null
                || p.ValidDaysOfWeek == ""
                || ("," + p.ValidDaysOfWeek.Replace(" ", "").ToUpper() + ",").Contains("," + dayCode + ",");

        /// <summary>
        /// Compiled per-<see cref="DayOfWeek"/> versions of <see cref="DayOfWeekMatches(string)"/>,
        /// built once; <see cref="DayOfWeekMatches(Promotion,DayOfWeek)"/> indexes into this array.
        /// </summary>
        private static readonly Func<Promotion, bool>[] Compiled =
            Codes.Select(code => DayOfWeekMatches(code).Compile()).ToArray();

        /// <summary>
        /// Offline per-<see cref="DayOfWeek"/> check — <c>true</c> when
        /// <see cref="Promotion.ValidDaysOfWeek"/> is null/empty (meaning "no restriction") or
        /// contains the code for the given day (after normalization, so odd-cased/spaced client
        /// input is tolerated even if it slipped past <see cref="Normalize"/>).
        /// </summary>
        public static bool DayOfWeekMatches(Promotion promotion, DayOfWeek day) => Compiled[(int)day](promotion);

        /// <summary>
        /// Normalizes a raw client-supplied CSV for storage: uppercases, trims whitespace, drops
        /// duplicates and unknown tokens (unknown codes are silently dropped, not rejected — use
        /// <see cref="InvalidTokens"/> to detect and reject them before storing anything). Sorted
        /// into Monday–Sunday order — the same order as <see cref="CanonicalCodes"/> — rather than
        /// raw input order. Returns <c>null</c> if the result is empty (i.e. the promotion has no
        /// day restriction).
        /// </summary>
        public static string? Normalize(string? csv)
        {
            // Null, empty and whitespace-only input all store as null, the same "applies every
            // day" value that DayOfWeekMatches accepts.
            if (string.IsNullOrWhiteSpace(csv)) return null;

            // TrimEntries runs before RemoveEmptyEntries takes effect, so whitespace-only tokens
            // between commas vanish instead of becoming empty codes.
            var unique = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.ToUpperInvariant())
                .ToHashSet(StringComparer.Ordinal);
            // Filtering CanonicalCodes, not the input set, both drops unknown tokens and fixes
            // Monday–Sunday order, e.g. " sun, mon,MON ,foo" gives "MON,SUN". This must keep
            // producing uppercase, comma-only, space-free output so DayOfWeekMatches finds a code
            // between commas.
            var ordered = CanonicalCodes.Where(unique.Contains).ToArray();
            // Input made only of unknown tokens or commas, such as ",,foo", also collapses to
            // null, which means "no restriction" rather than "never".
            return ordered.Length == 0 ? null : string.Join(',', ordered);
        }

        /// <summary>
        /// Returns the tokens in the given CSV that aren't recognized weekday codes
        /// (case-insensitive match against the canonical list; tokens are trimmed and
        /// empty/whitespace-only tokens are ignored, mirroring <see cref="Normalize"/>) — empty if
        /// all are valid, or the input is null/empty/whitespace. Used to reject such inputs before
        /// anything is stored.
        /// </summary>
        public static IReadOnlyList<string> InvalidTokens(string? csv)
        {
            // Blank input has nothing to reject, matching Normalize turning it into "no
            // restriction".
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
            // Tokens are upper-cased before the check, so "mon" passes here just as Normalize
            // keeps it; each bad token is reported once in its upper-cased form, e.g. "xyz, XYZ"
            // gives ["XYZ"].
            return [.. csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.ToUpperInvariant())
                .Where(t => !CanonicalCodes.Contains(t))
                .Distinct(StringComparer.Ordinal)];
        }
    }
}
