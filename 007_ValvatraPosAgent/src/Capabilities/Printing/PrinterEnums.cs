namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Estado de salud de una cola, leído del catálogo (<c>EnumPrinters</c>).
/// </summary>
public enum PrinterQueueState
{
    /// <summary>Sana.</summary>
    Ok,
    /// <summary>Dejó de responder (cable suelto, no arrancó).</summary>
    Offline,
    /// <summary>Pausada.</summary>
    Paused,
    /// <summary>Error del spooler.</summary>
    Error,
    /// <summary>Sin papel.</summary>
    PaperOut
}

/// <summary>
/// Probable tipo de impresora de la cola.
/// </summary>
public enum PrinterKind
{
    /// <summary>Imagen por página.</summary>
    PageImage,
    /// <summary>Térmica de tickets: ESC/POS crudo.</summary>
    ThermalRaw
}

/// <summary>De dónde ha salido la impresora resuelta.</summary>
public enum PrinterSource
{
    /// <summary>Ninguna resuelve.</summary>
    None,
    /// <summary>La fijada en la configuración.</summary>
    Configured,
    /// <summary>La elegida en el diagnóstico.</summary>
    Selected,
    /// <summary>La única candidata que hay en el catálogo.</summary>
    SingleCandidate,
    /// <summary>La predeterminada de Windows.</summary>
    WindowsDefault
}
