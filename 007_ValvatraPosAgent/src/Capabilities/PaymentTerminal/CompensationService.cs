using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Executes the compensation of a card payment that must be taken back: the
/// attended void (03) or the silent reversal (04), and the consume-state
/// transition recorded on the charge job. Every compensation runs under its own
/// durable job through the job registry, so a repeated call reports the work
/// already done instead of re-running a dialogue.
/// </summary>
public sealed class CompensationService : ICompensationService
{
    /// <summary>Job operation of the compensation.</summary>
    private const string CompensateOperation = "compensate";

    /// <summary>Durable job registry.</summary>
    private readonly IJobRegistry _jobs;

    /// <summary>The PinPad session proxy executing the void or reversal.</summary>
    private readonly ICardPaymentTerminal _terminal;

    /// <summary>Optional local consultation of the terminal's open batch, used to discard a voidable origin already closed.</summary>
    private readonly ICardBatchService? _batches;

    /// <summary>Technical log.</summary>
    private readonly ILogger<CompensationService> _logger;

    /// <summary>
    /// Message returned when a void (03) was not sent or not approved by the terminal.
    /// </summary>
    internal const string VoidNotConfirmedMessage =
        "No se pudo anular el cobro en el terminal. El pago sigue aplicado.";

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="jobs">Job registry.</param>
    /// <param name="terminal">Terminal proxy.</param>
    /// <param name="batches">Optional batch consultation; when null no batch check is performed.</param>
    /// <param name="logger">Log.</param>
    public CompensationService(IJobRegistry jobs, ICardPaymentTerminal terminal,
        ILogger<CompensationService> logger, ICardBatchService? batches = null)
    {
        _jobs = jobs;
        _terminal = terminal;
        _batches = batches;
        _logger = logger;
    }

    /// <summary>
    /// Asks the local batch service whether the terminal's open batch is still the one
    /// the charge settled in. Returns true when no check can be made (no batch service,
    /// no MID/TID) or when the charge never settled; false when the charge carries no
    /// batch number or the open batch differs from it.
    /// </summary>
    private async Task<bool> CanStillVoidAsync(CapabilityJob chargeJob, CancellationToken cancellationToken)
    {
        if (_batches == null || string.IsNullOrEmpty(chargeJob.Mid) || string.IsNullOrEmpty(chargeJob.Tid))
        {
            return true;
        }

        if (chargeJob.State != JobState.Succeeded)
        {
            // The charge never settled, so the void is always meaningful.
            return true;
        }

        if (chargeJob.Lote is not { } lote)
        {
            // Without a batch number the origin cannot be confirmed voidable.
            return false;
        }

        var currentLote = await _batches.GetOpenLoteAsync(chargeJob.Mid, chargeJob.Tid, cancellationToken);
        return currentLote == lote;
    }

