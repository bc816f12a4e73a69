using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Re-encolado del cobro por cada terminal (POS-SAD-004 §Capa 2): un proceso de larga duración
/// que consume un canal, materializa el proveedor con el que entregó el endpoint POST /charge
/// (propiedad de la capacidad), corre el cobro — progreso y terminal por el bus de eventos — y le
/// entrega el resultado al <see cref="IJobRegistry"/> (GET /charge/{jobId}). Un fallo del cobro
/// es un valor (AgentStatus.Error), no una excepción que se escape: se traduce aquí al evento
/// `declined` y a la terminal del job.
///
/// Bajo él va la RPC con ACTIVset (POS-SAD-004 §3, decisión); los refunds y las pre-autorizaciones
/// no pasan por aquí (siempre en modo offline POS-SAD-003 §5; pre-autorización diferida).
/// </summary>
public sealed class PaymentJobExecutor : BackgroundService, IPaymentJobExecutor
{
    private const string Capability = "payment-terminal";

    private readonly ICardPaymentTerminal _terminal;
    private readonly IJobRegistry _jobs;
    private readonly ICapabilityEventBus _bus;
    private readonly ICompensationService _compensation;
    private readonly ICardBatchStore _batches;
    private readonly ILogger<PaymentJobExecutor> _logger;
    private readonly ICardTerminalDeviceRegistry? _registry;
    /// <summary>
    /// Unbounded channel, so TryWrite in EnqueueCharge never returns false and a backlog grows in
    /// memory without limit.
    /// </summary>
    private readonly Channel<ChargeWork> _queue = Channel.CreateUnbounded<ChargeWork>();
    private readonly ConcurrentDictionary<string, int> _busyTerminals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// registry puede ser null (tests con el adapter directo sin datastore; nadie se importa el
    /// sub-ensamblado en modo multi-terminal): la compensación cae al flag global de
    /// <see cref="ICardPaymentTerminal.AllowsUnattendedCompensation"/>.
    /// </summary>
    public PaymentJobExecutor(
        ICardPaymentTerminal terminal,
        IJobRegistry jobs,
        ICapabilityEventBus bus,
        ICompensationService compensation,
        ICardBatchStore batches,
        ILogger<PaymentJobExecutor> logger,
        ICardTerminalDeviceRegistry? registry = null)
    {
        _registry = registry;
        _terminal = terminal;
        _jobs = jobs;
        _bus = bus;
        _compensation = compensation;
        _batches = batches;
        _logger = logger;
    }

    public void EnqueueCharge(string jobId, ChargeRequest request)
    {
        // Canal ilimitado → siempre acepta; el return bool es por contrato de ChannelWriter.
        _queue.Writer.TryWrite(new ChargeWork(jobId, request));
    }

    private static string TerminalKey(string? mid, string? tid)
    {
        if (string.IsNullOrEmpty(mid)
            || string.IsNullOrEmpty(tid)) {
            // Cobro sin dispositivo identificado (legado tests que ignoran el registry): sin
            // bucket exclusivo — no se mezcla con otro terminal bajo una clave inventada.
            return string.Empty;
        }

        // Keys are compared case-insensitively, so "M1|T1" and "m1|t1" share one counter.
        return $"{mid}|{tid}";
    }

