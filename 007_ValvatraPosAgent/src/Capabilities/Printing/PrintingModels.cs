using System.Collections.Generic;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

// Printing settings DTOs
//
// Three concerns: list (every installed printer + hints),
// current effective default (with Printable verdict + reason),
// and the last-known self-test outcome.

/// <summary>
/// One row of <c>printer.list</c>. <paramref name="Selectable"/> / <paramref name="Reason"/> /
/// <paramref name="SuggestedKind"/> are the per-row form of the printable verdict.
/// </summary>
public sealed record PrinterListItem(string? Name, string? Driver, string? Port,
    bool IsDefault, bool Printable, bool Selectable, string? Reason,
    string? SuggestedKind);

/// <summary>
/// The resolved-printer view used by both <c>printer.list</c>
/// (the <c>Resolved</c> property) and <c>printer.get</c> (the <c>Resolved</c> property).
/// </summary>
public sealed record ResolvedPrinterView(string? Name, string? Source,
    string? Kind, bool Printable, string? Reason);

/// <summary>
/// Resolved is declared non-nullable, so the effective default comes back even when Printers is
/// empty.
/// </summary>
public sealed record ListPrintersResult(
    IReadOnlyList<PrinterListItem> Printers, ResolvedPrinterView Resolved);

/// <summary>
/// Fields over the recorded self-test outcome. <paramref name="AppliesToCurrentPrinter"/>
/// false means "no test on file for the current printer".
/// </summary>
public sealed record LastSelfTestView(
    System.DateTime? At, string? Outcome, string? Printer,
    string? Code, bool? Confirmed, string? Detail,
    bool AppliesToCurrentPrinter);

/// <summary>
/// LastTest is declared non-nullable, so a missing test is signalled by AppliesToCurrentPrinter
/// being false rather than by a null view. PrinterName and Kind are nullable and sit beside
/// Resolved.
/// </summary>
public sealed record PrintingSettingsResult(
    string? PrinterName, string? Kind,
    ResolvedPrinterView Resolved, LastSelfTestView LastTest);

/// <summary>
/// The record checks neither field, so either may arrive unset.
/// </summary>
public sealed record SetPrinterRequest(string? PrinterName, string? Kind);
