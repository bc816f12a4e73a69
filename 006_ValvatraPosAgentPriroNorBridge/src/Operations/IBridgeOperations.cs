/*
 * Lists the operations the bridge serves, real or simulated. Each async one takes a callback to
 * invoke once the operation crosses its point of no return.
 */
using Valvatra.Pos.Agent.PriroNorBridge.Contract;

namespace Valvatra.Pos.Agent.PriroNorBridge.Operations;

internal interface IBridgeOperations
{
    HealthResult Health();
    Task<TransactionResult> ChargeAsync(ChargeParams parameters, Func<Task> dispatched);
    Task<TransactionResult> VoidAsync(VoidParams parameters, Func<Task> dispatched);
    Task<TransactionResult> BatchCloseAsync(Func<Task> dispatched);
}
