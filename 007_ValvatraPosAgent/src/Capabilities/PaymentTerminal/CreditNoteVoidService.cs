using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Cancellation request of an issued Card N/C. The origin of the void (03) is
/// the sale's reference and authorization code. <paramref name="Mid"/> and
/// <paramref name="Tid"/> address which terminal executes the void (03).
/// </summary>
public sealed record CreditNoteVoidRequest(
    string VoidClientReference,
    string ReferenceNumber,
    string AuthorizationCode,
    string Mid,
    string Tid,
    bool Simulate = false);

/// <summary>
/// Cancellation outcome of the N/C. When the terminal does not approve the
/// void, the result is not approved and surfaces for attended handling.
/// <paramref name="SentFrame"/> and <paramref name="ReceivedFrame"/> carry the
/// void (03) dialogue echo, persisted in the job result.
/// </summary>
public sealed record CreditNoteVoidResult(
    string Outcome,
    bool Approved,
    string? CompensationReference,
    string Message,
    string? SentFrame = null,
    string? ReceivedFrame = null);

/// <summary>
/// Cancellation of an issued Card N/C. Uses a durable job keyed by the caller's
/// void reference, so a replay re-uses the job and performs no additional
/// dialogue: the void can only be executed once against the terminal.
/// </summary>
public sealed class CreditNoteVoidService : ICreditNoteVoidService
{
    /// <summary>Job operation.</summary>
    private const string VoidOperation = "voidCreditNote";

    /// <summary>Durable job registry.</summary>
    private readonly IJobRegistry _jobs;

    /// <summary>The PinPad session proxy executing the void.</summary>
    private readonly ICardPaymentTerminal _terminal;

    /// <summary>Technical log.</summary>
    private readonly ILogger<CreditNoteVoidService> _logger;

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="jobs">Job registry.</param>
    /// <param name="terminal">Terminal proxy.</param>
    /// <param name="logger">Log.</param>
    public CreditNoteVoidService(IJobRegistry jobs, ICardPaymentTerminal terminal,
        ILogger<CreditNoteVoidService> logger)
    {
        _jobs = jobs;
        _terminal = terminal;
        _logger = logger;
    }

