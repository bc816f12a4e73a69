namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>
/// Implementación in-proc de <see cref="IAgentResumeSignal"/> (singleton). Conserva un
/// <see cref="CancellationTokenSource"/> "actual"; <see cref="WaitAsync"/> espera el corto plazo
/// normal pero aborta antes si ese token se cancela. <see cref="Signal"/> reemplaza el token
/// actual por uno nuevo y cancela el anterior, despertando de golpe a todos los ciclos que
/// estén esperando su próxima pasada. Thread-safe (un único lock pequeño).
/// </summary>
public sealed class AgentResumeSignal(ILogger<AgentResumeSignal> logger) : IAgentResumeSignal, IDisposable
{
    /// <summary>Lock de toda la sincronización del token actual: <see cref="Signal"/> y
    /// <see cref="WaitAsync"/> toman miradas atómicas (el lock no se retiene durante la espera).</summary>
    private readonly System.Threading.Lock _gate = new();
    private CancellationTokenSource _current = new();

    public async Task<bool> WaitAsync(TimeSpan delay, CancellationToken stoppingToken)
    {
        CancellationToken current;
        using (_gate.EnterScope())
        {
            // Only the token is read under the lock, so Signal never waits behind a sleeping
            // loop.
            current = _current.Token;
        }

        // Either a Signal or a shutdown ends the delay; disposing the linked source each pass
        // releases its registrations on both tokens.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(current, stoppingToken);
        try
        {
            await Task.Delay(delay, linked.Token);
            // false means the full delay elapsed with no wake-up.
            return false;
        }
        catch (OperationCanceledException)
        {
            // Un OperationCanceledException del Task.Delay puede venir del token del caller
            // (servicio apagándose, abort de un job de servicing) o de NUESTRO reemplazo por
            // Signal(). Solo el segundo caso es un despertar anticipado (true); lanzar la
            // cancelación del caller respeta su intención de que se detenga el ciclo de fondo.
            // Chequeamos el token del caller ANTES.
            stoppingToken.ThrowIfCancellationRequested();
            return true;
        }
    }

    public void Signal(string reason)
    {
        CancellationTokenSource previous;
        using (_gate.EnterScope())
        {
            previous = _current;
            // The new source is swapped in before the old one is cancelled, so loops that wake and
            // call WaitAsync again wait on a fresh token instead of returning at once on the
            // cancelled one.
            _current = new CancellationTokenSource();
        }

        logger.LogInformation(
            "pos-agent: reanudación anticipada de los ciclos de fondo ({Reason}).", reason);
        // Cancelling outside the lock keeps the wake-up callbacks, which run on this thread, from
        // running while the gate is held.
        previous.Cancel();
        previous.Dispose();
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _current.Dispose();
        }
    }
}
