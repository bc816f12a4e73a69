/*
 * Runs each bridge operation against the card-terminal component, sending every component call to
 * the StaWorker thread through InvokeAsync. The constructor checks the component hash, loads the
 * gateway and tries an early Configure, blocking until each step finishes. Each operation then
 * configures if still needed, disconnects, connects, awaits the dispatched callback, runs the call
 * and always disconnects at the end. Failures become BridgeException codes: -32004 when nothing
 * loaded, -32001 when connecting fails, and -32002 for failures after that point.
 */
using System;
using System.Threading.Tasks;
using Valvatra.Pos.Agent.PriroNorBridge.Component;
using Valvatra.Pos.Agent.PriroNorBridge.Contract;

namespace Valvatra.Pos.Agent.PriroNorBridge.Operations;

// Cada llamada al componente viaja al hilo STA donde vive su objeto COM; la operación se hace
// en bloque sobre ese hilo.
internal sealed class RealOperations : IBridgeOperations
{
    private readonly StaWorker _sta;
    private readonly GardeLixGateway? _gateway;
    /// <summary>
    /// Null when the gateway loaded; otherwise it holds the reason, which RunAsync returns as the
    /// -32004 message.
    /// </summary>
    private readonly string? _loadError;
    private readonly string _componentVersion;
    /// <summary>
    /// Stays false until a Configure call succeeds, so RunAsync retries Configure before each
    /// operation until one works.
    /// </summary>
    private bool _configured;

    public RealOperations(StaWorker sta, BridgeOptions options)
    {
        _sta = sta;
        _componentVersion = options.ComponentVersion;

        // Primero la integridad: si la huella no cuadra con la esperada, el componente no se
        // carga. El resto de los fallos de carga van al mismo lado.
        _loadError = ComponentVerifier.Verify(options.ComponentPath, options.ExpectedSha256);
        if (_loadError == null)
        {
            try
            {
                // The constructor blocks on GetResult, so loading finishes on the STA thread
                // before any request is served.
                _gateway = sta.InvokeAsync(() =>
                    GardeLixGateway.Load(options.ComponentPath, options.Host, options.Port, options.TimeoutMs)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Reflection wraps the real exception in TargetInvocationException, so it is
                // unwrapped to report the real cause.
                var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;
                _loadError = "La librería oficial de Prironor no se pudo cargar: " + inner.Message;
            }
        }

        // La conexión se configura al cargar, fuera de una operación; si falla, se reintenta
        // al operar.
        var loaded = _gateway;
        // A Configure failure here is only logged and leaves _loadError null, so the component
        // still counts as loaded.
        if (loaded != null)
        {
            try
            {
                sta.InvokeAsync(() =>
                {
                    loaded.Configure();
                    return true;
                }).GetAwaiter().GetResult();
                _configured = true;
            }
            catch (Exception ex)
            {
                var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;
                Console.Error.WriteLine(
                    "[bridge] no se pudo configurar la conexión con el PinPad; se reintenta al operar: " + inner.Message);
            }
        }

        if (_loadError != null)
            Console.Error.WriteLine($"[bridge] {_loadError}");
    }

    /// <summary>
    /// ComponentLoaded reports only whether the gateway loaded, not whether Configure succeeded.
    /// </summary>
    public HealthResult Health() => new()
    {
        ProtocolVersion = 1,
        Mode = "real",
        ComponentVersion = _componentVersion,
        ComponentLoaded = _gateway != null
    };

    public Task<TransactionResult> ChargeAsync(ChargeParams parameters, Func<Task>? dispatched)
        => RunAsync(dispatched, g => g.Charge(parameters));

    public Task<TransactionResult> VoidAsync(VoidParams parameters, Func<Task>? dispatched)
        => RunAsync(dispatched, g => g.Void(parameters.Reference));

    public Task<TransactionResult> BatchCloseAsync(Func<Task>? dispatched) => RunAsync(dispatched, g => g.CloseBatch());

    private async Task<TransactionResult> RunAsync(Func<Task>? dispatched,
        Func<GardeLixGateway, TransactionResult> operation)
    {
        var gateway = _gateway;
        if (gateway == null)
            throw new BridgeException(-32004, _loadError ?? "Librería no cargada.");

        bool connected;
        try
        {
            if (!_configured)
            {
                await _sta.InvokeAsync(() =>
                {
                    gateway.Configure();
                    return true;
                }).ConfigureAwait(false);
                _configured = true;
            }

            // Each operation starts from a disconnected state before calling Connect.
            await _sta.InvokeAsync(() =>
            {
                gateway.Disconnect();
                return true;
            }).ConfigureAwait(false);

            // Connect returns a flag; false is also reported as -32001, but with no inner
            // exception.
            connected = await _sta.InvokeAsync(() => gateway.Connect()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new BridgeException(-32001, "No se pudo conectar con el PinPad.", ex);
        }

        if (!connected)
            throw new BridgeException(-32001, "No se pudo conectar con el PinPad.");

        TransactionResult result;
        try
        {
            // A failure in the dispatched callback is also reported as -32002. The catch filter
            // lets a BridgeException thrown by the operation keep its own code.
            try
            {
                if (dispatched != null)
                    await dispatched().ConfigureAwait(false);
                result = await _sta.InvokeAsync(() => operation(gateway)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(-32002, "La librería de Prironor falló después de enviar la operación.", ex);
            }
        }
        finally
        {
            // Cierre garantizado aun si la operación falla.
            try
            {
                // A failed disconnect is only logged, so the operation's result or exception is
                // what the caller gets.
                await _sta.InvokeAsync(() =>
                {
                    gateway.Disconnect();
                    return true;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[bridge] no se pudo desconectar del PinPad: " + ex.Message);
            }
        }

        return result;
    }
}
