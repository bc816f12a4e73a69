namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Configuration for the background offline catalog sync service. Bound from the
/// <c>Agent:Sync</c> configuration section.
/// <para>
/// Base URLs are sourced server-side from this configuration (appsettings). <c>CatalogBaseUrl</c> has no
/// compiled default.
/// </para>
/// <para>
/// <b>Per-collection stale window.</b> Every pulled collection carries a max stale window and a block-after
/// threshold; collections without a configured value fall back to the <see cref="CollectionStaleness"/> defaults.
/// </para>
/// </summary>
public sealed class OfflineSyncOptions
{
    /// <summary>
    /// Configuration section path; the Agent:Sync:RefillThresholdPercent key documented below
    /// depends on this prefix, so renaming it moves every key.
    /// </summary>
    public const string SectionName = "Agent:Sync";

    /// <summary>
    /// Base URL of the public CATALOG API. Server-side only.
    /// </summary>
    public string? CatalogBaseUrl { get; set; }

    /// <summary>
    /// Base URL of the MANAGEMENT API. Server-side only.
    /// </summary>
    public string? ManagementBaseUrl { get; set; }

    /// <summary>Periodic sync interval. Defaults to 5 minutes.</summary>
    public int IntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Changes-probe cadence. Defaults to 60 seconds.
    /// </summary>
    public int ChangeProbeSeconds { get; set; } = 60;

    /// <summary>
    /// Offline->online probe cadence. Defaults to 10 seconds.
    /// </summary>
    public int ReconnectProbeSeconds { get; set; } = 10;

    /// <summary>
    /// <b>Master kill switch.</b> Set to <c>false</c> to stop the agent embedded sync loop.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Stale window and block-after threshold for the products collection.</summary>
    public CollectionStaleness Products { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Each property here is read only through its string key in GetStaleness. A new property
    /// without a switch arm is never consulted, and its collection gets the 300/900 fallback, which
    /// blocks readiness after 15 minutes instead of 48 hours. Taxes goes stale after 600 s (10 min)
    /// and blocks after 172_800 s (48 h).
    /// </summary>
    public CollectionStaleness Taxes { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Units may be a day old (86_400 s) before counting as stale. The 48 h block threshold is the
    /// same for every configured collection.
    /// </summary>
    public CollectionStaleness Units { get; set; } = new() { MaxStaleSeconds = 86_400, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Customers uses the same daily stale window as units.
    /// </summary>
    public CollectionStaleness Customers { get; set; } = new() { MaxStaleSeconds = 86_400, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Payment catalog goes stale after 10 minutes, like products and taxes.
    /// </summary>
    public CollectionStaleness PaymentCatalog { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Receipt config refreshes daily and goes stale after 86_400 s.
    /// </summary>
    public CollectionStaleness ReceiptConfig { get; set; } = new() { MaxStaleSeconds = 86_400, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Device config is a control catalog with the 10-minute window. Its switch key is
    /// "device-config", not the property name.
    /// </summary>
    public CollectionStaleness DeviceConfig { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };
    /// <summary>
    /// Promotions / discounts catalog — a control-data catalog,
    /// treated identically to PaymentCatalog / DeviceConfig.
    /// </summary>
    public CollectionStaleness Promotions { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };
    /// <summary>Card-BIN catalog — daily refresh.</summary>
    public CollectionStaleness CardBins { get; set; } = new() { MaxStaleSeconds = 86_400, BlockAfterSeconds = 172_800 };
    /// <summary>Featured + category-tile config (secondary catalog data) — hourly refresh.</summary>
    public CollectionStaleness Featured { get; set; } = new() { MaxStaleSeconds = 3600, BlockAfterSeconds = 172_800 };
    /// <summary>Combos catalog; secondary catalog data — hourly refresh.</summary>
    public CollectionStaleness Combos { get; set; } = new() { MaxStaleSeconds = 3600, BlockAfterSeconds = 172_800 };
    /// <summary>Dynamic customer input form catalog — daily refresh.</summary>
    public CollectionStaleness CustomerFormCatalog { get; set; } = new() { MaxStaleSeconds = 86_400, BlockAfterSeconds = 172_800 };

    /// <summary>Active salespersons catalog — hourly refresh.</summary>
    public CollectionStaleness Salespersons { get; set; } = new() { MaxStaleSeconds = 3600, BlockAfterSeconds = 172_800 };

    /// <summary>Device payment assignments — 10-minute refresh, like the other control catalogs.</summary>
    public CollectionStaleness Assignments { get; set; } = new() { MaxStaleSeconds = 600, BlockAfterSeconds = 172_800 };

    /// <summary>Max-stale window, in seconds, for a collection. Unconfigured collections fall back to the conservative default.</summary>
    public int GetMaxStaleSeconds(string collection)
        => GetStaleness(collection).MaxStaleSeconds;

    /// <summary>Block-after threshold, in seconds, for a collection. Unconfigured collections fall back to the conservative default (900).</summary>
    public int GetBlockAfterSeconds(string collection)
        => GetStaleness(collection).BlockAfterSeconds;

    // Returns the CollectionStaleness for the given collection, falling back to the conservative defaults for
    // unconfigured collections — single switch instead of N copies.
    private CollectionStaleness GetStaleness(string collection) => collection switch
    {
        "products" => Products,
        "taxes" => Taxes,
        "units" => Units,
        "customers" => Customers,
        "payment-catalog" => PaymentCatalog,
        "receipt-config" => ReceiptConfig,
        "device-config" => DeviceConfig,
        "promotions" => Promotions,
        "card-bins" => CardBins,
        "featured" => Featured,
        "combos" => Combos,
        "customer-form-catalog" => CustomerFormCatalog,
        "salespersons" => Salespersons,
        "assignments" => Assignments,
        _ => new CollectionStaleness(),
    };

    /// <summary>
    /// Per-fetch cap of new fiscal number rows admitted into the agent DB. Defaults to 15.
    /// </summary>
    public int FiscalBlockSize { get; set; } = 15;

    /// <summary>
    /// Refill-threshold percent of <c>FiscalBlockSize</c> below which a fiscal block refill is triggered.
    /// Operator-configurable via the <c>Agent:Sync:RefillThresholdPercent</c> config key. Defaults to 50.
    /// </summary>
    public int RefillThresholdPercent { get; set; } = 50;
}
