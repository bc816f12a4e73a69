namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Puerto de impresión de bytes crudos ESC/POS sobre la impresora de tickets por Windows.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>True solo en Windows.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Impresora de tickets resuelta; null si no la hay.
    /// </summary>
    string? ResolvedPrinterName { get; }

    /// <summary>
    /// Envía los bytes crudos a la impresora resuelta como un trabajo RAW.
    /// <b>Sólo Windows</b> (<see cref="IsAvailable"/>).
    /// </summary>
    Task PrintPayloadAsync(ReadOnlyMemory<byte> payload, string documentName, CancellationToken cancellationToken);
}
