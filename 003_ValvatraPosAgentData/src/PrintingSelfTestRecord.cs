using System;

namespace Valvatra.Pos.Agent.Data;

/// <summary>
/// Resultado del último test de impresión autotest.
/// <see cref="Never"/> = nunca se ha corrido.
/// </summary>
/// <param name="AtUtc">Cuándo corrió (UTC); <c>null</c> = nunca.</param>
/// <param name="Outcome">Veredicto de la prueba.</param>
/// <param name="Printer">Impresora con la que se corrió.</param>
/// <param name="Code">Código del resultado.</param>
/// <param name="Confirmed"><c>null</c> = sin confirmar.</param>
/// <param name="Detail">Mensaje de una línea, si lo hay.</param>
public sealed record PrintingSelfTestRecord(
    DateTime? AtUtc,
    string? Outcome,
    string? Printer,
    string? Code,
    bool? Confirmed,
    string? Detail)
{
    /// <summary>
    /// All fields are null. Records compare by value, so any instance with every field null equals
    /// Never.
    /// </summary>
    public static readonly PrintingSelfTestRecord Never =
        new(AtUtc: null, Outcome: null, Printer: null, Code: null, Confirmed: null, Detail: null);
}
