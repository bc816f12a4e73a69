using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>The .NET adapter over the bridge host. Owns one real and one simulated host,
/// translates the host's statuses into card results, records the frame before and after
/// each operation, and lets only one operation run at a time.</summary>
public sealed class PriroNorBridgeCardPaymentTerminal : ICardPaymentTerminal, IAsyncDisposable
{
  public const string NotSentChargeMessage = "No se pudo comunicar con el PinPad. Intente de nuevo.";
  public const string UncertainChargeMessage = "No se pudo confirmar el cobro con el PinPad. Revise el aviso de cobros sin venta.";
  public const string VoidFailedMessage = "No se pudo anular el cobro en el terminal. El pago sigue aplicado.";
  public const string BusyMessage = "El PinPad está procesando otra operación. Espere a que termine.";
  internal const string StoppedBeforeSendMessage = "El agente se detuvo antes de enviar la operación.";
  public const string NotSentCode = "NS";

  /// <summary>Which operation is running, so each kind speaks with its own wording: a
  /// charge says one thing, a void another.</summary>
  internal enum OperationKind
  {
    Charge,
    Void,
    BatchClose
  }

  private static readonly JsonSerializerOptions AuditJson = new(JsonSerializerDefaults.Web);

  private readonly BridgeHost? _real;
  private readonly BridgeHost? _simulated;
  private readonly string? _realUnavailableReason;
  private readonly ICardProtocolFrameStore _frames;
  private readonly BridgeTimeouts _timeouts;
  private readonly ILogger<PriroNorBridgeCardPaymentTerminal> _logger;
  private readonly SemaphoreSlim _oneAtATime;

  public PriroNorBridgeCardPaymentTerminal(BridgeHost? real, string? realUnavailableReason,
    BridgeHost? simulated, ICardProtocolFrameStore frames, BridgeTimeouts timeouts,
    ILogger<PriroNorBridgeCardPaymentTerminal> logger, SemaphoreSlim? terminalGate = null)
  {
    // A gate passed in may be shared with other users of the same terminal; without one this
    // instance gets its own single-slot gate.
    _oneAtATime = terminalGate ?? new SemaphoreSlim(1, 1);
    _real = real;
    // The caller's reason is kept only when there is no real host; once a real host exists its own
    // LastFailure supplies the reason instead.
    _realUnavailableReason = real is null ? realUnavailableReason : null;
    _simulated = simulated;
    _frames = frames;
    _timeouts = timeouts;
    _logger = logger;
  }

  /// <summary>
  /// Available when the real host exists and its last failure is not the component rejection, or
  /// when a simulated host exists at all, so a rejected real host still counts as available if
  /// simulation is configured.
  /// </summary>
  public bool IsAvailable => _real is not null && !RealComponentRejected || _simulated is not null;
  /// <summary>The real host last failed because the official component is missing or
  /// modified.</summary>
  private bool RealComponentRejected =>
    string.Equals(_real?.LastFailure, BridgeHost.ComponentRejectedMessage, StringComparison.Ordinal);

  public string? UnavailableReason => _realUnavailableReason ?? _real?.LastFailure;
  public bool AllowsUnattendedBatchClose => false;
  public bool AllowsUnattendedCompensation => false;
  /// <summary>The charge deadline covers the host's one-time startup allowance plus the
  /// operation budget.</summary>
  public TimeSpan? OperationDeadline => BridgeHost.StartupAllowance + _timeouts.Operation;

  public void Warm()
  {
    // A running operation holds the gate; warming now would compete with it.
    if (_oneAtATime.CurrentCount == 0) return;
    // Wait(0) makes the check non-blocking: a second caller fails at once with the busy error
    // instead of waiting behind the running operation.
    _real?.Warm();
    _simulated?.Warm();
  }

  public async Task<ChargeResult> StartChargeAsync(ChargeRequest request, CardTerminalProgress progress,
    CancellationToken cancellationToken)
  {
    int? deferred = request.DeferredInstallments;
    var amount = new BridgeChargeAmount(request.Total, request.TaxableBase, request.ZeroBase, request.Tax);
    var parameters = new BridgeChargeParams(amount, deferred is > 0 ? "deferred" : "current",
      deferred ?? 0, request.HasInterest);
    // Deferred installments switch the plan to "deferred" with transaction type "02"; null or zero
    // installments send "current" with "01" and an installment count of 0.
    return await ExecuteAsync("charge", parameters, request.Mid, request.Tid, "PP", deferred is > 0 ? "02" : "01",
      request.Simulate, _timeouts.Operation, OperationKind.Charge, async () =>
      {
        // The real terminal never reports these steps; both sides emit the same three.
        await progress("presented", null, cancellationToken);
        await progress("reading", null, cancellationToken);
        await progress("authorizing", null, cancellationToken);
      }, cancellationToken);
  }

