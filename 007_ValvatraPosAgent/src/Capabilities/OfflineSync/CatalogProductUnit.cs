/*
 * One sale unit of a catalog product: code, label, price and default flag.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public sealed record CatalogProductUnit(
    int UnitId,
    string Code,
    string Label,
    decimal UnitPrice,
    bool IsDefault,
    byte? DecimalPlaces = null);
