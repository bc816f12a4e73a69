namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Códigos de error de la pila de impresión.
/// </summary>
public static class PrintingErrors
{
    /// <summary>Ninguna impresora resuelve.</summary>
    public const string NoPrinter = "printing.no_printer";
    /// <summary>El mandato de impresión venía mal construido (contenido o ajustes fuera de rango).</summary>
    public const string InvalidRequest = "printing.invalid_request";
    /// <summary>Contrato desconocido.</summary>
    public const string UnsupportedContract = "printing.unsupported_contract";
    /// <summary>Tipo de documento desconocido.</summary>
    public const string UnknownDocumentType = "printing.unknown_document_type";
    /// <summary>Se agotó el tiempo de espera de la impresión.</summary>
    public const string PrintTimeout = "printing.print_timeout";
    /// <summary>
    /// These codes have no summary but keep the shared printing. prefix. Consumers get the exact
    /// string, so a published value should not change.
    /// </summary>
    public const string UnknownPrinter = "printing.unknown_printer";
    public const string UnusablePrinter = "printing.unusable_printer";
    public const string StaleChallenge = "printing.stale_challenge";
}