    public bool IsTerminalBusy(string? mid, string? tid)
    {
        var key = TerminalKey(mid, tid);
        foreach (var (existing, count) in _busyTerminals) {
            // Entries are never removed from the dictionary; a finished terminal stays as a key
            // with count 0 and is skipped here rather than deleted.
            if (count <= 0) {
                continue;
            }

            // Contador > 0 + claves iguales (case-insensitive) o bucket "sin dispositivo"
            // (NO_PORCHON_CLIENT / mid,tid nulos del cliente pre-multi-terminal): mapear el
            // status a una caja concreta es decisión del POS
            // (project_toroide_target_arquitectura_pendiente_2026-06-05).
            if (key.Length == 0
                || existing.Length == 0
                || string.Equals(existing, key, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var inFlight = new ConcurrentDictionary<Task, byte>();
        try {
            await foreach (var work in _queue.Reader.ReadAllAsync(stoppingToken)) {
                // Each dequeued job runs on its own task and the reader does not wait for it, so
                // jobs for the same terminal can overlap; the busy counter only reports that, it
                // does not serialize them.
                var task = Task.Run(() => RunAsync(work, stoppingToken));
                inFlight.TryAdd(task, 0);
                // ContinueWith sucede aunque la tarea falle (RunAsync nunca debería fallar);
                // con removal directo, el await a la salida del lector no cuelga.
                _ = task.ContinueWith(t => inFlight.TryRemove(t, out _), TaskScheduler.Default);
            }
        } catch (OperationCanceledException) {
            // apagado del worker
        }

        // No llegar al IIS Application Shutdown Timeout con un cobro a medio flujo.
        await Task.WhenAll(inFlight.Keys);
    }

    private async Task RunAsync(ChargeWork work, CancellationToken stoppingToken)
    {
        // Sacar el cobro del contexto del POST: sin esto, la parte síncrona del RPC charge (ACTIVset
        // + el modal de los segundos al lado del cliente) corre antes del await de lectura y
        // retarda la respuesta 201 de POST /charge aunque el cliente tenga el job guardado.
        await Task.Yield();

        var key = TerminalKey(work.Request.Mid, work.Request.Tid);
        // The counter, not mere presence, tracks busyness, so two jobs for the same terminal
        // running at once need two decrements before it reads idle.
        _busyTerminals.AddOrUpdate(key, 1, (_, count) => count + 1);
        try
        {
            await ProcessAsync(work, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // apagado o borrado del job: el panel ya no esta esperando que este cobro termine
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[payment-terminal] error inesperado en el ejecutor del cobro {JobId}", work.JobId);
        }
        finally
        {
            // El OCE de apagado (stoppingToken cancelado durante el procesamiento) atraviesa
            // también por aquí y el decremento se ejecuta igual.
            _busyTerminals.AddOrUpdate(key, 0, (_, count) => count - 1);
        }
    }

    private async Task ProcessAsync(ChargeWork work, CancellationToken cancellationToken)
    {
        // The claim is the handoff point with the panel: if DELETE removed or changed the job
        // first, the claim fails and nothing is charged or published.
        if (cancellationToken.IsCancellationRequested
            || !await _jobs.TryClaimRunningAsync(work.JobId, cancellationToken))
        {
            // apagado del worker, o el panel borró el cobro antes de que el executor lo retome
            // (DELETE gana carrera contra el re-encolado)
            return;
        }

        CardTerminalProgress progress = (stage, data, ct) =>
            _bus.PublishAsync(new CapabilityEvent(Capability, stage, data, work.JobId), ct);

        // Lote que el cliente traía abierto antes del cobro (REST GET
        // /pos/batch/{mid}/{tid}/state desde su perspectiva — POS-SAD-007 §4 Go). La persistencia
        // del DTO va con el jobId para que la close-out del POS lo siga una vez que el job
        // termina. Null si el cliente no es conocido por el agente o tiene la caché fría: el
        // cobro completa igual — el lote lo detecta el cliente en su próxima pregunta.
        var loteBefore = await CurrentLoteAsync(work.Request.Mid, work.Request.Tid, CancellationToken.None);

        try
        {
            var result = await _terminal.StartChargeAsync(work.Request, progress, cancellationToken);

            if (result.Outcome == CardOutcome.Approved)
            {
                // The job is marked succeeded before the batch is sealed and before the event, so
                // a reader of GET /charge can see success briefly without a batch.
                await _jobs.UpdateAsync(work.JobId, JobState.Succeeded, result, error: null, CancellationToken.None);
                if (loteBefore is { } stamped)
                {
                    await _jobs.SealChargeBatchAsync(work.JobId, stamped, CancellationToken.None);
                }
                await progress("approved", result, CancellationToken.None);
            }
            else
            {
                // Decline conocido del banco (paga Aprubac): el flujo terminó normal.
                var error = new CapabilityError(
                    PaymentTerminalErrors.FromResult(result),
                    result.ResponseMessage,
                    Retryable: result.Outcome is CardOutcome.Timeout or CardOutcome.OriginalTransactionNotFound or CardOutcome.NotSent,
                    Details: null);
                // From here on CancellationToken.None is used so that, once the terminal has
                // answered, the result and the event are written even during shutdown.
                await _jobs.UpdateAsync(work.JobId, JobState.Failed, result, error, CancellationToken.None);
                await progress("declined", new { message = result.ResponseMessage, code = error.Code }, CancellationToken.None);

                // El terminal mandó la solicitud a Paga Aprubac pero no confirmó resultado
                // (TO/20, RE/39): el que llama decide qué comprensión captura; ante la duda,
                // reversar — a lo sumo un cargo y un reverso aparecen en su estado de cuenta.
                if (result.Outcome is CardOutcome.Timeout or CardOutcome.OriginalTransactionNotFound)
                {
                    await CompensateUncertainChargeAsync(work.JobId, work.Request);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the generic catch so a cancelled charge is neither
            // marked failed nor reversed; RunAsync swallows it.
            throw;
        }
        catch (CapabilityException ex)
        {
            _logger.LogWarning("[payment-terminal] cobro {JobId} rechazado por el adapter: {Code}", work.JobId, ex.Code);
            var error = new CapabilityError(ex.Code, ex.Message, ex.Retryable, null);
            // A CapabilityException is a typed refusal from the adapter, taken as a clean failure
            // with no compensation.
            await _jobs.UpdateAsync(work.JobId, JobState.Failed, null, error, CancellationToken.None);
            await progress("declined", new { code = error.Code }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[payment-terminal] cobro {JobId} falló", work.JobId);
            var error = new CapabilityError("payment-terminal.process_error", "Error procesando el cobro.", Retryable: true, null);
            // Any other exception is recorded as retriable, and the charge is treated as uncertain
            // and compensated below.
            await _jobs.UpdateAsync(work.JobId, JobState.Failed, null, error, CancellationToken.None);
            await progress("declined", new { code = error.Code }, CancellationToken.None);

            // Excepción no tipificada del adapter: el cobro se dio por perdido desde aquí pero no
            // hay certeza de que el terminal no la aplicara tipo-venta — al gateway le llega el
            // reverso y el caso queda para revisión manual si no casa (espejo del else de arriba).
            await CompensateUncertainChargeAsync(work.JobId, work.Request);
        }
    }

    /// <summary>
    /// Lote del cliente leído por el store compartido para multi-caja
    /// (la <see cref="ICardBatchReader"/> custom del proceso del worker: mismo backend, sin
    /// caché HTTP desde Session 0 — SERVICE-SESSION-HTTP-NOGO). Mejor esfuerzo: cualquier fallo
    /// devuelve null y el cobro sigue sin lote sellado (se cifró sin marca
    /// LoteCapturadoDuranteCobro; la close-out reconcilia contra el terminal). Claves vacías
    /// (tests sin cliente pre-multi-terminal) también devuelven null.
    /// </summary>
    private async Task<long?> CurrentLoteAsync(string? mid, string? tid, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(mid)
            || string.IsNullOrEmpty(tid))
        {
            return null;
        }

        try
        {
            var state = await _batches.GetAsync(mid, tid, cancellationToken);
            // A store with no entry and a store that throws both yield null, so the charge
            // continues unsealed in either case.
            return state?.CurrentLote;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[payment-terminal] no se pudo leer el lote abierto de {Mid}/{Tid}; el cobro queda sin lote sellado.",
                mid, tid);
            return null;
        }
    }

    private bool AllowsUnattendedCompensation(string? mid, string? tid)
    {
        if (_registry is null) {
            // With no registry, the adapter-wide flag decides for every terminal.
            return _terminal.AllowsUnattendedCompensation;
        }

        try {
            return _registry.Resolve(mid, tid).AllowsUnattendedCompensation;
        } catch (CapabilityException) {
            // A CapabilityException from Resolve, like any other exception, sends the charge to
            // the cashier; an unresolved terminal is never reversed automatically.
            return false;
        } catch (Exception ex) {
            _logger.LogError(ex,
                "[payment-terminal] no se pudo resolver el terminal {Mid}/{Tid}; el cobro incierto queda para el cajero.",
                mid, tid);
            return false;
        }
    }

    // Cobro incierto (TO/20, RE/39): primero estabilizar, después interpretar. Hasta 2 intentos con
    // pausa — la semántica de Reversal sobre una TX ya revertida es desconocida, vale más un reintento
    // que un cargo que el gateway rechaza a mitad de mes. Si tras los intentos la compensación sigue
    // sin confirmarse, piso ORPHAN_NEEDS_VOID (anulación manual) — mejor registro duro que marcarlo
    // compensado de mentira (la mitad mala del espejo de POS-SAD-007 §6).
    private async Task CompensateUncertainChargeAsync(string jobId, ChargeRequest request)
    {
        var simulate = request.Simulate;

        // Multi-caja / desatendido (POS-SAD-007 §6.2): un flujo del tipo compensación de la lib
        // (Reversal u Original TYPE_SALE — CA-57c) contra un terminal sin gestión IAVE es un robo
        // latente — sin éste, el tipo-venta es áspero TALARRO/UAT y Toroide es productivo. Se sale
        // ANTES de los reintentos con ORPHAN_NEEDS_VOID: una compensación declinada "ya procesada"
        // salía igual de CompensateAsync y marcaba COMPENSATED mintiendo (doc 4 §11.9 Par 1).
        if (!AllowsUnattendedCompensation(request.Mid, request.Tid)) {
            try {
                // Marking the charge orphaned before any reversal is tried keeps a terminal
                // without unattended compensation from ever seeing a reversal; a failed mark is
                // only logged.
                await _jobs.MarkCompensatedAsync(jobId, "ORPHAN_NEEDS_VOID", CancellationToken.None);
            } catch (Exception ex) {
                _logger.LogError(ex,
                    "[payment-terminal] no se pudo marcar ORPHAN_NEEDS_VOID el cobro incierto {JobId}.",
                    jobId);
            }
            return;
        }

        // Two attempts, one after another with no delay between them; each starts by rereading the
        // row so a mark from a previous attempt or another path ends the loop.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                var job = await _jobs.GetAsync(jobId, CancellationToken.None);
                if (job is null)
                {
                    return;  // job borrado en el panel: no hay row que marcar
                }

                // Ya reclasificado por otro camino (el botón "ya no pasó" del POS, por ejemplo):
                // la verificación original manda.
                if (job.ConsumeState is not null)
                {
                    return;
                }

                // Fortuitous: sin retorno al operador (no existe el tipo compensation);
                // lo visible es el evento declined (espejo ORPHAN_NEEDS_VOID de POS-SAD-005 §5.8).
                var outcome = await _compensation
                    .CompensateAsync(job, CompensationIntent.Fortuitous, simulate, CancellationToken.None);

                // Gate sobre el row, no sobre el outcome: una compensación ya procesada infiere
                // Declined (doc 4 §6.6) pero la row quedó marcada — el marcado ES la fuente de
                // verdad del resultado. Outcome=Declined solo gana si EN ESTE mismo intento la
                // row no se marcó: los intentos previos del loop pudieron haberla marcado de
                // verdad (el TMS reventó tras aprobar, o la marca local reventó después del TMS)
                // y no hay reintento que corregirlo.
                var fresh = await _jobs.GetAsync(jobId, CancellationToken.None);
                // A job deleted during compensation also counts as done, since there is no row
                // left to mark.
                if (fresh is null || fresh.ConsumeState is not null)
                {
                    _logger.LogInformation(
                        "[payment-terminal] cobro incierto {JobId} (TO/20) → compensación {Outcome} ({Type}).",
                        jobId, outcome.Outcome, outcome.CompensationType);
                    return;
                }
                // not confirmada o Declined en este intento: intentos restantes; el piso tras el loop
            }
            catch (Exception ex)
            {
                // An exception in one attempt is logged and the next attempt runs; after the last
                // one the charge falls through to the orphan mark.
                _logger.LogError(ex,
                    "[payment-terminal] compensación del cobro incierto {JobId} (TO/20) falló (intento {Attempt}/2).",
                    jobId, attempt);
            }
        }

        try
        {
            // Reached only when no attempt left the row marked; if this write also fails, the row
            // stays unmarked and only the log records it.
            await _jobs.MarkCompensatedAsync(jobId, "ORPHAN_NEEDS_VOID", CancellationToken.None);
            _logger.LogWarning(
                "[payment-terminal] cobro incierto {JobId} (TO/20): la compensación no quedó confirmada tras los intentos → marcado ORPHAN_NEEDS_VOID (anulación manual).",
                jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[payment-terminal] no se pudo marcar ORPHAN_NEEDS_VOID el cobro incierto {JobId}.",
                jobId);
        }
    }

    private sealed record ChargeWork(string JobId, ChargeRequest Request);
}
