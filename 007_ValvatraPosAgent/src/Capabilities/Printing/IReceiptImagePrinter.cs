namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Puerto de impresión de imágenes de página (PNG) en la impresora de tickets. No sustituye
/// <see cref="IReceiptPrinter"/>: es la puerta de la ruta de imagen por página.
/// </summary>
public interface IReceiptImagePrinter
{
    /// <summary>
    /// True solo en Windows.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Impresora de tickets resuelta; null si no la hay.</summary>
    string? ResolvedPrinterName { get; }

    /// <summary>
    /// Imprime las páginas, en el orden que vienen, como un único trabajo de spooler.
    /// </summary>
    Task PrintImagesAsync(IReadOnlyList<byte[]> pngPages, string documentName, CancellationToken cancellationToken);
}
