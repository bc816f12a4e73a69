using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>Cómo lanzar el satélite: el programa (el exe, o el lanzador que lo corre) y sus
/// argumentos; o el motivo por el que no se puede.</summary>
public sealed record BridgeLaunch(ProcessStartInfo? Start, string? Problem);

/// <summary>
/// Aloja un proceso del puente (006): lo lanza con lo que preparó el localizador, habla su
/// JSON-RPC 2.0 (una línea JSON por mensaje, stdin/stdout), observa la notificación
/// <c>dispatched</c> y traduce cada desenlace a <see cref="BridgeCallOutcome"/>. Una llamada a la
/// vez. Si el proceso termina o se cuelga, se relanza con las esperas configuradas; al
/// desecharlo se le pide <c>shutdown</c>.
/// </summary>
public sealed class BridgeHost : IAsyncDisposable
{
    /// <summary>Tiempo que se concede una vez para lanzar el proceso y recibir su health.</summary>
    public static TimeSpan StartupAllowance { get; } = TimeSpan.FromSeconds(30);

    /// <summary>Texto que el adaptador compara para saber que el componente fue rechazado.</summary>
    public const string ComponentRejectedMessage =
        "El componente oficial de Prironor 1.7.1 no está instalado o fue modificado. Reinstale el agente.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _name;
    private readonly Func<BridgeLaunch> _prepare;
    private readonly int[] _restartDelaysSeconds;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _oneCall = new(1, 1);
    private readonly object _sync = new();

    private Process? _process;
    private TaskCompletionSource<JsonObject?>? _pending;
    private long _pendingId;
    private long _nextId;
    private volatile bool _dispatched;
    private int _failures;
    private DateTime _notBeforeUtc = DateTime.MinValue;
    private Task? _warming;
    private bool _disposed;

    public BridgeHost(string name, bool simulated, Func<BridgeLaunch> prepare, int[] restartDelaysSeconds, ILogger logger)
    {
        _name = name;
        Simulated = simulated;
        _prepare = prepare;
        // Null or empty delays fall back to the default schedule, so ScheduleRestart always has at
        // least one entry.
        _restartDelaysSeconds = restartDelaysSeconds is { Length: > 0 } ? restartDelaysSeconds : [1, 2, 5, 10, 30];
        _logger = logger;
    }

    public bool Simulated { get; }

    /// <summary>La última falla del proceso o del componente; null mientras todo va bien.</summary>
    public string? LastFailure { get; private set; }

    /// <summary>Arranca el proceso en segundo plano (si no corre) y pide su health.</summary>
    public void Warm()
    {
        lock (_sync)
        {
            // Skips when disposing, when a warm-up is still running, or when the process is
            // already alive.
            if (_disposed || _warming is { IsCompleted: false } || IsRunning) return;
            _warming = Task.Run(async () =>
            {
                // Non-blocking: if a call already holds the slot, that call starts the process
                // itself, so the warm-up just gives up.
                if (!await _oneCall.WaitAsync(0)) return;
                try
                {
                    await EnsureStartedAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[PRIRONOR-BRIDGE] {Name}: no se pudo precalentar el puente.", _name);
                }
                finally
                {
                    _oneCall.Release();
                }
            });
        }
    }

    private bool IsRunning => _process is { HasExited: false };

