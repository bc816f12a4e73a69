namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Tax group of a <see cref="CatalogProduct"/>.
/// </summary>
public sealed record CatalogTax(
    int TaxId,
    string TaxCode,
    string TaxName,
    decimal TaxRate,
    string AppliesTo,
    bool IsWithholding,
    bool IsIncludedInPrice,
    string CalculationMode = "PERCENT",
    decimal FixedAmountPerUnit = 0m);

/// <summary>Unit of measure option pushed down from the server catalog.</summary>
public sealed record CatalogUnit(
    int UnitOfMeasureId,
    string Name,
    string Abbreviation,
    byte DecimalPlaces);

/// <summary>Customer option pushed down from the server catalog.</summary>
public sealed record CatalogCustomer(
    int CustomerId,
    string Code,
    string LegalName,
    string TradeName,
    string PersonType,
    string IdTypeCode,
    string TaxId,
    int CustomerTypeId,
    bool IsDefault);

/// <summary>
/// Response of the server delta endpoint used to refresh the offline catalog.
/// </summary>
public sealed class CatalogDeltaResponse
{
    /// <summary>
    /// Initialized so a reply that omits this property deserializes to an empty list rather than
    /// null, and callers can iterate without a null check.
    /// </summary>
    public List<CatalogProduct> Products { get; set; } = new();
    public List<int> Deactivations { get; set; } = new();

    /// <summary>Server timestamp to use as the next sync cursor.</summary>
    public DateTime ServerTime { get; set; }

    /// <summary>True when truncated by the page size; caller may request again.</summary>
    public bool HasMore { get; set; }
}

/// <summary>Typed response of a server catalog snapshot/delta endpoint.</summary>
public sealed class SyncDeltaResponse<T>
{
    /// <summary>
    /// Same default as the product list: an omitted property yields an empty list.
    /// </summary>
    public List<T> Upserts { get; set; } = new();
    /// <summary>
    /// Carries ids only, so a deactivation needs no item payload.
    /// </summary>
    public List<int> Deactivations { get; set; } = new();

    /// <summary>Server timestamp to use as the next sync cursor.</summary>
    public DateTime ServerTime { get; set; }

    /// <summary>True when the server returned a full snapshot instead of a delta.</summary>
    public bool IsFullSnapshot { get; set; }
}

/// <summary>
/// Both position values are nullable, so a collection's state can exist without a timestamp or
/// cursor.
/// </summary>
public sealed record CatalogSyncState(string Collection, DateTime? LastSyncAtUtc, string? Cursor);
