namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>Static readiness inference.</summary>
public static class PrinterAptitude
{
    /// <remarks>
    /// The agent runs as a service without a desktop, so a port that prompts for a file path
    /// (<c>FILE:</c>, <c>PORTPROMPT:</c>) or discards output (<c>NUL:</c>) is unusable even though
    /// the queue may report it is ready.
    /// </remarks>
    private static readonly string[] BlockedPorts = ["PORTPROMPT:", "FILE:", "NUL:"];

    /// <summary>
    /// Matched as lowercase substrings, so any driver name containing "fax" counts as virtual.
    /// </summary>
    private static readonly string[] VirtualDriverMarkers =
        ["print to pdf", "imprimir a pdf", "xps document writer", "escritor de documentos xps",
         "onenote", "fax", "pdfcreator", "cutepdf"];
    private static readonly string[] TextOnlyDriverMarkers =
        ["generic / text only", "generic/text only", "solo texto", "text only"];

    /// <summary>
    /// True when a queue can never print regardless of its state: a blocked port
    /// (<c>FILE:</c>/<c>NUL:</c>/<c>PORTPROMPT:</c>) or a virtual driver such as Microsoft Print to PDF.
    /// </summary>
    public static bool IsStructurallyUnusable(string driver, string port)
        => MatchesPort(port) || MatchesMarker(driver, VirtualDriverMarkers);

    /// <summary>
    /// Checks run in order: port, then virtual driver, then queue state. Only the first failing
    /// check's reason is returned.
    /// </summary>
    public static (bool Printable, string? Reason) Evaluate(string driver, string port, PrinterQueueState queue)
    {
        if (MatchesPort(port))
            return (false, $"El puerto '{port}' pide una ruta de archivo por pantalla y el agente corre como servicio, sin escritorio donde responder ese diálogo.");
        if (MatchesMarker(driver, VirtualDriverMarkers))
            return (false, $"'{driver}' es un destino virtual: genera archivos, no imprime en papel.");
        return queue switch
        {
            PrinterQueueState.Offline => (false, "La impresora está fuera de línea. Verifique que esté encendida y conectada."),
            PrinterQueueState.Paused => (false, "La cola de impresión está en pausa. Reanúdela desde Windows."),
            PrinterQueueState.PaperOut => (false, "La impresora no tiene papel."),
            PrinterQueueState.Error => (false, "La impresora reporta un error. Revise el equipo."),
            _ => (true, null)
        };
    }

    /// <summary>
    /// Text-only drivers are treated as ThermalRaw, and every other driver, including a blank name,
    /// as PageImage.
    /// </summary>
    public static PrinterKind InferKind(string driver)
        => MatchesMarker(driver, TextOnlyDriverMarkers) ? PrinterKind.ThermalRaw : PrinterKind.PageImage;

    /// <summary>
    /// Precedence is offline, error, paper out, paused. A queue that is both paused and out of
    /// paper reports PaperOut.
    /// </summary>
    public static PrinterQueueState QueueStateFrom(
        bool workOffline, bool offline, bool paused, bool error, bool paperOut)
    {
        if (workOffline || offline) return PrinterQueueState.Offline;
        if (error) return PrinterQueueState.Error;
        if (paperOut) return PrinterQueueState.PaperOut;
        if (paused) return PrinterQueueState.Paused;
        return PrinterQueueState.Ok;
    }

    /// <summary>
    /// Whole-name match after trimming, ignoring case. " file: " is blocked but "FILE:1" is not.
    /// </summary>
    private static bool MatchesPort(string port)
        => !string.IsNullOrWhiteSpace(port)
           && BlockedPorts.Any(p => port.Trim().Equals(p, StringComparison.OrdinalIgnoreCase));

    private static bool MatchesMarker(string value, string[] markers)
    {
        // A null or blank value never matches any marker.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var lowered = value.ToLowerInvariant();
        return markers.Any(marker => lowered.Contains(marker, StringComparison.Ordinal));
    }
}
