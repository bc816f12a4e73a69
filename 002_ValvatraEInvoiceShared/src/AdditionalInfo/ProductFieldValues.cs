using System.Globalization;

namespace Valvatra.EInvoice.Shared.AdditionalInfo;

/// <summary>
/// Product data per SKU: the inputs of the PRODUCT_FIELD additional-info sources.
/// </summary>
public sealed record ProductFieldValues(
    string Sku,
    string Description,
    string ShortDescription,
    decimal Weight,
    string EanCode,
    string Collection)
{
    /// <summary>Resolves a product field source code to this product's value; unknown codes yield null.</summary>
    public string? Resolve(string fieldCode) => fieldCode switch
    {
        "Sku" => Sku,
        "Description" => Description,
        "ShortDescription" => ShortDescription,
        "Weight" => Weight.ToString("0.####", CultureInfo.InvariantCulture),
        "EanCode" => EanCode,
        "Collection" => Collection,
        _ => null
    };
}
