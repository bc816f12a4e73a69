/*
 * Holds one sale's receipt pieces, each a document type with its model, plus shared render
 * options.
 */
namespace Valvatra.Sales.Reports.Composition;

public sealed record ReceiptBundlePiece(string DocumentType, object Model);

public sealed record SalePrintBundle(
    IReadOnlyList<ReceiptBundlePiece> Pieces,
    ReceiptRenderOptions Options)
{
    public string DocumentNumber { get; init; } = string.Empty;
}
