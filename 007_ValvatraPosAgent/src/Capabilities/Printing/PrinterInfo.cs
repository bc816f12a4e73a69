namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// A locally installed Windows print queue as the agent enumerates it.
/// </summary>
/// <param name="Driver">
/// The Windows driver name (<c>Win32_Printer.DriverName</c>).
/// </param>
/// <param name="Port">
/// The Windows port name (<c>Win32_Printer.PortName</c>), e.g. <c>USB001</c> or <c>FILE:</c>.
/// </param>
/// <param name="Selectable">
/// <c>false</c> for a queue that should not be offered for selection.
/// </param>
/// <param name="Reason">
/// Why this queue would fail in operation, or <c>null</c> when <paramref name="Printable"/>.
/// </param>
public sealed record PrinterInfo(
    string Name,
    string? Driver,
    string? Port,
    bool IsDefault,
    PrinterQueueState Queue,
    bool Printable,
    bool Selectable,
    string? Reason,
    PrinterKind SuggestedKind);
