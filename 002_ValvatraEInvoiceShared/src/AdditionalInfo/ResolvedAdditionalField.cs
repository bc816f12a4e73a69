/*
 * Immutable name/value pair that compares by value, as records do.
 */
namespace Valvatra.EInvoice.Shared.AdditionalInfo;

public sealed record ResolvedAdditionalField(string Nombre, string Valor);
