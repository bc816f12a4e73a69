namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>Vigila un trabajo en la cola de impresión hasta que la deja o vence el tiempo de espera.</summary>
public interface IPrintJobWatcher
{
    /// <summary>
    /// The job is identified by printer and document name. Only LeftQueue counts as success, and
    /// even then a printed page is only probable.
    /// </summary>
    Task<PrintJobObservation> WaitForCompletionAsync(string printerName, string documentName, TimeSpan timeout,
        CancellationToken cancellationToken);
}

/// <summary>
/// Motivo por el que la vigilancia del trabajo deja de esperar. <see cref="LeftQueue"/>
/// es el único éxito; el resto tienen causas distintas y no pueden aparecer agrupados.
/// </summary>
public enum PrintJobOutcome
{
    /// <summary>La cola liberó el trabajo: una página física es solo probable.</summary>
    LeftQueue = 0,

    /// <summary>El trabajo no apareció nunca en la cola.</summary>
    NeverSeen = 1,

    /// <summary>La cola lo dejó marcado con error.</summary>
    Faulted = 2,

    /// <summary>Sigue en la cola al vencer el tiempo de espera.</summary>
    StillQueued = 3
}
