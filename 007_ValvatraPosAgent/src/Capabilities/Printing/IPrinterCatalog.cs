namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// El catálogo de impresoras del sistema, en su forma clásica (<c>EnumPrinters</c>).
/// </summary>
public interface IPrinterCatalog
{
    /// <summary>True solo en Windows (<c>winspool.drv</c>).</summary>
    bool IsSupported { get; }

    /// <summary>Lista las impresoras locales.</summary>
    IReadOnlyList<PrinterInfo> List();
}