    /// <summary>
    /// Compensates the charge recorded by <paramref name="chargeJob"/>.
    /// </summary>
    /// <param name="chargeJob">The applied charge job.</param>
    /// <param name="intent">Voiding intends an attended void (03); Reversal a silent reversal (04).</param>
    /// <param name="simulate">Whether the executed dialogues must be marked as simulated.</param>
    public async Task<CompensationResult> CompensateAsync(CapabilityJob chargeJob, CompensationIntent intent,
        bool simulate, CancellationToken cancellationToken)
    {
        // Charges already in a final consume state return before any job is created or the
        // terminal is touched.
        if (chargeJob.ConsumeState is "CONSUMED" or "REVERSED" or "VOIDED")
        {
            return new CompensationResult("skipped", null, $"El cobro ya está en estado '{chargeJob.ConsumeState}'.");
        }

        // Checked before the batch test and before any job exists, so orphan states only proceed
        // with a Void intent.
        if (chargeJob.ConsumeState is "ORPHAN_NEEDS_VOID" or "ORPHAN_ACKNOWLEDGED"
            && intent != CompensationIntent.Void)
        {
            // The charge is alive on the terminal: a silent reversal could never cancel it,
            // only an attended void can.
            return new CompensationResult("needs_manual_void", null,
                "El cobro sigue vivo: requiere una anulación atendida.");
        }

        // Runs for every intent, reversal included, and before the compensation job is created, so
        // a closed batch leaves no job behind. A succeeded charge with no batch number also stops
        // here.
        if (!await CanStillVoidAsync(chargeJob, cancellationToken))
        {
            // The terminal's open batch has moved on: the charge can no longer be voided
            // and must be reconciled with the acquirer.
            var closedMessage = "El lote del terminal ya se cerró: este cobro no puede anularse y debe conciliarse "
                + "contra el adquirente.";
            return new CompensationResult("batch_closed", null, closedMessage);
        }
        // The job is keyed by the charge's job id, so every call for one charge meets the same
        // compensation job, and its state below decides whether to replay, report, retry or run. A
        // Pending job has no case and falls through to the claim.
        var compJob = await _jobs.CreateAsync("payment-terminal", CompensateOperation,
            chargeJob.JobId, null, null, null, cancellationToken);

        switch (compJob.State)
        {
            case JobState.Succeeded:
            {
                // A compensation already done is replayed from its stored result, except a
                // previous orphan that an attended void intent may retry.
                var outcome = ReadResult(compJob.Result)
                    ?? new CompensationResult("skipped", null, "Compensación previa.");

                // Outcomes without a mapping, such as skipped, leave the charge's consume state
                // untouched on replay.
                var replayConsumeState = outcome.Outcome switch
                {
                    "reversed" => "REVERSED",
                    "voided" => "VOIDED",
                    "needs_manual_void" => "ORPHAN_NEEDS_VOID",
                    _ => null
                };

                if (outcome.Outcome == "needs_manual_void" && intent == CompensationIntent.Void)
                {
                    // Deliberate retry of the previous orphan: re-Pending the job and let the
                    // dialogue execute the compensation again.
                    await _jobs.UpdateAsync(compJob.JobId, JobState.Pending,
                        null, null, cancellationToken);
                    // Leaves the switch and continues to the claim with the same job.
                    break;
                }

                // The job update and the charge mark after a run are separate calls. Re-marking
                // here lets a replay bring the charge in line with a job that already reached
                // Succeeded.
                if (replayConsumeState != null)
                {
                    await _jobs.MarkCompensatedAsync(chargeJob.JobId, replayConsumeState, cancellationToken);
                }
                return outcome;
            }
            case JobState.Running:
            {
                return new CompensationResult("in_progress", null, "Compensación en curso por otro proceso.");
            }
            case JobState.Failed:
            {
                // A previous compensation did not finish cleanly. Only an attended void
                // intent may retry it; any other intent marks the charge for manual review.
                if (intent != CompensationIntent.Void)
                {
                    // The charge is marked before returning, so later calls stop at the orphan
                    // check above unless the intent is Void.
                    await _jobs.MarkCompensatedAsync(chargeJob.JobId, "ORPHAN_NEEDS_VOID", cancellationToken);
                    _logger.LogWarning("Compensación previa del cobro {JobId} quedó en Failed; se marca para revisión " +
                        "manual (no se re-ejecuta).", chargeJob.JobId);
                    return new CompensationResult("needs_manual_void", null, "Una compensación previa falló; requiere revisión manual.");
                }

                // Attended retry: reuse the failed job, re-Pending it and let the dialogue execute.
                _logger.LogInformation("Reintento ATENDIDO de la compensación del cobro {JobId} tras un intento " +
                    "fallido.", chargeJob.JobId);
                await _jobs.UpdateAsync(compJob.JobId, JobState.Pending, null, null, cancellationToken);
                break;
            }
        }

        // The claim can be lost to another process that took the job after creation, including on
        // a retry. The loser reports in_progress and touches nothing.
        var claimed = await _jobs.TryClaimRunningAsync(compJob.JobId, cancellationToken);
        if (!claimed)
        {
            return new CompensationResult("in_progress", null, "Compensación en curso por otro proceso.");
        }

        // A fortuitous cancellation must not compensate a charge whose state was settled in
        // the meantime: re-read the charge at claim time and only proceed when it still has
        // no consume state; otherwise return the claimed job to Pending.
        if (intent == CompensationIntent.Fortuitous)
        {
            // A missing charge is treated like a settled one, and nothing is sent.
            var current = await _jobs.GetAsync(chargeJob.JobId, cancellationToken);
            if (current is null || current.ConsumeState != null)
            {
                await _jobs.UpdateAsync(compJob.JobId, JobState.Pending, null, null, cancellationToken);
                return new CompensationResult("skipped", null,
                    "El cobro dejó de ser huérfano antes de compensar.");
            }
        }

        // An exception leaves the job Failed. The next call with a non-Void intent then marks the
        // charge ORPHAN_NEEDS_VOID instead of running again.
        CompensationResult result;
        string? consumeState;
        try
        {
            (result, consumeState) = await DecideAndExecuteAsync(chargeJob, intent, simulate, cancellationToken);
        }
        catch (Exception ex)
        {
            // The job is recorded as Failed with a capability error before rethrowing.
            var error = new CapabilityError("payment-terminal.process_error",
                "Falló la compensación del cobro.", Retryable: true, Details: null);
            await _jobs.UpdateAsync(compJob.JobId, JobState.Failed, null, error, CancellationToken.None);
            _logger.LogError(ex, "Falló la compensación del cobro {JobId} ({Mid}/{Tid}).",
                chargeJob.JobId, chargeJob.Mid, chargeJob.Tid);
            throw;
        }

        // Not sent: leave the compensation job Pending so a later intent can retry.
        if (consumeState == null)
        {
            await _jobs.UpdateAsync(compJob.JobId, JobState.Pending, null, null, CancellationToken.None);
            _logger.LogInformation("Anulación del cobro {JobId} ({Mid}/{Tid}) no enviada al PinPad; se puede " +
                "reintentar.", chargeJob.JobId, chargeJob.Mid, chargeJob.Tid);
            return result;
        }

        // Reached by approved results and by needs_manual_void results, which also carry a consume
        // state. The latter stay open to a later Void intent through the replay branch.
        await _jobs.UpdateAsync(compJob.JobId, JobState.Succeeded, result, null, CancellationToken.None);
        await _jobs.MarkCompensatedAsync(chargeJob.JobId, consumeState, CancellationToken.None);

        _logger.LogInformation("Compensación {Outcome} ({Type}) del cobro {JobId} ({Mid}/{Tid}).",
            result.Outcome, result.CompensationType, chargeJob.JobId, chargeJob.Mid, chargeJob.Tid);

        return result;
    }

