namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>Resultado de drenar una apertura o un cierre; CashSessionId es el que asignó el servidor a la apertura.</summary>
public sealed record SessionDrainResult(SessionDrainOutcome Outcome, long? CashSessionId = null, string? Detail = null);

/// <summary>Estado de una sesión local de caja y de su envío al servidor.</summary>
public sealed record SessionStatusResult(
    string LocalSessionId,
    string OpenClientReference,
    string State,
    long? CashSessionId,
    bool Frozen,
    int AttemptCount,
    bool DeadLettered,
    string? LastError);
