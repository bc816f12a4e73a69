namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Drenaje de las ventas pendientes hacia el servidor, sobre <see cref="ISaleDrainClient"/>.
/// </summary>
public interface ISaleDrainService
{
    /// <summary>Recorre las ventas drenables y las envía al servidor.</summary>
    Task DrainPendingAsync(CancellationToken cancellationToken);
}