    public async Task<BridgeCallOutcome> CallAsync(string method, object? parameters, TimeSpan timeout, CancellationToken cancellationToken)
    {
        await _oneCall.WaitAsync(cancellationToken);
        try
        {
            var problem = await EnsureStartedAsync(cancellationToken);
            if (problem is not null)
            {
                return new BridgeCallOutcome(BridgeCallStatus.NotSent, null, problem);
            }

            var (response, timedOut) = await SendAsync(method, parameters, timeout, cancellationToken);
            // Read once, right after the reply or the timeout, so every branch below decides on
            // one snapshot of the flag the reader task sets.
            var dispatched = _dispatched;
            if (response is null)
            {
                // Sin respuesta: el proceso se colgó o terminó. Se reinicia y decide si la
                // operación llegó a emitirse.
                var detail = timedOut ? "El puente no respondió a tiempo." : "El puente terminó durante la operación.";
                LastFailure = detail;
                Stop(kill: true);
                ScheduleRestart();
                // A dispatched notification means the operation may already be on the terminal, so
                // a lost reply is reported as Uncertain, not NotSent.
                return dispatched
                    ? new BridgeCallOutcome(BridgeCallStatus.Uncertain, null, detail, TimedOut: timedOut)
                    : new BridgeCallOutcome(BridgeCallStatus.NotSent, null, detail);
            }

            if (response["error"] is JsonObject error)
            {
                var code = error["code"]?.GetValue<int>() ?? 0;
                var message = error["message"]?.GetValue<string>() ?? "Error del puente.";
                _logger.LogWarning("[PRIRONOR-BRIDGE] {Name} {Method}: error {Code} {Message}", _name, method, code, message);
                switch (code)
                {
                    case PriroNorBridgeContract.Errors.NotSent:
                    case PriroNorBridgeContract.Errors.InvalidRequest:
                        return new BridgeCallOutcome(BridgeCallStatus.NotSent, null, message);
                    case PriroNorBridgeContract.Errors.Busy:
                        return new BridgeCallOutcome(BridgeCallStatus.Busy, null, message);
                    case PriroNorBridgeContract.Errors.ComponentInvalid:
                        LastFailure = ComponentRejectedMessage;
                        return new BridgeCallOutcome(BridgeCallStatus.NotSent, null, ComponentRejectedMessage);
                    case PriroNorBridgeContract.Errors.Uncertain:
                        return new BridgeCallOutcome(BridgeCallStatus.Uncertain, null, message);
                    default:
                        // Codes outside the contract fall back on the dispatched notification to
                        // choose between Uncertain and NotSent.
                        return new BridgeCallOutcome(dispatched ? BridgeCallStatus.Uncertain : BridgeCallStatus.NotSent, null, message);
                }
            }

            LastFailure = null;
            // A reply without "result" still counts as Completed, with a null result.
            var result = response["result"]?.Deserialize<BridgeTransactionResult>(Json);
            return new BridgeCallOutcome(BridgeCallStatus.Completed, result, null);
        }
        finally
        {
            _oneCall.Release();
        }
    }

    /// <summary>Lanza el proceso si no corre y confirma que responde; devuelve el motivo si no.</summary>
    private async Task<string?> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        // The caller must hold _oneCall. Returns null when the process runs and has answered
        // health; otherwise it returns the reason.
        if (IsRunning) return null;
        if (_disposed) return "El puente se está cerrando.";
        // Inside the backoff window no launch is tried; the caller gets the last failure text.
        if (DateTime.UtcNow < _notBeforeUtc)
        {
            return LastFailure ?? "El puente se está reiniciando; intente en unos segundos.";
        }

        var launch = _prepare();
        if (launch.Start is null)
        {
            LastFailure = launch.Problem;
            ScheduleRestart();
            return launch.Problem;
        }

        // SendAsync writes to stdin and the readers consume stdout and stderr, so all three must
        // be redirected; redirection requires UseShellExecute false.
        launch.Start.RedirectStandardInput = true;
        launch.Start.RedirectStandardOutput = true;
        launch.Start.RedirectStandardError = true;
        launch.Start.UseShellExecute = false;
        launch.Start.StandardOutputEncoding = System.Text.Encoding.UTF8;
        Process process;
        try
        {
            process = Process.Start(launch.Start) ?? throw new InvalidOperationException("Process.Start devolvió null.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PRIRONOR-BRIDGE] {Name}: no se pudo lanzar {File}.", _name, launch.Start.FileName);
            LastFailure = "No se pudo iniciar el satélite de Prironor en esta caja.";
            ScheduleRestart();
            return LastFailure;
        }

        _process = process;
        _ = Task.Run(() => ReadOutputAsync(process));
        _ = Task.Run(() => ReadDiaryAsync(process));

        var (health, _) = await SendAsync(PriroNorBridgeContract.Methods.Health, null, StartupAllowance, cancellationToken);
        if (health?["result"] is not JsonObject healthResult)
        {
            var exited = process.HasExited ? $" (código {process.ExitCode})" : string.Empty;
            _logger.LogError("[PRIRONOR-BRIDGE] {Name}: el puente no respondió al health{Exit}.", _name, exited);
            LastFailure = "El satélite de Prironor no arrancó en esta caja.";
            Stop(kill: true);
            ScheduleRestart();
            return LastFailure;
        }

