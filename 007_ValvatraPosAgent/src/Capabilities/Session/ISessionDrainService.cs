namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Drenaje de las aperturas y cierres de caja pendientes hacia el servidor, sobre <see
/// cref="ISessionDrainClient"/>.
/// </summary>
public interface ISessionDrainService
{
    /// <summary>Recorre la cola en orden y envía cada sesión pendiente.</summary>
    Task DrainPendingAsync(CancellationToken cancellationToken);
}