  public Task<ChargeResult> VoidAsync(VoidRequest request, CancellationToken cancellationToken) =>
    VoidByReferenceAsync(request.ReferenceNumber, request.Mid, request.Tid, request.Simulate, "03", cancellationToken);

  public Task<ChargeResult> ReverseAsync(ReverseRequest request, CancellationToken cancellationToken) =>
    VoidByReferenceAsync(request.ReferenceNumber, request.Mid, request.Tid, request.Simulate, "04", cancellationToken);

  public async Task<BatchControlResult> BatchControlAsync(BatchControlRequest request,
    CancellationToken cancellationToken)
  {
    var result = await ExecuteAsync("batchClose", null, request.Mid, request.Tid, "PC", "00",
      request.Simulate, _timeouts.BatchClose, OperationKind.BatchClose, null, cancellationToken);
    // Only the outcome, the message response code and the message carry over to a batch result;
    // authorization and card details are dropped.
    return new BatchControlResult(result.Outcome, result.MessageResponseCode, result.ResponseMessage);
  }

  public Task<ReadCardResult> ReadCardAsync(bool simulate, CancellationToken cancellationToken) =>
    // Card reading is not supported over this connection.
    Task.FromResult(new ReadCardResult(CardOutcome.Error, "20",
      "La lectura de tarjeta no está soportada por el terminal PriroNor 1.7.1 en conexión TCP."));

  private Task<ChargeResult> VoidByReferenceAsync(string reference, string mid, string tid, bool simulate,
    string transactionType, CancellationToken cancellationToken)
  {
    // An empty reference cannot be sent: counting it as transmitted would turn a local
    // validation failure into a phantom awaiting reconciliation.
    if (string.IsNullOrWhiteSpace(reference))
      return Task.FromResult(new ChargeResult(CardOutcome.NotSent, NotSentCode, NotSentCode, VoidFailedMessage));
    return ExecuteAsync("void", new BridgeVoidParams(reference), mid, tid, "PP", transactionType, simulate,
      _timeouts.Operation, OperationKind.Void, null, cancellationToken);
  }

  /// <summary>Runs one bridge operation under the gate. Writes the frame intent durably
  /// before the host call and records the response after the reply.</summary>
  private async Task<ChargeResult> ExecuteAsync(string method, object? parameters, string mid, string tid,
    string operation, string transactionType, bool simulate, TimeSpan timeout, OperationKind kind,
    Func<Task>? beforeSend, CancellationToken cancellationToken)
  {
    // Only one operation at a time; a second caller is told the terminal is busy rather
    // than queued.
    if (!_oneAtATime.Wait(0))
      throw new CapabilityException("payment-terminal.terminal_busy", BusyMessage, false);
    try
    {
      // The simulate flag alone picks the host; there is no fallback from a missing real host to
      // the simulated one.
      BridgeHost? host = simulate ? _simulated : _real;
      if (host is null)
      {
        string unavailable = simulate
          ? "Se solicitó una operación simulada pero la simulación no está permitida en este entorno."
          : _realUnavailableReason ?? "No hay conexión con el terminal de pago físico.";
        _logger.LogWarning("[PRIRONOR-BRIDGE] {Method} no enviado: {Reason}", method, unavailable);
        // No frame is intended, but the failure is signalled: a void or reversal must
        // surface as a failure the person can act on, not as silence.
        if (!simulate && kind == OperationKind.Charge && _realUnavailableReason is not null)
        {
          // A charge on a missing real host shows the host's own reason instead of the
          // generic text.
          return NotSent(kind, unavailable) with { ResponseMessage = _realUnavailableReason };
        }

        return NotSent(kind, unavailable);
      }

      // Zero means no intent was written, so the catch below closes a frame only when
      // WriteBeforeSendAsync returned an id.
      long frameId = 0;
      try
      {
        // The frame intent is written durably before the host is called.
        string auditJson = JsonSerializer.Serialize(new { method, parameters, simulate }, AuditJson);
        frameId = await _frames.WriteBeforeSendAsync(new ProtocolFrameIntent(null, mid, tid, operation,
          transactionType, auditJson), cancellationToken);
        if (beforeSend is not null) await beforeSend();
      }
      catch (Exception ex)
      {
        // Preparation failed before the host was called: nothing was sent, and the
        // reason may be a shutdown rather than a fault, so the log and the answer both
        // say which.
        bool stopping = ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
        if (stopping) _logger.LogInformation("[PRIRONOR-BRIDGE] {Method} no enviado: el agente se detuvo.", method);
        else _logger.LogWarning(ex, "[PRIRONOR-BRIDGE] {Method} no enviado: falló la preparación local.", method);
        // Close the durable intent the same way a send failure closes it, before
        // answering NotSent, so the frame does not stay open.
        if (frameId != 0) await RecordResponseAsync(frameId, null, NotSentCode, null);
        return NotSent(kind, stopping ? StoppedBeforeSendMessage : "No se pudo preparar la operación en el agente.");
      }

      BridgeCallOutcome outcome = await host.CallAsync(method, parameters, timeout, cancellationToken);
      // The mode check runs before CompleteAsync so that a reply from the wrong mode is mapped and
      // recorded under its downgraded status.
      outcome = CheckMode(outcome, host.Simulated, method);
      return await CompleteAsync(frameId, outcome, kind, cancellationToken);
    }
    finally
    {
      _oneAtATime.Release();
    }
  }

