using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Capacidad de cobro con tarjeta por PinPad bancario. Encapsula el protocolo del banco detrás del
/// contrato estable de POSAgente:
///   - <c>startCharge</c>   — cobro (Job asíncrono).
///   - <c>void</c>          — anulación de un cobro.
///   - <c>reverse</c>       — reverso de un cobro.
///   - <c>batchControl</c>  — cierre de lote.
///   - <c>readCard</c>      — lectura de los datos de la tarjeta, sin cobro.
///   - <c>jobStatus</c>     — estado de un Job por <c>jobId</c>.
///   - <c>events</c>        — eventos del Job en curso.
/// </summary>
public sealed class PaymentTerminalCapability : IPosCapabilityModule
{
    public string Name => "payment-terminal";
    public IReadOnlyList<int> SupportedVersions { get; } = new[] { 1 };
    public CapabilityKind Kind => CapabilityKind.Job;

    /// <summary>Deja pasar un solo StartCharge a la vez: dos cobros intercalados podrían
    /// llegar ambos a la misma PinPad.</summary>
    private readonly SemaphoreSlim _startChargeGate = new(1, 1);

    /// <summary>Jobs de cobro aceptados por esta instancia y su momento de aceptación.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _acceptedCharges = new(StringComparer.Ordinal);

    private readonly IJobRegistry _jobs;
    private readonly IPaymentJobExecutor _executor;
    private readonly ICardPaymentTerminal _terminal;
    private readonly ICompensationService _compensation;
    private readonly ICardBatchService _batches;
    private readonly ICreditNoteVoidService _creditNoteVoid;
    private const string ChargeOperation = "startCharge";
    private readonly PaymentTerminalOptions.ReconcilerOptions _reconciler;

    /// <summary>Registro de PinPads configurados. Si es null se usa la terminal única.</summary>
    private readonly ICardTerminalDeviceRegistry? _registry;

    public PaymentTerminalCapability(
        IJobRegistry jobs,
        IPaymentJobExecutor executor,
        ICardPaymentTerminal terminal,
        ICompensationService compensation,
        ICardBatchService batches,
        ICreditNoteVoidService creditNoteVoid,
        IOptions<PaymentTerminalOptions> options,
        ICardTerminalDeviceRegistry? registry = null)
    {
        _registry = registry;
        _jobs = jobs;
        _executor = executor;
        _terminal = terminal;
        _compensation = compensation;
        _batches = batches;
        _creditNoteVoid = creditNoteVoid;
        _reconciler = options.Value.Reconciler;
    }

    private string Status => _terminal.IsAvailable ? "ready" : "unavailable";
    private string? StatusReason => _terminal.IsAvailable ? null : _terminal.UnavailableReason;

