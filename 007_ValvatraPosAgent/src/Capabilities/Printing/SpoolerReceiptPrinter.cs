using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Imprime bytes crudos (ESC/POS) en la impresora resuelta como un trabajo RAW del spooler
/// de Windows (winspool.drv: OpenPrinter / StartDocPrinter / WritePrinter / EndDocPrinter),
/// bajo <see cref="PrintTimeoutGuard"/> porque <c>WritePrinter</c> no tiene plazo propio.
/// </summary>
public sealed class SpoolerReceiptPrinter : IReceiptPrinter
{
    private static readonly byte[] Initialize = [0x1B, 0x40];          // ESC @
    private static readonly byte[] AlignCenter = [0x1B, 0x61, 0x01];   // ESC a 1
    private static readonly byte[] AlignLeft = [0x1B, 0x61, 0x00];     // ESC a 0
    private static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];        // ESC E 1
    private static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];       // ESC E 0
    private static readonly byte[] DoubleSize = [0x1D, 0x21, 0x11];    // GS ! 0x11
    private static readonly byte[] NormalSize = [0x1D, 0x21, 0x00];    // GS ! 0
    private static readonly byte[] FeedAndCut = [0x1B, 0x64, 0x04, 0x1D, 0x56, 0x42, 0x00]; // ESC d 4, GS V 66 0

    private readonly IPrinterResolver _resolver;
    private readonly TimeSpan _timeout;
    private readonly ILogger<SpoolerReceiptPrinter> _logger;

    public SpoolerReceiptPrinter(IPrinterResolver resolver, TimeSpan timeout, ILogger<SpoolerReceiptPrinter> logger)
    {
        _resolver = resolver;
        _timeout = timeout;
        _logger = logger;
    }

    /// <summary>
    /// Off Windows, both properties answer without consulting the resolver.
    /// </summary>
    public bool IsAvailable => OperatingSystem.IsWindows() && _resolver.Resolve().IsUsable;

    public string? ResolvedPrinterName => OperatingSystem.IsWindows() ? _resolver.Resolve().Name : null;

    public async Task PrintPayloadAsync(ReadOnlyMemory<byte> payload, string documentName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Same order as the image printer: a missing printer reports the same way on any platform.
        var printer = _resolver.Resolve().Name
            ?? throw new InvalidOperationException("No hay una impresora disponible.");
        // Guards WriteRaw, which is marked Windows-only.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La impresión RAW solo está soportada en Windows.");

        // Copied into an array before the guard runs the write, so the write uses its own buffer
        // rather than the caller's memory.
        var bytes = payload.ToArray();
        await PrintTimeoutGuard.RunAsync(() => WriteRaw(printer, documentName, bytes), printer, _timeout, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("printing: {Bytes} bytes RAW enviados a '{Printer}' como '{Document}'.", bytes.Length, printer, documentName);
    }

    /// <summary>
    /// Hoja de prueba ESC/POS del self-test: el código de desafío en grande, la impresora y la
    /// hora local. Texto en ASCII (lo que no lo es sale como '?'), que toda ticketera entiende.
    /// </summary>
    public static byte[] BuildTestPage(string challengeCode, string printerName, DateTime localTime)
    {
        var page = new List<byte>(256);
        void Bytes(byte[] b) => page.AddRange(b);
        // Every line ends with a bare "\n" (line feed).
        void Line(string text) => page.AddRange(Encoding.ASCII.GetBytes(text + "\n"));

        Bytes(Initialize);
        Bytes(AlignCenter);
        Bytes(BoldOn);
        Line("PRUEBA DE IMPRESION");
        Bytes(BoldOff);
        Line("VALVATRA POS");
        Line("--------------------------------");
        Bytes(AlignLeft);
        Line("Impresora: " + printerName);
        Line("Fecha: " + localTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        Bytes(AlignCenter);
        Line("");
        Line("CODIGO");
        Bytes(DoubleSize);
        // The code is printed at double width and height; size then returns to normal for the rest
        // of the page.
        Line(challengeCode);
        Bytes(NormalSize);
        Line("");
        Line("Ingrese este codigo en el POS");
        Bytes(FeedAndCut);
        return page.ToArray();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void WriteRaw(string printerName, string documentName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la impresora '{printerName}'.");
        }

        // Nested finally blocks: EndDocPrinter runs whenever StartDocPrinter succeeded, and
        // ClosePrinter whenever OpenPrinter did, even if a write throws.
        try
        {
            // "RAW" makes the spooler pass the bytes to the printer unchanged, so the ESC/POS
            // commands reach the device without driver rendering.
            var doc = new DocInfo1 { DocName = documentName, OutputFile = null, Datatype = "RAW" };
            // Returns the job id; 0 means failure, with the reason in the last Win32 error.
            if (StartDocPrinter(handle, 1, ref doc) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"La impresora '{printerName}' no aceptó el trabajo.");
            }

            try
            {
                StartPagePrinter(handle);
                // WritePrinter takes an unmanaged pointer. The buffer is freed right after the
                // write, whether it succeeds or not.
                var unmanaged = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
                    // A short write also counts as failure; the whole payload must go in one call.
                    if (!WritePrinter(handle, unmanaged, bytes.Length, out var written) || written != bytes.Length)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo escribir el trabajo en '{printerName}'.");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(unmanaged);
                }

                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// SetLastError = true is what lets Marshal.GetLastWin32Error report why these calls failed.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr printerDefaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr bytes, int count, out int written);

    /// <summary>DOC_INFO_1: document name, output file (null = the port), data type.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        /// <summary>
        /// Field order and LPWStr marshalling must match the DOC_INFO_1 layout.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? DocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Datatype;
    }
}
