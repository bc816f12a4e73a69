using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Observa la cola de impresión de Windows vía la API del spooler (winspool.drv) buscando
/// <b>un trabajo concreto</b> por su nombre de documento.
///
/// <para>¿Buscar por documento y no por "el último que entró"? Porque la cola la comparten
/// todas las aplicaciones de la máquina: un trabajo ajeno entre medias haría que el
/// self-test confirmara el trabajo de otro. El código de desafío del documento es lo
/// que le da identidad al trabajo.</para>
/// </summary>
public sealed class WindowsPrintJobWatcher : IPrintJobWatcher
{
    // Sondeo suave: el spooler no notifica (FindNextPrinterChangeNotification) sin
    // anclar y mantener un monitor por impresora, y para una confirmación que espera
    // decenas de segundos sobra: medio segundo de latencia de detección no se nota.
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(400);

    // PRINTER_JOB_STATUS_*, los mismos que la Win32 expone. Solo se los mira para
    // NOMBRAR un atasco ("sin papel", "offline") cuando el trabajo se queda: si el
    // trabajo aparece con estado completed, eso gana aunque la impresora siga offline.
    private const uint JobStatusError = 0x0002;
    private const uint JobStatusOffline = 0x0020;
    private const uint JobStatusPaperOut = 0x0040;
    private const uint JobStatusPrinted = 0x0080;
    private const uint JobStatusDeleted = 0x0100;
    private const uint JobStatusComplete = 0x1000;
    private const uint JobStatusBlockedDevQ = 0x0200;
    private const uint JobStatusUserIntervention = 0x0400;

    private readonly ILogger<WindowsPrintJobWatcher> _logger;

    public WindowsPrintJobWatcher(ILogger<WindowsPrintJobWatcher> logger)
    {
        _logger = logger;
    }

    public async Task<PrintJobObservation> WaitForCompletionAsync(
        string printerName, string documentName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The caller reports NeverSeen as "submitted", so a non-Windows host never turns the test
        // into a failure.
        if (!OperatingSystem.IsWindows())
        {
            return new PrintJobObservation(PrintJobOutcome.NeverSeen, "La observación de la cola solo existe en Windows.");
        }

        // The deadline uses the system clock, not an injected TimeProvider. With a zero or
        // negative timeout the loop never runs and the result is NeverSeen.
        var deadline = DateTime.UtcNow + timeout;
        var everSeen = false;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            PrintJobSnapshot? job;
            try
            {
                job = FindJob(printerName, documentName);
            }
            catch (Exception ex)
            {
                // A failed query ends the wait at once as NeverSeen rather than as a fault,
                // because the job's fate is unknown.
                _logger.LogDebug(ex, "pos-agent: no se pudo consultar la cola de '{Printer}'.", printerName);
                return new PrintJobObservation(PrintJobOutcome.NeverSeen, "No se pudo consultar la cola de impresión de este equipo.");
            }

            // A job that leaves the queue before the first poll is reported as NeverSeen, not
            // LeftQueue. A printer that fails to open also lands here.
            if (job is null)
            {
                // Salió de la cola: buen indicio de impresión real.
                return everSeen
                    ? new PrintJobObservation(PrintJobOutcome.LeftQueue, Detail: null)
                    : new PrintJobObservation(PrintJobOutcome.NeverSeen,
                        "El trabajo no llegó a verse en la cola; este driver no informa el estado de sus trabajos.");
            }

            everSeen = true;

            // Completion is checked before faults. DescribeFault also returns null for completed
            // jobs, so a printed sheet is never reported as faulted.
            if (job.Completed)
            {
                return new PrintJobObservation(PrintJobOutcome.LeftQueue, Detail: null);
            }

            if (job.Faulted is { } fault)
            {
                return new PrintJobObservation(PrintJobOutcome.Faulted, fault);
            }

            // On cancellation the delay throws, ending the wait with an exception instead of an
            // observation.
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }

        return new PrintJobObservation(
            everSeen ? PrintJobOutcome.StillQueued : PrintJobOutcome.NeverSeen,
            everSeen
                ? "El trabajo se envió y sigue en la cola de impresión: la impresora puede estar ocupada o ser lenta."
                : "El trabajo no llegó a verse en la cola; este driver no informa el estado de sus trabajos.");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static PrintJobSnapshot? FindJob(string printerName, string documentName)
    {
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            // No visible (impresora borrada o renombrada): no es "perdimos de vista"
            // en el sentido del self-test, es un fallo de resolución y ya quedó atrás.
            return null;
        }

        try
        {
            // The first call, with no buffer, only asks for the required size. Level 1 means
            // JOB_INFO_1, and only the first 99 jobs from position 0 are listed, so a job further
            // back counts as not found.
            EnumJobs(handle, 0, 99, 1, IntPtr.Zero, 0, out var needed, out _);
            // A needed size of 0 means the queue is empty.
            if (needed <= 0) return null;

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // If the queue grew between the two calls, the buffer is too small, the call
                // fails, and the job counts as not found for this poll.
                if (!EnumJobs(handle, 0, 99, 1, buffer, needed, out _, out var returned) || returned == 0)
                {
                    return null;
                }

                var itemSize = Marshal.SizeOf<JobInfo1>();
                for (var i = 0; i < returned; i++)
                {
                    // The JOB_INFO_1 strings point into this buffer, so they are copied into
                    // managed strings here, before the buffer is freed.
                    var info = Marshal.PtrToStructure<JobInfo1>(buffer + i * itemSize);
                    // The match is exact and case-sensitive, and the first match wins.
                    if (string.Equals(info.Document, documentName, StringComparison.Ordinal))
                    {
                        return new PrintJobSnapshot(info.JobId, IsCompleted(info.Status), DescribeFault(info.Status));
                    }
                }

                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Either the Printed bit or the Complete bit counts as done.
    /// </summary>
    private static bool IsCompleted(uint status)
        => (status & JobStatusPrinted) != 0 || (status & JobStatusComplete) != 0;

    /// <summary>
    /// Nombra el atasco que el driver reportó, o null si el trabajo no viene de uno.
    /// Un trabajo ya impreso o completado gana sobre cualquier bandera de error: la
    /// hoja ya salió aunque la impresora quede offline después.
    /// </summary>
    private static string? DescribeFault(uint status)
    {
        // The first matching flag names the fault in this order. Status 0x0042 (Error | PaperOut)
        // gives the generic error message, while 0x1040 is complete and gives null.
        if (IsCompleted(status)) return null;
        if ((status & JobStatusError) != 0) return "El spooler reportó un error al imprimir el trabajo.";
        if ((status & JobStatusPaperOut) != 0) return "La impresora se quedó sin papel.";
        if ((status & JobStatusOffline) != 0) return "La impresora pasó a estar fuera de línea.";
        if ((status & JobStatusUserIntervention) != 0) return "La impresora requiere intervención (tapa abierta, atasco o similar).";
        if ((status & JobStatusBlockedDevQ) != 0) return "El trabajo quedó bloqueado en la cola de la impresora.";
        // A job deleted before printing counts as a fault, not as having left the queue.
        if ((status & JobStatusDeleted) != 0) return "El trabajo fue cancelado antes de imprimirse.";
        return null;
    }

    private sealed record PrintJobSnapshot(uint JobId, bool Completed, string? Faulted);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr printerDefaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level,
        IntPtr buffer, int bufferSize, out int needed, out int returned);

    /// <summary>
    /// The field order and types must match JOB_INFO_1 exactly, or every field after a mismatch is
    /// read wrongly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JobInfo1
    {
        public uint JobId;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? MachineName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UserName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Document;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Datatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? StatusText;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SystemTime Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }
}
