/*
 * Payload of the dispatched notification, naming the operation.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class DispatchedParams
{
    public string Operation { get; set; } = string.Empty;
}
