/*
 * Prints several receipt pieces in order into one PDF. Each piece's type and model go through
 * ReceiptDocumentFactory, and the resulting document composes its pages into the shared container.
 * All pieces use the same render options.
 */
using Valvatra.Sales.Reports.Composition;
using QuestPDF.Infrastructure;

namespace Valvatra.Sales.Reports.Documents;

/// <summary>Documento que compone varias piezas de recibo una detrás de otra en un mismo PDF.</summary>
internal sealed class ReceiptBundleDocument : IDocument
{
    private readonly IReadOnlyList<ReceiptBundlePiece> _pieces;
    private readonly ReceiptRenderOptions _options;

    public ReceiptBundleDocument(IReadOnlyList<ReceiptBundlePiece> pieces, ReceiptRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        ArgumentNullException.ThrowIfNull(options);
        // An empty list is rejected at construction, so Compose always has at least one piece to
        // render.
        if (pieces.Count == 0)
            throw new ArgumentException("Un paquete de impresión necesita al menos una pieza.", nameof(pieces));

        _pieces = pieces;
        _options = options;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer container)
    {
        foreach (var piece in _pieces)
            ReceiptDocumentFactory.Create(piece.DocumentType, piece.Model, _options).Compose(container);
    }
}
