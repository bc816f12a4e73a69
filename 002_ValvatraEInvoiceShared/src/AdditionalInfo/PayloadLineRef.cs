namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>A document line as seen by the additional-info resolution: its 1-based ordinal and SKU.</summary>
public sealed record PayloadLineRef(int Ordinal, string Sku);
