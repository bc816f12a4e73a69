/*
 * Health reply carrying the protocol version, mode, component version and whether the library
 * loaded.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class HealthResult
{
    public int ProtocolVersion { get; set; }

    public bool ComponentLoaded { get; set; }

    public string Mode { get; set; } = string.Empty;

    public string ComponentVersion { get; set; } = string.Empty;
}