  private async Task<ChargeResult> CompleteAsync(long frameId, BridgeCallOutcome outcome,
    OperationKind kind, CancellationToken cancellationToken)
  {
    switch (outcome.Status)
    {
      case BridgeCallStatus.NotSent:
        await RecordResponseAsync(frameId, Received(outcome), NotSentCode, null);
        _logger.LogWarning("[PRIRONOR-BRIDGE] operación no enviada al PinPad: {Detail}", outcome.Detail);
        // The reinstall text is shown as it is, whatever the kind of operation.
        if (string.Equals(outcome.Detail, BridgeHost.ComponentRejectedMessage,
              StringComparison.Ordinal))
          return NotSent(kind, outcome.Detail) with { ResponseMessage = outcome.Detail };
        return NotSent(kind, outcome.Detail);
      case BridgeCallStatus.Busy:
        // Busy closes the frame as not sent before throwing, so the intent does not stay open
        // behind the exception.
        await RecordResponseAsync(frameId, null, NotSentCode, null);
        throw new CapabilityException("payment-terminal.terminal_busy", BusyMessage, false);
      // A Completed status without a result falls through to the default branch and is treated as
      // uncertain.
      case BridgeCallStatus.Completed when outcome.Result is { } completed:
        ChargeResult mapped = FromCompleted(completed, kind);
        await RecordResponseAsync(frameId, JsonSerializer.Serialize(completed, AuditJson),
          mapped.MessageResponseCode, mapped.AuthorizerResponseCode);
        if (mapped.Outcome is CardOutcome.Uncertain or CardOutcome.Timeout)
          _logger.LogWarning("[PRIRONOR-BRIDGE] desenlace incierto devuelto por la librería ({Code}).", mapped.MessageResponseCode);
        return mapped;
      default:
        // "TO" marks a timeout and "20" every other unfinished outcome; both are stored as the
        // message response code.
        string code = outcome.TimedOut ? "TO" : "20";
        await RecordResponseAsync(frameId, Received(outcome), code, null);
        _logger.LogWarning("[PRIRONOR-BRIDGE] desenlace incierto ({Code}): {Detail}", code, outcome.Detail);
        if (outcome.Result is { } result)
        {
          // A result the host returned despite an uncertain status keeps its card data, but its
          // approval is never trusted: the outcome is forced to Timeout or Uncertain.
          return Map(result, code) with
          {
            Outcome = outcome.TimedOut ? CardOutcome.Timeout : CardOutcome.Uncertain,
            ResponseMessage = UncertainMessage(kind, code, outcome.Detail)
          };
        }

        return new ChargeResult(outcome.TimedOut ? CardOutcome.Timeout : CardOutcome.Uncertain, code, code,
          UncertainMessage(kind, code, outcome.Detail));
    }
  }

  private async Task RecordResponseAsync(long frameId, string? receivedFrame, string messageResponseCode,
    string? authorizerResponseCode)
  {
    try
    {
      // Written off the cancellation token so a stopping agent still closes the frame.
      await _frames.WriteOnResponseAsync(frameId, receivedFrame, messageResponseCode, authorizerResponseCode,
        CancellationToken.None);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      _logger.LogError(ex, "[PRIRONOR-BRIDGE] no se pudo guardar la respuesta ({Code}) en el registro de operaciones; el desenlace se conserva.", messageResponseCode);
    }
  }

  private static string? Received(BridgeCallOutcome outcome) =>
    outcome.Result is null ? null : JsonSerializer.Serialize(outcome.Result, AuditJson);