    public CapabilityDescriptor Describe() => new(
        Name, SupportedVersions, Kind.ToString().ToLowerInvariant(),
        Status, new[] { "pairing" }, StatusReason: StatusReason);

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CapabilityHealth(Status, StatusReason));

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapJob(ChargeOperation, StartChargeAsync);
        routes.MapCommand("void", VoidAsync);
        routes.MapCommand("reverse", ReverseAsync);
        routes.MapCommand("batchControl", BatchControlAsync);
        routes.MapCommand("initBatch", InitBatchAsync);
        routes.MapCommand("readCard", ReadCardAsync);
        routes.MapCommand("markConsuming", MarkConsumingAsync);
        routes.MapCommand("markConsumed", MarkConsumedAsync);
        routes.MapCommand("compensate", CompensateAsync);
        routes.MapCommand("voidCreditNote", VoidCreditNoteAsync);
        routes.MapQuery("pendingCharges", PendingChargesAsync);
        routes.MapCommand("acknowledgeCharge", AcknowledgeChargeAsync);
        routes.MapQuery("jobStatus", JobStatusAsync);
        routes.MapStream("events");
    }

    /// <summary>Invariante de los montos del cobro: la capa fiscal del POS factura
    /// TaxableBase + ZeroBase + Tax, así que esa suma DEBE cuadrar con Total. Vive como
    /// función pura para probarse sin banco (mismo orden que el guarda del handler).</summary>
    internal static bool ChargeAmountsAreConsistent(ChargeRequest request) =>
        request.TaxableBase >= 0 && request.ZeroBase >= 0 && request.Tax >= 0 &&
        request.TaxableBase + request.ZeroBase + request.Tax == request.Total;

    private async Task<object?> StartChargeAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<ChargeRequest>(cancellationToken)
                      ?? throw new CapabilityException("payment-terminal.invalid_request", "Solicitud de cobro inválida.");

        if (!ChargeAmountsAreConsistent(request))
        {
            // Rechazar antes de cobrar hace que el operador corrija sin dinero por medio.
            throw new CapabilityException(
                "payment-terminal.invalid_request",
                "Los montos del cobro no cuadran: la base gravada, la base 0% y el IVA deben sumar el total.");
        }

        // Serializa encolado+registro del cobro. Dos requests simultáneos (dos tabs del POS)
        // podían pasar ambos el chequeo de actividad y quedar en cola.
        await _startChargeGate.WaitAsync(cancellationToken);
        CapabilityJob job;
        try
        {
            job = await _jobs.CreateAsync(Name, ChargeOperation, context.IdempotencyKey,
                request.Mid, request.Tid, JsonSerializer.Serialize(request), cancellationToken);

            // Solo los Jobs nuevos en cola se evalúan y despachan; los demás se atienden por idempotencia.
            if (job.State == JobState.Pending && !_acceptedCharges.ContainsKey(job.JobId))
            {
                try
                {
                    // Otro cobro aceptado antes en la misma terminal puede seguir en curso.
                    var hasOtherCharge = await _jobs.HasOtherActiveChargeAsync(
                        request.Mid, request.Tid, job.JobId, cancellationToken);
                    // A charge is refused when any of three checks holds: another accepted charge
                    // on the same mid/tid still active in the registry, the executor reporting
                    // that terminal busy, or the device registry reporting it operating. With no
                    // registry the last check counts as false.
                    if (hasOtherCharge || _executor.IsTerminalBusy(request.Mid, request.Tid) ||
                        (_registry?.IsTerminalOperating(request.Mid, request.Tid) ?? false))
                    {
                        // The Job is marked Failed before the throw so it never stays Queued and
                        // blocks later charges on the terminal. The stored error says Retryable:
                        // true while the thrown exception says retryable: false, so the Job record
                        // and the HTTP reply disagree on that flag.
                        await _jobs.UpdateAsync(job.JobId, JobState.Failed,
                            null, new CapabilityError("payment-terminal.terminal_busy",
                                "El PinPad está procesando otra operación. Espere a que termine.", Retryable: true),
                            CancellationToken.None);
                        throw new CapabilityException("payment-terminal.terminal_busy",
                            "El PinPad está procesando otra operación. Espere a que termine.",
                            retryable: false);
                    }

                    // The Job is remembered before it is enqueued, so a repeated request that gets
                    // the gate after this point finds the key and skips dispatch.
                    RememberAccepted(job.JobId);
                    _executor.EnqueueCharge(job.JobId, request);
                }
                catch (Exception ex) when (ex is not CapabilityException)
                {
                    // Sin esto el cobro queda Queued para siempre ocupando la terminal.
                    await TryFailUnsentAsync(job.JobId);
                    // The original exception is rethrown after the Job is failed.
                    // TryFailUnsentAsync swallows its own errors so they cannot hide this one.
                    throw;
                }
            }
        }
        finally
        {
            // The gate is released in finally so a thrown busy or validation error cannot leave
            // later charges waiting forever on the semaphore.
            _startChargeGate.Release();
        }

        // The same reply shape is returned for new and for replayed Jobs. operationTimeoutMs is
        // null when the registry cannot resolve the terminal.
        return new { jobId = job.JobId, state = job.State.ToString(), operationTimeoutMs = (long?)OperationDeadline(request.Mid, request.Tid)?.TotalMilliseconds };
    }

    private async Task TryFailUnsentAsync(string jobId)
    {
        try
        {
            await _jobs.UpdateAsync(jobId, JobState.Failed,
                null, new CapabilityError("payment-terminal.unreachable",
                    "No se pudo registrar el cobro en el agente.", Retryable: true),
                CancellationToken.None);
        }
        catch
        {
            // El Job quedó como estaba.
        }
    }

    /// <summary>Recuerda la aceptación del cobro. Purga de paso las entradas de más de una hora
    /// para no crecer sin freno.</summary>
    private void RememberAccepted(string jobId)
    {
        var now = DateTime.UtcNow;
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
        // The sweep runs only when a charge is accepted, so stale entries stay until the next
        // charge.
        foreach (var entry in _acceptedCharges)
        {
            // An entry exactly one hour old is kept. Only entries strictly older than that are
            // purged.
            if (now - entry.Value > TimeSpan.FromHours(1))
            {
                _acceptedCharges.TryRemove(entry.Key, out _);
            }
        }

        _acceptedCharges[jobId] = now;
    }

    /// <summary>Anula un cobro. SIEMPRE corre hasta que el banco responda, aunque el cliente se
    /// desconecte.</summary>
    private async Task<object?> VoidAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<VoidRequest>(cancellationToken)
                      ?? throw new CapabilityException("payment-terminal.invalid_request", "Solicitud de anulación inválida.");
        // The client token is ignored on purpose. An operation already sent to the bank has to
        // finish and get its answer even when the caller has gone.
        return await _terminal.VoidAsync(request, TerminalIgnoringClientCancellation);
    }

    /// <summary>Reversa un cobro.
    /// Corre hasta que el banco responda, igual que VoidAsync (ver ahí).</summary>
    private async Task<object?> ReverseAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<ReverseRequest>(cancellationToken)
                      ?? throw new CapabilityException("payment-terminal.invalid_request", "Solicitud de reverso inválida.");
        return await _terminal.ReverseAsync(request, TerminalIgnoringClientCancellation);
    }

    /// <summary>Cierre de lote de la PinPad indicada por mid/tid. `simulate` no toca el banco.
    /// Corre hasta que el banco responda, igual que VoidAsync (ver ahí).</summary>
    private async Task<object?> BatchControlAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<BatchControlRequest>(cancellationToken)
                      ?? new BatchControlRequest(null, null, null, false, false);
        if (string.IsNullOrWhiteSpace(request.Mid) || string.IsNullOrWhiteSpace(request.Tid))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Faltan 'mid'/'tid' para el cierre de lote.");
        }

        return await _batches.SettleAsync(request.Mid, request.Tid, request.Simulate, request.Confirmed, TerminalIgnoringClientCancellation);
    }

    /// <summary>Token que ignora la cancelación del cliente: estas operaciones DEBEN correr hasta que
    /// la PinPad responda, igual que el cobro y la compensación (mismo criterio de VoidAsync).</summary>
    private static CancellationToken TerminalIgnoringClientCancellation => CancellationToken.None;

    /// <summary>
    /// Inicializa el lote de la PinPad y lo verifica con un cierre. Devuelve si el lote quedó
    /// inicializado, el resultado de la verificación y los cobros que quedaron sin resolver.
    /// </summary>
    private async Task<object?> InitBatchAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<BatchControlRequest>(cancellationToken)
                      ?? new BatchControlRequest(null, null, null, false, false);
        if (string.IsNullOrWhiteSpace(request.Mid) || string.IsNullOrWhiteSpace(request.Tid))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Faltan 'mid'/'tid' para inicializar el lote.");
        }

        // Any failure here propagates and the whole operation fails. Only the verifying settle
        // that follows is allowed to fail quietly.
        await _batches.InitializeAsync(request.Mid, request.Tid, TerminalIgnoringClientCancellation);

        // Una falla de la verificación NO invalida la inicialización: el resultado sale vacío.
        Valvatra.Pos.Agent.Capabilities.PaymentTerminal.CardBatchSettleResult? settled = null;
        try
        {
            settled = await _batches.SettleStalePendingAsync(
                request.Mid, request.Tid, request.Confirmed,
                TerminalIgnoringClientCancellation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is still rethrown even though the passed token is
            // CancellationToken.None, so a cancellation raised inside the settle is not swallowed.
            throw;
        }
        catch (Exception)
        {
            // El init fue exitoso y no debe fallar por un cierre verificatorio fallido.
        }

        var initializedOk = true; // InitializeAsync lanzó si no: llegar acá = init OK
        // A null outcome means the verification settle failed. It does not mean the settle found
        // nothing.
        string? outcome = settled?.Outcome; // null = no pudo verificar
        return new
        {
            initializedOk,
            outcome,
            unresolvedCharges = settled?.UnresolvedCharges?.Select(c => new
            {
                jobId = c.JobId,
                amount = c.Amount,
                authorizationCode = c.AuthorizationCode,
                cardMaskedPan = c.CardMaskedPan,
                createdAtUtc = c.CreatedAtUtc,
                uncertain = c.Uncertain,
                acknowledged = c.Acknowledged
            })
        };
    }

    /// <summary>Lee los datos de la tarjeta sin cobrar. `simulate` se pasa a la terminal.</summary>
    private async Task<object?> ReadCardAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Only a case-insensitive "true" turns simulation on. Any other value, or a missing
        // parameter, charges nothing but reads the real card.
        var simulate = string.Equals(context.Http.Request.Query["simulate"].ToString(), "true",
            StringComparison.OrdinalIgnoreCase);
        // Unlike void, reverse and batch operations, this call honours the client's cancellation
        // token.
        return await _terminal.ReadCardAsync(simulate, cancellationToken);
    }

    /// <summary>Lista los cobros huérfanos que requieren compensación atendida, con su lote y si
    /// aún se pueden anular. `graceSeconds` fija la antigüedad mínima; `includeAcknowledged`
    /// incluye los ya acusados.</summary>
    private async Task<object?> PendingChargesAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var grace = _reconciler.OrphanThresholdSeconds;
        // A negative or unparseable graceSeconds is ignored and the configured orphan threshold is
        // used instead. Zero is accepted and includes charges created right now.
        if (int.TryParse(context.Http.Request.Query["graceSeconds"].ToString(), out var g) && g >= 0)
        {
            grace = g;
        }

        var includeAcknowledged = string.Equals(
            context.Http.Request.Query["includeAcknowledged"].ToString(), "true",
            StringComparison.OrdinalIgnoreCase);

        var rows = await _jobs.GetOrphanChargesAsync(
            DateTime.UtcNow.AddSeconds(-grace), includeAcknowledged, cancellationToken);

        // Terminals that allow unattended compensation are left out, and so are terminals that
        // cannot be resolved, so their orphans are never listed here.
        var attended = rows.Where(r => RequiresAttendedCompensation(r.Mid, r.Tid)).ToList();

        // Lote abierto por terminal: un cobro solo se puede anular si pertenece a ese lote.
        var openLotes = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in attended
                     .Where(r => !string.IsNullOrEmpty(r.Mid) && !string.IsNullOrEmpty(r.Tid))
                     .Select(r => (r.Mid, r.Tid)).Distinct())
        {
            // The batch service is asked once per distinct terminal, not once per row.
            openLotes[pair.Mid + "|" + pair.Tid] = await _batches.GetOpenLoteAsync(pair.Mid, pair.Tid, cancellationToken);
        }
        return new
        {
            uncertainCount = attended.Count,
            uncertain = attended
                .OrderBy(r => r.Uncertain ? 0 : 1)
                .Take(MaxPendingChargesReported)
                .Select(r => new
                {
                    jobId = r.JobId,
                    mid = r.Mid,
                    tid = r.Tid,
                    amount = r.Amount,
                    referenceNumber = r.ReferenceNumber,
                    authorizationCode = r.AuthorizationCode,
                    cardBrandName = r.CardBrandName,
                    cardMaskedPan = r.CardMaskedPan,
                    createdAtUtc = r.CreatedAtUtc,
                    ambiguous = r.Ambiguous,
                    acknowledged = r.Acknowledged,
                    needsManualVoid = r.NeedsManualVoid,
                    lote = r.Lote,
                    uncertain = r.Uncertain,
                    canStillVoid = !r.Uncertain && CanStillVoid(r, openLotes)
                })
        };
    }

    /// <summary>El operador acusa un cobro huérfano: si aún no se resolvió, queda marcado como
    /// acusado. Un Job que no es un cobro se rechaza.</summary>
    private async Task<object?> AcknowledgeChargeAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var body = await context.ReadBodyAsync<AcknowledgeChargeBody>(cancellationToken);
        if (body is null || string.IsNullOrWhiteSpace(body.JobId))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Falta 'jobId'.");
        }

        var job = await _jobs.GetAsync(body.JobId, cancellationToken)
                  ?? throw new CapabilityException("payment-terminal.job_not_found", "Job no encontrado.");
        if (job.Operation != ChargeOperation)
        {
            throw new CapabilityException("payment-terminal.invalid_request", "El Job indicado no es un cobro con tarjeta.");
        }

        // Only a charge with no consume state, or one that is CONSUMING or ORPHAN_NEEDS_VOID, can
        // be acknowledged. Any other state returns "skipped" with that state and writes nothing.
        var acknowledgeable = job.ConsumeState is null or "CONSUMING" or "ORPHAN_NEEDS_VOID";
        if (!acknowledgeable)
        {
            return new { status = "skipped", consumeState = job.ConsumeState };
        }

        await _jobs.MarkCompensatedAsync(job.JobId, "ORPHAN_ACKNOWLEDGED", cancellationToken);
        return new { status = "acknowledged", consumeState = "ORPHAN_ACKNOWLEDGED" };
    }

    /// <summary>Plazo de operación de la terminal; null si la terminal no se puede resolver.</summary>
    private TimeSpan? OperationDeadline(string mid, string tid)
    {
        if (_registry == null)
        {
            return _terminal.OperationDeadline;
        }

        try
        {
            return _registry.Resolve(mid, tid).OperationDeadline;
        }
        catch (CapabilityException)
        {
            return null;
        }
    }

    /// <summary>True si los cobros de la terminal requieren compensación atendida. Una terminal
    /// que no se puede resolver no cuenta.</summary>
    private bool RequiresAttendedCompensation(string mid, string tid)
    {
        if (_registry == null)
        {
            return !_terminal.AllowsUnattendedCompensation;
        }

        try
        {
            return !_registry.Resolve(mid, tid).AllowsUnattendedCompensation;
        }
        catch (CapabilityException)
        {
            // A terminal that cannot be resolved counts as unattended here, so its orphan charges
            // drop out of the pending list.
            return false;
        }
    }

    /// <summary>
    /// A charge is voidable only when it has a batch number and that number equals the terminal's
    /// open batch. A missing open batch (null) never matches.
    /// </summary>
    private static bool CanStillVoid(OrphanChargeRow row, IReadOnlyDictionary<string, long?> openLotes) =>
        row.Lote is { } charged && !string.IsNullOrEmpty(row.Mid) && !string.IsNullOrEmpty(row.Tid)
        && openLotes.TryGetValue(row.Mid + "|" + row.Tid, out var open) && open == charged;

    private sealed record AcknowledgeChargeBody(string JobId);

    /// <summary>Marca un cobro como en consumo por el POS bajo su referencia de cliente.</summary>
    private async Task<object?> MarkConsumingAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<MarkConsumeBody>(cancellationToken);
        if (request is null || string.IsNullOrWhiteSpace(request.JobId)
            || string.IsNullOrWhiteSpace(request.ClientReference))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Faltan 'jobId'/'clientReference'.");
        }

        var marked = await _jobs.MarkConsumingAsync(request.JobId, request.ClientReference, cancellationToken);
        // False means the registry would not mark this Job, and the error text gives a compensated
        // or missing Job as the reasons.
        if (!marked)
        {
            throw new CapabilityException("payment-terminal.charge_not_markable",
                "El cobro ya no admite consumo (fue compensado o no existe).");
        }

        return new { ok = true };
    }

    /// <summary>El POS consumió el cobro con éxito.</summary>
    private async Task<object?> MarkConsumedAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<MarkConsumeBody>(cancellationToken);
        if (request is null || string.IsNullOrWhiteSpace(request.JobId))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Falta 'jobId'.");
        }

        await _jobs.MarkConsumedAsync(request.JobId, cancellationToken);
        return new { ok = true };
    }

    /// <summary>
    /// Compensa un cobro aprobado que el POS no consumió. Intent = <c>fortuitous</c> o, por
    /// defecto, <c>notDone</c>.
    /// </summary>
    private async Task<object?> CompensateAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var body = await context.ReadBodyAsync<CompensateBody>(cancellationToken);
        if (body is null || string.IsNullOrWhiteSpace(body.JobId))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Falta 'jobId'.");
        }

        var job = await _jobs.GetAsync(body.JobId, cancellationToken)
                  ?? throw new CapabilityException("payment-terminal.job_not_found", "Job no encontrado.");

        // Any intent other than a case-insensitive "fortuitous" falls back to Void, and that
        // includes a null or mistyped one.
        var intent = string.Equals(body.Intent, "fortuitous", StringComparison.OrdinalIgnoreCase)
            ? CompensationIntent.Fortuitous
            : CompensationIntent.Void;

        // Corre hasta cerrar contra el banco aunque el cliente se desconecte.
        return await _compensation.CompensateAsync(job, intent, body.Simulate, TerminalIgnoringClientCancellation);
    }

    /// <summary>Anula una Nota de Crédito. DEBE llevar el MISMO mid/tid del cobro original.
    /// </summary>
    private async Task<object?> VoidCreditNoteAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<CreditNoteVoidRequest>(cancellationToken)
                      ?? throw new CapabilityException("payment-terminal.invalid_request", "Solicitud de anulación de Nota de Crédito inválida.");
        // All five fields are checked here, before the bank is reached. mid/tid have to name the
        // terminal of the original charge.
        if (string.IsNullOrWhiteSpace(request.VoidClientReference) || string.IsNullOrWhiteSpace(request.ReferenceNumber)
            || string.IsNullOrWhiteSpace(request.AuthorizationCode)
            || string.IsNullOrWhiteSpace(request.Mid) || string.IsNullOrWhiteSpace(request.Tid))
        {
            throw new CapabilityException("payment-terminal.invalid_request",
                "Faltan datos para la anulación de la Nota de Crédito (voidClientReference/referenceNumber/authorizationCode/mid/tid).");
        }

        return await _creditNoteVoid.VoidAsync(request, TerminalIgnoringClientCancellation);
    }

    private async Task<object?> JobStatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var jobId = context.Http.Request.Query["jobId"].ToString();
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new CapabilityException("payment-terminal.invalid_request", "Falta el parámetro 'jobId'.");
        }

        // The whole Job record is returned as stored, with no projection.
        return await _jobs.GetAsync(jobId, cancellationToken)
               ?? throw new CapabilityException("payment-terminal.job_not_found", "Job no encontrado.");
    }

    private sealed record MarkConsumeBody(string JobId, string ClientReference);

    private sealed record CompensateBody(string JobId, string Intent, bool Simulate = false);

    /// <summary>Máximo de huérfanos reportados al POS.</summary>
    private const int MaxPendingChargesReported = 20;
}