    /// <summary>
    /// Cancels the N/C by voiding (03) the sale's origin under a durable job.
    /// </summary>
    /// <remarks>
    /// A previous successful run replays its stored result; a running one reports
    /// the work in progress; a failed one is left for manual review. When the void
    /// is not sent or the terminal is busy, the job returns to Pending so a later
    /// request may retry. Otherwise the job lands on Succeeded with either the
    /// approved void or a needs_manual_void result.
    /// </remarks>
    public async Task<CreditNoteVoidResult> VoidAsync(CreditNoteVoidRequest request, CancellationToken cancellationToken)
    {
        // The job is keyed by the caller's VoidClientReference, so a repeated request with the
        // same reference meets the same job and its state decides what happens. A Pending job
        // falls through to the claim.
        var anchor = await _jobs.CreateAsync("payment-terminal", VoidOperation, request.VoidClientReference,
            null, null, null, cancellationToken);

        // Every stored result replays, needs_manual_void included, so a not-approved void is never
        // sent again under the same reference.
        if (anchor.State == JobState.Succeeded)
        {
            return ReadResult(anchor.Result) ?? new CreditNoteVoidResult("skipped", false, null, "Anulación previa.");
        }

        if (anchor.State == JobState.Running)
        {
            // Reported as skipped, not in_progress, so only the message tells it apart from a
            // replay without a stored result.
            return new CreditNoteVoidResult("skipped", false, null, "Anulación en curso por otro proceso.");
        }

        if (anchor.State == JobState.Failed)
        {
            // A previous attempt failed: leave it to the operator for review; never
            // re-run a void that may already have touched the device.
            _logger.LogWarning("La anulación previa de la N/C {Ref} quedó en Failed; requiere revisión manual (no se " +
                "re-ejecuta).", request.VoidClientReference);
            return new CreditNoteVoidResult("needs_manual_void", false, null,
                "Una anulación previa falló; requiere revisión manual.");
        }

        // Losing the claim means another process took the job after creation, so no dialogue is
        // started.
        var claimed = await _jobs.TryClaimRunningAsync(anchor.JobId, cancellationToken);
        if (!claimed)
        {
            return new CreditNoteVoidResult("skipped", false, null, "Anulación en curso por otro proceso.");
        }

        ChargeResult terminalResult;
        try
        {
            terminalResult = await _terminal.VoidAsync(
                new VoidRequest(request.ReferenceNumber, request.AuthorizationCode, request.Mid, request.Tid,
                    request.Simulate),
                cancellationToken);
        }
        catch (CapabilityException busy) when (busy.Code == "payment-terminal.terminal_busy")
        {
            // The terminal is busy with another transaction: the job returns to
            // Pending so the void can be retried.
            await _jobs.UpdateAsync(anchor.JobId, JobState.Pending, null, null, CancellationToken.None);
            // Rethrown with the job already back to Pending. CancellationToken.None keeps that
            // reset from being skipped by a cancelled request.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, leaves the job Failed. Later requests
            // with this reference then stop at the Failed check instead of retrying.
            var error = new CapabilityError("payment-terminal.process_error",
                "Falló la anulación (03) de la Nota de Crédito.", Retryable: true, Details: null);
            await _jobs.UpdateAsync(anchor.JobId, JobState.Failed, null, error, CancellationToken.None);
            _logger.LogError(ex, "Falló la anulación de la N/C {Ref}.", request.VoidClientReference);
            throw;
        }

        if (terminalResult.Outcome == CardOutcome.NotSent)
        {
            // NotSent is the only terminal outcome that reopens the job. Its message comes from
            // the terminal response.
            await _jobs.UpdateAsync(anchor.JobId, JobState.Pending, null, null, CancellationToken.None);
            return new CreditNoteVoidResult("not_sent", false, null, terminalResult.ResponseMessage);
        }

        // The compensation reference falls back to the sale's reference when the terminal returns
        // none. The dialogue frames are kept only on approved voids.
        var result = terminalResult.Outcome == CardOutcome.Approved
            ? new CreditNoteVoidResult("voided", true,
                terminalResult.ReferenceNumber ?? request.ReferenceNumber, "Anulación (03) ejecutada.",
                terminalResult.SentFrame, terminalResult.ReceivedFrame)
            : new CreditNoteVoidResult("needs_manual_void", false, null,
                $"La anulación (03) no fue aprobada por el terminal " +
                $"({terminalResult.MessageResponseCode}/{terminalResult.AuthorizerResponseCode}); requiere revisión manual.");

        // Approved and not-approved results both land on Succeeded, so either one is what later
        // replays return.
        await _jobs.UpdateAsync(anchor.JobId, JobState.Succeeded, result, null, CancellationToken.None);

        _logger.LogInformation("Anulación de la N/C {Ref}: {Outcome}.", request.VoidClientReference, result.Outcome);
        return result;
    }

    /// <summary>
    /// Reads the result already executed from the job, or null when it is not a JSON object.
    /// </summary>
    private static CreditNoteVoidResult? ReadResult(object? result)
    {
        if (result is not System.Text.Json.JsonElement element)
        {
            return null;
        }
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }
        // Approved reads true only for a JSON true literal, so a missing or non-boolean property
        // gives false. A missing outcome gives skipped.
        return new CreditNoteVoidResult(
            ReadString(result, "outcome") ?? "skipped",
            element.TryGetProperty("approved", out var approved)
                && approved.ValueKind == System.Text.Json.JsonValueKind.True,
            ReadString(result, "compensationReference"),
            ReadString(result, "message"),
            ReadString(result, "sentFrame"),
            ReadString(result, "receivedFrame"));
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
