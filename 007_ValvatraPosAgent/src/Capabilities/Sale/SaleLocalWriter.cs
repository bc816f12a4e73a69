using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Parts of an offline receipt snapshot: tax lines, promotion benefits, payments and totals.
/// </summary>
public sealed record OfflineReceiptSnapshotTax(string Label, decimal Rate, decimal TaxableBase, decimal TaxAmount);
public sealed record OfflineReceiptSnapshotBenefit(string PromotionName, decimal DiscountAmount);
public sealed record OfflineReceiptSnapshotPayment(string Label, decimal Amount, decimal ChangeGiven);
/// <summary>
/// Totals are plain stored fields, never derived from the tax, benefit or payment records here, so
/// the capturing code must keep them consistent.
/// </summary>
public sealed record OfflineReceiptSnapshotTotals(
    decimal SubtotalNet, decimal DiscountNet,
    decimal SubTotal, decimal TotalDiscount, decimal TaxableBase, decimal BaseExempt,
    decimal TotalTax, decimal Total, decimal TotalPaid, decimal ChangeAmount);
