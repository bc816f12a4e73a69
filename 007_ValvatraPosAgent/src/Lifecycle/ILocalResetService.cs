/*
 * Contract for resetting the agent's local state; the outcomes cover a reset, a blocked drain or
 * unacknowledged dead letters.
 */
namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>Reinicio del estado local del agente.</summary>
public interface ILocalResetService
{
    ResetResult TryReset(IReadOnlyCollection<string>? acknowledgedDeadLetters = null);
}

public enum ResetOutcome
{
    Reset,
    DrainBlocked,
    DeadLetterUnacknowledged
}

public enum RelocationOutcome
{
    NotNeeded,
    Relocated,
    Failed
}
