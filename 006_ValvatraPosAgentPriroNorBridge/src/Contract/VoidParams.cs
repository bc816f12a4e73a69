/*
 * Void request carrying the reference of the transaction to reverse.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class VoidParams
{
    public string Reference { get; set; } = string.Empty;
}
