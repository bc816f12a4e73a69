namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>Lo que se vio de un trabajo en la cola de impresión y, si aplica, por qué.</summary>
public sealed record PrintJobObservation(PrintJobOutcome Outcome, string? Detail);