    /// <summary>
    /// Runs the void (03) for a void intent. Otherwise runs the reversal (04) when the
    /// charge is still the last job of its terminal, or records it as needing a manual void.
    /// </summary>
    private async Task<(CompensationResult Result, string? ConsumeState)> DecideAndExecuteAsync(
        CapabilityJob chargeJob, CompensationIntent intent, bool simulate, CancellationToken cancellationToken)
    {
        // Missing or non-string result fields are sent to the terminal as empty strings, not null.
        var referenceNumber = ReadString(chargeJob.Result, "referenceNumber") ?? string.Empty;
        var authorizationCode = ReadString(chargeJob.Result, "authorizationCode") ?? string.Empty;

        if (intent == CompensationIntent.Void)
        {
            var voidResult = await _terminal.VoidAsync(
                new VoidRequest(referenceNumber, authorizationCode, chargeJob.Mid, chargeJob.Tid, simulate),
                cancellationToken);

            // NotSent is singled out only for the void. Its null consume state sends the job back
            // to Pending.
            if (voidResult.Outcome == CardOutcome.NotSent)
            {
                return (new CompensationResult("not_sent", null, VoidNotConfirmedMessage), null);
            }

            return ToCompensationOutcome(voidResult, "voided", "03", "Anulación (03) ejecutada.",
                "La anulación (03)", "VOIDED", VoidNotConfirmedMessage);
        }

        // The silent reversal (04) is only issued when the charge is the last job of its terminal.
        if (!string.IsNullOrEmpty(chargeJob.Mid) && !string.IsNullOrEmpty(chargeJob.Tid))
        {
            // No query is made unless both MID and TID are present, and no reversal is sent when
            // the registry returns no last job. Both cases fall to needs_manual_void.
            var lastPartial = await _jobs.GetLastForTerminalAsync(chargeJob.Mid, chargeJob.Tid, cancellationToken);
            if (lastPartial != null && lastPartial.JobId == chargeJob.JobId)
            {
                var reversalResult = await _terminal.ReverseAsync(
                    new ReverseRequest(referenceNumber, chargeJob.Mid, chargeJob.Tid, simulate), cancellationToken);
                // No not-confirmed message is passed here, so every non-approved reversal, NotSent
                // included, ends as needs_manual_void with the response codes.
                return ToCompensationOutcome(reversalResult, "reversed", "04",
                    "Reverso (04) ejecutado.", "El reverso (04)", "REVERSED");
            }
        }

        // The charge is no longer the last transaction of its terminal: a silent reversal
        // cannot cancel it, so it is recorded as needing a manual void.
        return (new CompensationResult("needs_manual_void", null,
            "El cobro no es el último PP del terminal: requiere anulación (03) manual card-present."),
            "ORPHAN_NEEDS_VOID");
    }