  /// <summary>Maps a completed host result.</summary>
  /// <remarks>A response without a result code counts as "NR" when it carries no
  /// authorization and as "20" otherwise; a result that is not approved with code "TO"
  /// or "20" is uncertain, not a decline.</remarks>
  internal static ChargeResult FromCompleted(BridgeTransactionResult result, OperationKind kind)
  {
    // Example: an empty result code with authorization "123456" becomes "20" (uncertain); with no
    // authorization it becomes "NR" and stays a decline.
    string outcomeCode = !string.IsNullOrWhiteSpace(result.ResultCode) ? result.ResultCode
      : string.IsNullOrWhiteSpace(result.Authorization) ? "NR" : "20";
    var mapped = Map(result, outcomeCode);
    // Approval wins: an approved result keeps Approved even when its code is "TO" or "20".
    if (!result.Approved && outcomeCode is "TO" or "20")
    {
      return mapped with
      {
        Outcome = outcomeCode == "TO" ? CardOutcome.Timeout : CardOutcome.Uncertain,
        ResponseMessage = UncertainMessage(kind, outcomeCode, null)
      };
    }

    return mapped;
  }

  /// <summary>The one place wording is chosen for an uncertain operation: charges and
  /// voids use their own message, other kinds the host's detail or the code's
  /// description.</summary>
  private static string UncertainMessage(OperationKind kind, string code, string? detail) => kind switch
  {
    OperationKind.Charge => UncertainChargeMessage,
    OperationKind.Void => VoidFailedMessage,
    _ => detail ?? PriroNorResponseCodes.DescribeMessageCode(code)
  };

  /// <summary>A response from the wrong mode is never accepted: a simulated answer on
  /// the real path counts as not sent, a real answer on the simulated path as
  /// uncertain.</summary>
  internal BridgeCallOutcome CheckMode(BridgeCallOutcome outcome, bool expectedSimulated, string method)
  {
    // Pass-through cases: non-completed statuses, results without a Simulated mismatch, and
    // completed outcomes with no result.
    if (outcome is null || outcome.Status != BridgeCallStatus.Completed ||
        outcome.Result?.Simulated == expectedSimulated || outcome.Result is null)
      return outcome;
    _logger.LogCritical("[PRIRONOR-BRIDGE] {Method}: respuesta {Got} por el camino {Expected}; no se acepta.",
      method, outcome.Result.Simulated ? "simulada" : "real",
      expectedSimulated ? "simulado" : "real");
    // The asymmetry is deliberate per the summary: a simulated reply on the real path means no
    // real charge happened, while a real reply on the simulated path may have moved money.
    return outcome.Result.Simulated
      ? new BridgeCallOutcome(BridgeCallStatus.NotSent, outcome.Result, "Respuesta simulada en un cobro real.")
      : new BridgeCallOutcome(BridgeCallStatus.Uncertain, outcome.Result,
        "Respuesta real en un cobro simulado.");
  }

  /// <summary>The kind of operation decides the wording of an unsent result: a void must
  /// never report that no charge was sent.</summary>
  private static ChargeResult NotSent(OperationKind kind, string? detail) => new(CardOutcome.NotSent, NotSentCode,
    NotSentCode, kind switch
    {
      OperationKind.Charge => NotSentChargeMessage,
      OperationKind.Void => VoidFailedMessage,
      _ => detail ?? NotSentChargeMessage
    });

  /// <summary>Maps a host result to a charge result, keeping every value the host
  /// gave.</summary>
  private static ChargeResult Map(BridgeTransactionResult result, string code) => new(
    result.Approved ? CardOutcome.Approved : CardOutcome.Declined, code, code,
    result.Approved ? "Aprobada" : DeclineMessage(result.ResultText, code),
    result.Authorization, result.Reference, result.Batch, result.MaskedPan, result.Bin, result.Issuer,
    result.Acquirer, result.CardHolder, null, result.ReadMode, result.Interest, null, null,
    result.Advertising, null, result.SentFrame, result.ReceivedFrame);

  /// <summary>A code the table does not name keeps the host's own text.</summary>
  internal static string DeclineMessage(string? resultText, string code) =>
    !PriroNorResponseCodes.IsKnown(code) && !string.IsNullOrWhiteSpace(resultText)
      ? resultText
      : PriroNorResponseCodes.Describe(code);

  public async ValueTask DisposeAsync()
  {
    // Disposal waits for the running operation to release the gate, so hosts are never disposed
    // mid-call.
    await _oneAtATime.WaitAsync();
    try
    {
      if (_real is not null) await _real.DisposeAsync();
      if (_simulated is not null) await _simulated.DisposeAsync();
    }
    finally
    {
      _oneAtATime.Release();
    }
  }
}
