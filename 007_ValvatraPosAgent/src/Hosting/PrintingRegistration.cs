using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.Printing;
using Valvatra.Pos.Agent.Data;
using Valvatra.Sales.Reports;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// Printing: the Windows printer catalog and resolver, the raw (ESC/POS) and page-image printers,
/// the spooler watcher, the self-test, 001's renderer and the capability. Off Windows the catalog
/// is unsupported, so every print reports that printing is Windows only.
/// </summary>
public static class PrintingRegistration
{
    public static IServiceCollection AddPrinting(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        // Both printers use the fixed default timeout. Only the spooler wait is configurable, and
        // it falls back to 30 seconds when Printing:SpoolerWaitSeconds is absent.
        var printTimeout = TimeSpan.FromSeconds(PrintTimeoutGuard.DefaultTimeoutSeconds);
        var spoolerWait = TimeSpan.FromSeconds(configuration.GetValue<int?>("Printing:SpoolerWaitSeconds") ?? 30);

        services.AddSingleton<ISalesReportRenderer, SalesReportRenderer>();
        services.AddSingleton<IPrinterCatalog, WindowsPrinterCatalog>();
        // Printing:PrinterName is read here and may be null. The settings store comes from another
        // registration.
        services.AddSingleton<IPrinterResolver>(sp => new PrinterResolver(
            sp.GetRequiredService<IPrinterCatalog>(),
            sp.GetRequiredService<IPrintingSettingsStore>(),
            configuration["Printing:PrinterName"],
            sp.GetRequiredService<ILogger<PrinterResolver>>(),
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IReceiptPrinter>(sp => new SpoolerReceiptPrinter(
            sp.GetRequiredService<IPrinterResolver>(), printTimeout, sp.GetRequiredService<ILogger<SpoolerReceiptPrinter>>()));
        services.AddSingleton<IReceiptImagePrinter>(sp => new GdiImageReceiptPrinter(
            sp.GetRequiredService<IPrinterResolver>(), printTimeout, sp.GetRequiredService<ILogger<GdiImageReceiptPrinter>>()));
        services.AddSingleton<IPrintJobWatcher, WindowsPrintJobWatcher>();
        // The self-test gets the same resolver, printer, renderer and watcher singletons that real
        // printing uses, so it runs the same path.
        services.AddSingleton(sp => new PrintingSelfTest(
            sp.GetRequiredService<IPrinterResolver>(),
            sp.GetRequiredService<IReceiptPrinter>(),
            sp.GetRequiredService<IReceiptImagePrinter>(),
            sp.GetRequiredService<ISalesReportRenderer>(),
            sp.GetRequiredService<IPrintJobWatcher>(),
            sp.GetRequiredService<IPrintingSettingsStore>(),
            sp.GetRequiredService<TimeProvider>(),
            spoolerWait,
            sp.GetRequiredService<ILogger<PrintingSelfTest>>()));
        services.AddSingleton<PrintingCapabilityModule>();
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<PrintingCapabilityModule>());
        return services;
    }
}
