using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using Valvatra.Pos.Agent.PriroNorBridge.Contract;
using Valvatra.Pos.Agent.PriroNorBridge.Operations;

namespace Valvatra.Pos.Agent.PriroNorBridge.Rpc;

// Expone las operaciones como métodos JSON-RPC. Los mensajes viajan como líneas en stdin/out
// (NDJSON) con nombres en camelCase.
internal sealed class BridgeServer
{
    // Solo una operación a la vez: aunque el agente ya serialice, el bridge se defiende aun así.
    // Una petición de más vuelve con error.
    private readonly IBridgeOperations _operations;
    private JsonRpc _rpc = null!;
    private int _busy;
    private Task _inFlight = Task.CompletedTask;
    private readonly TaskCompletionSource<bool> _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BridgeServer(IBridgeOperations operations) => _operations = operations;

    public async Task RunAsync(Stream input, Stream output)
    {
        var handler = new NewLineDelimitedMessageHandler(output, input, new SystemTextJsonFormatter
        {
            JsonSerializerOptions = SerializerOptions
        });
        _rpc = new JsonRpc(handler);
        // DisposeOnDisconnect is false so the operations object outlives the connection; its STA
        // resources are released by Program.
        _rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { DisposeOnDisconnect = false });
        _rpc.StartListening();
        // Ends on either the peer closing the stream or an explicit shutdown call, whichever comes
        // first.
        await Task.WhenAny(_rpc.Completion, _shutdown.Task).ConfigureAwait(false);
        // On shutdown, an operation already on the PinPad is allowed to finish before closing.
        if (_shutdown.Task.IsCompleted)
            await Task.WhenAny(_rpc.Completion, Volatile.Read(ref _inFlight)).ConfigureAwait(false);
        _rpc.Dispose();
    }

    [JsonRpcMethod("health")]
    public HealthResult Health() => _operations.Health();

    [JsonRpcMethod("charge", UseSingleObjectParameterDeserialization = true)]
    public Task<TransactionResult> ChargeAsync(ChargeParams? parameters)
    {
        // La última palabra sobre los montos: el bridge se asegura de que cuadran antes de
        // tocar el PinPad.
        if (parameters?.Amount is null
            || parameters.Amount.Total <= 0
            || parameters.Amount.TaxableBase < 0
            || parameters.Amount.ZeroBase < 0
            || parameters.Amount.Tax < 0
            || parameters.Amount.TaxableBase + parameters.Amount.ZeroBase + parameters.Amount.Tax
                != parameters.Amount.Total)
        {
            throw Error(-32602, "Los montos del cobro no cuadran: la base gravada, la base 0% y el IVA "
                + "deben sumar el total.");
        }

        // Validation runs before the busy flag is taken, so a rejected request never blocks the
        // PinPad.
        return ExclusiveAsync("charge", NotifyDispatchedAsync =>
            _operations.ChargeAsync(parameters, NotifyDispatchedAsync));
    }

    [JsonRpcMethod("void", UseSingleObjectParameterDeserialization = true)]
    public Task<TransactionResult> VoidAsync(VoidParams? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters?.Reference))
            throw Error(-32602, "Falta la referencia del cobro a anular.");

        return ExclusiveAsync("void", NotifyDispatchedAsync =>
            _operations.VoidAsync(parameters, NotifyDispatchedAsync));
    }

    [JsonRpcMethod("batchClose")]
    public Task<TransactionResult> BatchCloseAsync()
        => ExclusiveAsync("batchClose", _operations.BatchCloseAsync);

    [JsonRpcMethod("shutdown")]
    public void Shutdown() => _shutdown.TrySetResult(true);

    private async Task<TransactionResult> ExclusiveAsync(
        string operation,
        Func<Func<Task>, Task<TransactionResult>> run)
    {
        // Atomic 0-to-1 swap: a second concurrent request fails at once with -32003 instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            throw Error(-32003, "El PinPad está procesando otra operación.");

        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _inFlight, done.Task);
        try
        {
            // The callback sends a "dispatched" notification; RealOperations calls it right before
            // the operation reaches the component, after the connection is up.
            return await run(() =>
                _rpc.NotifyWithParameterObjectAsync("dispatched", new DispatchedParams
                {
                    Operation = operation
                })).ConfigureAwait(false);
        }
        catch (BridgeException bridgeException)
        {
            // Lo que sale al diario va enmascarado: de una excepción del componente también
            // pueden venir datos de tarjeta.
            Console.Error.WriteLine(CardMasking.MaskFrame(
                $"[bridge] {operation}: {bridgeException.Message} " +
                $"{bridgeException.InnerException?.GetType().Name} {bridgeException.InnerException?.Message}"));
            // Only the code and message reach the client; the inner exception stays in the masked
            // diary.
            throw Error(bridgeException.Code, bridgeException.Message);
        }
        finally
        {
            // Cleared in finally so a failed or thrown operation never leaves the PinPad marked
            // busy.
            Volatile.Write(ref _busy, 0);
            done.TrySetResult(true);
        }
    }

    // Un fallo de RPC lleva su causa en .Message.
    private static LocalRpcException Error(int code, string message) => new(message)
    {
        ErrorCode = code,
        ErrorData = null
    };

    // Nombres en camelCase en el cable.
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
