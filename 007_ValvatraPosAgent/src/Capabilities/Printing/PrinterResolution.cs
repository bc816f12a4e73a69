namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Resultado de resolver qué impresora usar para un trabajo. Puede no haber ninguna
/// usable: en ese caso `Name` es null y `Printable` false, y `Reason` explica por qué
/// — ese texto es el que ve el usuario al imprimir, no un detalle técnico.
/// </summary>
public sealed record PrinterResolution(
    string? Name,
    PrinterSource Source,
    PrinterKind Kind,
    bool Printable,
    string Reason)
{
    /// <summary>
    /// Kind is filled only to complete the record. With Name null, IsUsable is false whatever the
    /// other fields say.
    /// </summary>
    public static PrinterResolution None(string reason) =>
        new(null, PrinterSource.None, PrinterKind.PageImage, Printable: false, Reason: reason);

    public bool IsUsable => Name is not null && Printable;
}
