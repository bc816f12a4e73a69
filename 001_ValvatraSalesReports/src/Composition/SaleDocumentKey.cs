namespace Valvatra.Sales.Reports.Composition;

/// <summary>
/// Clave de documento de venta: la venta se identifica por <c>TransactionId</c>
/// o por <c>ClientReference</c>.
/// </summary>
public readonly record struct SaleDocumentKey(
    int CompanyId,
    long? TransactionId = null,
    Guid? ClientReference = null);
