namespace Valvatra.EInvoice.Shared.Legacy;

/// <summary>
/// LEG-CAT (ADR-DW-017 §D3 Model A): the closed v1 strategy set. One value per scalar
/// <c>strategy</c> + optional <c>map_key</c> on a <c>catalog_bindings</c> row for a
/// (<c>source_kind='legacy_catalog'</c>, <c>source_key=family</c>) — the bindings table stays
/// delegable STABLE-VOCAB (invariant-6 extension, append-only; artifact §7.9). v1 = the
/// passthrough + ADR-DW-017 §D4 compositions (never MAP-only); <c>Map</c> ships as vocab but no
/// family resolves through it yet (no licensed MAP family exists — D3).
/// </summary>
public static class LegacyCatalogStrategy
{
    /// <summary>Whole-snapshot byte identity (SUNAT detractoras family).</summary>
    public const string Passthrough = "PASSTHROUGH";

    /// <summary>Whole-snapshot byte identity, targeted elsewhere (STATIC tasa=3 spec).</summary>
    /// <remarks>NAMING: there is exactly ONE LOOKUP — the VALVATRA binding strategy. LEG-PULL-01c’s
    /// import report CODE “LEGACY_LOOKUP” is a different namespace (a report FK value of
    /// <c>shared.catalog_bindings_report</c>), frozen there; the codes do NOT alias.</remarks>
    public const string Lookup = "LOOKUP";

    /// <summary>Single-field map (vocab-only in v1, D3).</summary>
    public const string Map = "MAP";

    /// <summary>spec=1 × controlada=gravada (D4 case 2, SUNAT).</summary>
    public const string Derived = "DERIVED";

    /// <summary>Frozen portal constant <c>{TaxExemptionReasonCode:"99", Policy:"UNGROUNDED"}</c>.</summary>
    public const string Static = "STATIC";

    /// <summary>All five (append-only vocab).</summary>
    public static readonly IReadOnlyList<string> All = [Passthrough, Lookup, Map, Derived, Static];

    /// <summary>True only for a known strategy (invariant 2 — CHECK allow-list, resolver
    /// pre-validates in memory; the resolver never executes compositions).</summary>
    public static bool IsKnown(string? strategy) => strategy is not null && All.Contains(strategy, StringComparer.Ordinal);
}