        var loaded = healthResult["componentLoaded"]?.GetValue<bool>() ?? false;
        _logger.LogInformation("[PRIRONOR-BRIDGE] {Name}: puente listo ({Mode}, componente {Loaded}).",
            _name, healthResult["mode"]?.GetValue<string>(), loaded ? "cargado" : "sin cargar");
        // A real (not simulated) bridge whose component did not load still counts as started; the
        // rejection is reported only through LastFailure.
        LastFailure = !Simulated && !loaded ? ComponentRejectedMessage : null;
        _failures = 0;
        return null;
    }

    private void ScheduleRestart()
    {
        // The index stops at the last entry. With the default [1, 2, 5, 10, 30], the first failure
        // waits 1 s, the second 2 s, and the sixth and later 30 s. _failures goes back to 0 only
        // after a health reply.
        var delay = _restartDelaysSeconds[Math.Min(_failures, _restartDelaysSeconds.Length - 1)];
        _failures++;
        _notBeforeUtc = DateTime.UtcNow.AddSeconds(delay);
    }

    /// <summary>Escribe una petición y espera su respuesta (null si no llegó).</summary>
    private async Task<(JsonObject? Response, bool TimedOut)> SendAsync(string method, object? parameters, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var process = _process;
        // With no live process the result reads as "ended" to CallAsync, not as a timeout.
        if (process is null || process.HasExited) return (null, false);

        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so the reader's TrySetResult, made under _sync, does
        // not resume this caller on the reader task.
        var pending = new TaskCompletionSource<JsonObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            _pending = pending;
            _pendingId = id;
            // Cleared for each request so a notification from an earlier call never marks this one
            // as dispatched.
            _dispatched = false;
        }

        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters is not null)
        {
            request["params"] = JsonSerializer.SerializeToNode(parameters, parameters.GetType(), Json);
        }

        try
        {
            await process.StandardInput.WriteLineAsync(request.ToJsonString());
            await process.StandardInput.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return (null, false);
        }

        var finished = await Task.WhenAny(pending.Task, Task.Delay(timeout, cancellationToken));
        lock (_sync)
        {
            _pending = null;
        }

        // A timeout gives TimedOut true. A cancelled token also ends the wait, but with TimedOut
        // false, which CallAsync reports as the bridge having ended.
        return finished == pending.Task ? (await pending.Task, false) : (null, !cancellationToken.IsCancellationRequested);
    }

    private async Task ReadOutputAsync(Process process)
    {
        try
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    _logger.LogWarning("[PRIRONOR-BRIDGE] {Name}: línea ilegible del puente.", _name);
                    continue;
                }

                if (message is null) continue;
                if (message["method"]?.GetValue<string>() == PriroNorBridgeContract.Methods.Dispatched)
                {
                    _dispatched = true;
                    continue;
                }

                lock (_sync)
                {
                    // Only the reply whose id matches the current request completes it. A late
                    // reply to a timed-out call finds another id, or no pending call, and is
                    // dropped.
                    if (_pending is not null && message["id"] is JsonValue idValue
                        && idValue.TryGetValue<long>(out var id) && id == _pendingId)
                    {
                        _pending.TrySetResult(message);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }

        lock (_sync)
        {
            // El proceso terminó: la llamada en curso no tendrá respuesta.
            _pending?.TrySetResult(null);
        }
    }

    private async Task ReadDiaryAsync(Process process)
    {
        try
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync()) is not null)
            {
                _logger.LogDebug("[PRIRONOR-BRIDGE] {Name}: {Line}", _name, line);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private void Stop(bool kill)
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            // The whole tree is killed because the launched program may be a launcher that runs
            // the satellite as a child.
            if (kill && !process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }

        process.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Waits for any call in flight. _disposed, set first, already stops Warm and any new
        // launch.
        await _oneCall.WaitAsync();
        try
        {
            var process = _process;
            if (process is { HasExited: false })
            {
                // Asks for shutdown first, then gives the process up to 3 s to exit; Stop kills it
                // only if it is still alive.
                await SendAsync(PriroNorBridgeContract.Methods.Shutdown, null, TimeSpan.FromSeconds(3), CancellationToken.None);
                using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    await process.WaitForExitAsync(exit.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }

            Stop(kill: true);
        }
        finally
        {
            _oneCall.Release();
        }
    }
}
