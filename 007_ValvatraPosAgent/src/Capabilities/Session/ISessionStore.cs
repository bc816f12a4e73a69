namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Cola local de aperturas y cierres de caja pendientes de drenar. El identificador local de sesión es
/// la clave lógica.
/// </summary>
public interface ISessionStore
{
    /// <summary>Guarda la apertura si no existe; devuelve la guardada o la ya existente.</summary>
    LocalSession InsertOrGetOpen(string localSessionId, Guid openClientReference, string openPayloadJson,
        DateTime nowUtc);

    /// <summary>Adopta una apertura ya confirmada por el servidor.</summary>
    LocalSession AdoptConfirmedOpen(string localSessionId, Guid openClientReference, long cashSessionId,
        string snapshotJson, DateTime nowUtc);

    /// <summary>Retira una sesión sustituida.</summary>
    void RetireSuperseded(string localSessionId, DateTime nowUtc);

    /// <summary>
    /// Looks up by localSessionId, the logical key of the queue. Returns null when no session has
    /// that id.
    /// </summary>
    LocalSession? Get(string localSessionId);

    /// <summary>La que sigue abierta. A lo sumo una.</summary>
    LocalSession? GetActive();

    /// <summary>Registra el cierre de la sesión.</summary>
    LocalSession RegisterClose(string localSessionId, Guid closeClientReference, string closePayloadJson,
        DateTime nowUtc);

    /// <summary>La apertura llegó al servidor: fija su identificador de sesión de caja.</summary>
    void MarkOpenDrained(string localSessionId, long cashSessionId, DateTime nowUtc);

    /// <summary>
    /// Counterpart of MarkOpenDrained for the close. Unlike the opening, no server identifier is
    /// stored here.
    /// </summary>
    void MarkCloseDrained(string localSessionId, DateTime nowUtc);

    /// <summary>Cuenta un intento fallido transitorio y guarda su motivo.</summary>
    void MarkAttempt(string localSessionId, string? error);

    /// <summary>La pasa a DeadLetter, guarda el motivo y cuenta el intento.</summary>
    void MarkDeadLettered(string localSessionId, string error, DateTime nowUtc);

    /// <summary>
    /// Openings still waiting to be sent. The session drain walks the queue in order, so a
    /// session's opening goes out before its close. Listing closes separately through
    /// GetDrainableCloses keeps the two steps apart.
    /// </summary>
    IReadOnlyList<LocalSession> GetPendingOpens();

    /// <summary>Cierres listos para drenar.</summary>
    IReadOnlyList<LocalSession> GetDrainableCloses();

    /// <summary>Cuenta las sesiones listas para drenar.</summary>
    int CountDrainable();

    /// <summary>Cuenta las sesiones en DeadLetter.</summary>
    int CountDeadLetter();

    /// <summary>Sesiones en DeadLetter.</summary>
    IReadOnlyList<LocalSession> GetDeadLettered();

    /// <summary>Sesiones aún no drenadas.</summary>
    IReadOnlyList<LocalSession> GetPending();
}
