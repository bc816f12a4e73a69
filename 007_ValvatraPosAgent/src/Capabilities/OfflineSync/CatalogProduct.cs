/*
 * Holds one catalog product's data: tax settings, active flag, a nullable category hierarchy,
 * image links and its sale units as CatalogProductUnit records.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Record equality compares the Units list by reference, not by its contents; the parameters after
/// Units have defaults, so callers may omit them.
/// </summary>
public sealed record CatalogProduct(
    int ProductId,
    string Sku,
    string Description,
    int CurrencyId,
    decimal TaxRate,
    bool TaxIncludedInPrice,
    bool IsActive,
    DateTime ModifiedAt,
    int? CategoryId,
    string? CategoryName,
    int? DepartmentId,
    string? DepartmentName,
    int? DivisionId,
    string? DivisionName,
    int? MerchandiseGroupId,
    string? MerchandiseGroupName,
    string? ImageUrl,
    string? ThumbnailUrl,
    List<CatalogProductUnit> Units,
    int? BrandId = null,
    int? PrimarySupplierId = null,
    bool AllowDiscount = true,
    bool EsPreparadoKit = false,
    bool IsWeighable = false,
    string? ScaleCode = null,
    int? BaseUnitId = null,
    int? BaseUnitDecimalPlaces = null);
