namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Intención de una compensación: <see cref="Void"/> (la anulación atendida, 03) o <see cref="Fortuitous"/>.
/// </summary>
public enum CompensationIntent
{
    /// <summary>
    /// Passed to ICompensationService.CompensateAsync together with the charge job to compensate.
    /// </summary>
    Void,
    Fortuitous,
}
