/*
 * Holds the protocol version reported by health replies, plus the custom JSON-RPC error codes the
 * bridge returns.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public static class BridgeProtocol
{
    public const int Version = 1;
}

/// <summary>Códigos de error personalizados del puente.</summary>
public static class BridgeErrors
{
    public const int NotSent = -32001;
    public const int Uncertain = -32002;
    public const int Busy = -32003;
    public const int ComponentInvalid = -32004;
    public const int InvalidRequest = -32602;
}
