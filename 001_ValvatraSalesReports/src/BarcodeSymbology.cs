/*
 * Lists the barcode symbologies a caller can choose, each with a fixed integer value.
 */
namespace Valvatra.Sales.Reports;

public enum BarcodeSymbology
{
    Ean13 = 0,
    Code128 = 1,
    Auto = 2
}
