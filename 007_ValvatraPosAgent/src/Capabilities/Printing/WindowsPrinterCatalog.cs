using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// El catálogo de impresoras locales leído del spooler de Windows (winspool.drv):
/// <c>EnumPrinters</c> nivel 2 (PRINTER_INFO_2) y <c>GetDefaultPrinter</c>. Cada cola se
/// evalúa con <see cref="PrinterAptitude"/>. Fuera de Windows no hay catálogo: lista vacía.
/// </summary>
public sealed class WindowsPrinterCatalog : IPrinterCatalog
{
    // PRINTER_ENUM_* y los bits de PRINTER_INFO_2.Status / Attributes que lee la aptitud.
    private const uint PrinterEnumLocal = 0x0002;
    private const uint PrinterEnumConnections = 0x0004;
    private const uint PrinterStatusPaused = 0x0001;
    private const uint PrinterStatusError = 0x0002;
    private const uint PrinterStatusPaperOut = 0x0010;
    private const uint PrinterStatusOffline = 0x0080;
    private const uint PrinterAttributeWorkOffline = 0x0400;

    private readonly ILogger<WindowsPrinterCatalog> _logger;

    public WindowsPrinterCatalog(ILogger<WindowsPrinterCatalog> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reports only the platform. On Windows, List can still return an empty list when enumeration
    /// fails.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    public IReadOnlyList<PrinterInfo> List()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        // Any failure from the spooler calls is logged and becomes an empty list, so List never
        // throws to its callers.
        try
        {
            return Enumerate();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "pos-agent: no se pudo enumerar las impresoras del equipo.");
            return [];
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<PrinterInfo> Enumerate()
    {
        var defaultName = DefaultPrinterName();
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;

        // First call with no buffer only asks for the size.
        EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _);
        // The result of the size call is ignored because it only fills needed. A size of zero
        // means there is nothing to list.
        if (needed <= 0) return [];

        // One block holds the PRINTER_INFO_2 array followed by the strings it points to, so it is
        // sized from the first call.
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // If this call fails, for example because the list grew after the size call and the
            // buffer is now too small, the Win32 error is thrown and List turns it into an empty
            // list.
            if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            var itemSize = Marshal.SizeOf<PrinterInfo2>();
            var printers = new List<PrinterInfo>(returned);
            for (var i = 0; i < returned; i++)
            {
                // The strings point into the buffer, so they are copied before it is freed.
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + i * itemSize);
                // A queue without a name is skipped because PrinterInfo.Name is filled with a
                // non-null name.
                if (string.IsNullOrWhiteSpace(info.PrinterName)) continue;
                printers.Add(ToPrinterInfo(info, defaultName));
            }

            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static PrinterInfo ToPrinterInfo(PrinterInfo2 info, string? defaultName)
    {
        // Null driver or port become "" only for the aptitude checks. The PrinterInfo keeps the
        // raw values.
        var driver = info.DriverName ?? "";
        var port = info.PortName ?? "";
        var queue = PrinterAptitude.QueueStateFrom(
            workOffline: (info.Attributes & PrinterAttributeWorkOffline) != 0,
            offline: (info.Status & PrinterStatusOffline) != 0,
            paused: (info.Status & PrinterStatusPaused) != 0,
            error: (info.Status & PrinterStatusError) != 0,
            paperOut: (info.Status & PrinterStatusPaperOut) != 0);
        var (printable, reason) = PrinterAptitude.Evaluate(driver, port, queue);

        return new PrinterInfo(
            Name: info.PrinterName!,
            Driver: info.DriverName,
            Port: info.PortName,
            IsDefault: string.Equals(info.PrinterName, defaultName, StringComparison.OrdinalIgnoreCase),
            Queue: queue,
            Printable: printable,
            Selectable: !PrinterAptitude.IsStructurallyUnusable(driver, port),
            Reason: reason,
            SuggestedKind: PrinterAptitude.InferKind(driver));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? DefaultPrinterName()
    {
        var size = 0;
        GetDefaultPrinter(null, ref size);
        // No default printer set: the first call reports a size of 0.
        if (size <= 0) return null;
        var name = new char[size];
        // size counts the terminating null, which is dropped. A name of 3 characters reports size
        // 4 and yields a 3-character string.
        return GetDefaultPrinter(name, ref size) ? new string(name, 0, Math.Max(0, size - 1)) : null;
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level,
        IntPtr buffer, int bufferSize, out int needed, out int returned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter([Out] char[]? buffer, ref int size);

    /// <summary>PRINTER_INFO_2, field for field.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ShareName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PortName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DriverName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Location;
        public IntPtr DevMode;
        [MarshalAs(UnmanagedType.LPWStr)] public string? SepFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrintProcessor;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Datatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }
}
