using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// The token comes back as a plain string, and no expiry is exposed here.
/// </summary>
public interface IDeviceTokenService
{
    /// <summary>
    /// Devuelve un access token de dispositivo para el sync de catálogo.
    /// </summary>
    Task<string> GetAccessTokenAsync(
        CancellationToken cancellationToken = default);
}
