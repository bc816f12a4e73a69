using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Fuente del scope efectivo del dispositivo: la empresa/punto de operación en vigor.
/// </summary>
public interface IDeviceScopeSource
{
    /// <summary>
    /// Devuelve el scope actual del dispositivo.
    /// </summary>
    Task<DeviceScope> GetCurrentScopeAsync(CancellationToken cancellationToken = default);
}
