using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>Envía aperturas y cierres de caja guardados localmente al servidor.</summary>
public interface ISessionDrainClient
{
    /// <summary>
    /// An opening the server already holds comes back as Success, so resending after a lost reply
    /// still advances the queue.
    /// </summary>
    Task<SessionDrainResult> DrainOpenAsync(string openPayloadJson, CancellationToken cancellationToken = default);

    /// <summary>
    /// The close names its session by client reference. A close that is already settled also
    /// returns Success.
    /// </summary>
    Task<SessionDrainResult> DrainCloseAsync(Guid sessionClientReference, string closePayloadJson,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Resultado de drenar una apertura o un cierre de caja contra el servidor.
/// </summary>
public enum SessionDrainOutcome
{
    /// <summary>Éxito, o apertura/cierre ya asentados.</summary>
    Success,

    /// <summary>Error transitorio de red: reintentar con backoff en la próxima vuelta.</summary>
    TransientFailure,

    /// <summary>Error permanente reconocido: la sesión pasa a DeadLetter.</summary>
    PermanentFailure
}
