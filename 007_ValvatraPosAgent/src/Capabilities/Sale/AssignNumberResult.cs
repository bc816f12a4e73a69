/*
 * Immutable result pairing a client reference with an optional document number, access key,
 * register id and state string.
 */
namespace Valvatra.Pos.Agent.Capabilities.Sale;

public sealed record AssignNumberResult(string ClientReference, string? DocumentNumber, string? AccessKey, long CashRegisterId, string State);
