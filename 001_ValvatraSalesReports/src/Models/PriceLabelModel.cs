namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos de una tanda de etiquetas de precio térmicas: tamaño de la etiqueta, qué campos se
/// imprimen, y los productos con su número de copias.
/// </summary>
public sealed class PriceLabelModel
{
    public decimal WidthMm { get; init; } = 50;
    public decimal HeightMm { get; init; } = 30;
    public bool ShowBrand { get; init; } = true;
    public bool ShowName { get; init; } = true;
    public bool ShowPrice { get; init; } = true;
    public bool ShowPreviousPrice { get; init; }
    public bool ShowBarcode { get; init; } = true;
    public bool ShowSku { get; init; }
    public string? CurrencySymbol { get; init; } = "$";
    public IReadOnlyList<PriceLabelItem> Labels { get; init; } = new List<PriceLabelItem>();
}

public sealed class PriceLabelItem
{
    public string? Brand { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public decimal? PreviousPrice { get; init; }
    public string? BarcodeValue { get; init; }
    public string Sku { get; init; } = string.Empty;
    public int Quantity { get; init; } = 1;
}
