namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Plazo duro sobre una llamada que no expone timeout propio.
///
/// <para>La escritura sobre el spooler (<c>WritePrinter</c> de winspool.drv) NO tiene
/// timeout: acepta bytes hasta que el driver los consuma, y si la impresora deja de
/// aceptar lo hace para siempre. Sin este guard, un destino interactivo (una impresora
/// virtual como Microsoft Print to PDF esperando que escriban la ruta del archivo),
/// un driver trabado o una USB sin respuesta colgarían el hilo en espera indefinida.</para>
///
/// <para>El trabajo sigue corriendo en su hilo al vencer el plazo, así que el guard
/// OBSERVA su excepción cuando termine, para que no quede una tarea fallida sin
/// observar.</para>
/// </summary>
public static class PrintTimeoutGuard
{
    /// <summary>
    /// Plazo por defecto. Holgado a propósito: una hoja térmica son centímetros de
    /// salida casi instantánea, y una ticketera de red lenta no llega ni cerca de
    /// esto. Quien imprime a un destino interactivo (PDF) sí perdería un plazo
    /// demasiado holgado, pero a esos el usuario los ve en pantalla y actúa.
    /// </summary>
    public const int DefaultTimeoutSeconds = 45;

    /// <param name="cancellationToken">Aborta la ESPERA (p. ej. si la conexión cayó);
    /// el trabajo en sí no tiene con qué detenerse, así que sigue hasta terminar.</param>
    public static async Task RunAsync(Action print, string printerName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A request cancelled beforehand never starts a print.
        cancellationToken.ThrowIfCancellationRequested();

        // LongRunning gives the blocking write its own thread instead of a pool thread.
        // CancellationToken.None means the work is never skipped once scheduled.
        var work = Task.Factory.StartNew(
            print, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // WhenAny does not throw. A cancelled token completes the delay, which then "wins" and
        // leads into the timeout branch below.
        var winner = await Task.WhenAny(work, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);

        if (ReferenceEquals(winner, work))
        {
            // Awaiting the finished work rethrows any exception from the print action.
            await work.ConfigureAwait(false);
            return;
        }

        // Vencido: observarlo AHORA (cuando termine, falle o no) para que su
        // excepción no quede sin observar. Si se cancela la espera por desconexión,
        // el trabajo sigue en su hilo y se observa igual a su fin.
        _ = work.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // This check tells cancellation apart from a real timeout. A cancelled wait throws
        // OperationCanceledException instead of the timeout error.
        cancellationToken.ThrowIfCancellationRequested();

        // The seconds are shown with no decimals, so a 45-second timeout reads "45".
        throw new CapabilityException(
            "printing.print_timeout",
            $"La impresora '{printerName}' aceptó el trabajo pero no lo completó en {timeout.TotalSeconds:0} segundos. " +
            "Verifique que no esté esperando una respuesta en pantalla (por ejemplo, un destino que pide guardar un archivo).");
    }
}
