namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Resolución de la impresora de tickets y catálogo de impresoras locales.
/// </summary>
public interface IPrinterResolver
{
    /// <summary>Resuelve la impresora usada para imprimir.</summary>
    PrinterResolution Resolve();

    /// <summary>
    /// Lista las impresoras locales disponibles.
    /// </summary>
    IReadOnlyList<PrinterInfo> ListPrinters();
}
