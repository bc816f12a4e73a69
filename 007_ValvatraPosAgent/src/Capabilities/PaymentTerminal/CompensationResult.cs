namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Resultado de una compensación: <c>Outcome</c> es skipped, needs_manual_void, batch_closed,
/// in_progress, not_sent, voided o reversed; <c>CompensationType</c> es "03" (anulación) o "04"
/// (reverso) cuando se ejecutó una.
/// </summary>
public sealed record CompensationResult(string Outcome, string? CompensationType, string Message);
