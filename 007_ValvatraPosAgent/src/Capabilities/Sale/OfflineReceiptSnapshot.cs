namespace Valvatra.Pos.Agent.Capabilities.Sale;

// Snapshot del comprobante offline: el recibo offline emite el comprobante COMPLETO.
// Se COMPONE con la configuración del emisor (ICatalogStore.GetReceiptConfig) para armar el
// SaleReceiptModel que se renderiza con el mismo layout del ticket en línea.
public sealed record OfflineReceiptSnapshot(
    int ContractVersion,
    string CashierName,
    string? CustomerName,
    string? CustomerTaxId,
    string CurrencyCode,
    IReadOnlyList<OfflineReceiptSnapshotLine> Lines,
    IReadOnlyList<OfflineReceiptSnapshotTax> Taxes,
    IReadOnlyList<OfflineReceiptSnapshotBenefit> Benefits,
    IReadOnlyList<OfflineReceiptSnapshotPayment> Payments,
    OfflineReceiptSnapshotTotals Totals);

/// <summary>
/// The amounts are carried as given. Nothing here relates quantity, unit price, discount, subtotal
/// and total, so their consistency rests on whoever builds the snapshot.
/// </summary>
public sealed record OfflineReceiptSnapshotLine(
    string Sku,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountAmount,
    decimal LineSubtotal,
    decimal LineTotal,
    // UoM del comprobante; puede faltar.
    string? UomCode);