    /// <summary>
    /// Translates a void or reversal terminal outcome: the success consume state is only
    /// applied when the terminal approves the operation.
    /// </summary>
    private static (CompensationResult Result, string? ConsumeState) ToCompensationOutcome(ChargeResult terminalResult,
        string successOutcome, string code, string successMessage, string actionLabel, string successConsumeState,
        string? notConfirmedMessage = null)
    {
        // Declined always shows the response codes. Other non-approved outcomes use the caller's
        // message when one is given, so a void with any outcome other than Approved or Declined
        // gets VoidNotConfirmedMessage.
        if (terminalResult.Outcome != CardOutcome.Approved)
        {
            // Any non-approved outcome keeps the charge awaiting an attended void.
            return (new CompensationResult("needs_manual_void", null,
                notConfirmedMessage != null && terminalResult.Outcome != CardOutcome.Declined
                    ? notConfirmedMessage
                    : $"{actionLabel} no fue aprobada por el terminal " +
                      $"({terminalResult.MessageResponseCode}/{terminalResult.AuthorizerResponseCode}); requiere revisión manual."),
                "ORPHAN_NEEDS_VOID");
        }

        return (new CompensationResult(successOutcome, code, successMessage), successConsumeState);
    }

    /// <summary>
    /// Reads the result already executed from the job, or null when it is not a JSON object.
    /// </summary>
    private static CompensationResult? ReadResult(object? result)
    {
        if (result is not System.Text.Json.JsonElement element)
        {
            return null;
        }
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }
        // A missing outcome reads as skipped, which replays without re-marking the charge.
        return new CompensationResult(
            ReadString(result, "outcome") ?? "skipped",
            ReadString(result, "compensationType"),
            ReadString(result, "message"));
    }

    /// <summary>
    /// Reads an element of the job result when it is a <see cref="System.Text.Json.JsonElement"/>
    /// with a string, or null if missing / not a string.
    /// </summary>
    private static string? ReadString(object? result, string property)
    {
        if (result is not System.Text.Json.JsonElement element)
        {
            return null;
        }
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }
        return element.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
