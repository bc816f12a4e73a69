/*
 * Runs card operations against a PriroNor terminal. Each public method builds a frame, stores it
 * in the frame store before sending, and exchanges it over the real or simulated transport chosen
 * by the request's Simulate flag. The reply is then parsed and stored against the same frame id.
 * Transport failures become the codes "TO" for a timeout and "20" otherwise, which ResolveOutcome
 * turns into Timeout or Error; any other code becomes Approved or Declined from the parsed
 * approval flag. The charge path inlines this sequence so it can report progress stages, while the
 * other operations share ExchangeAsync.
 */
namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// PriroNor implementation of <see cref="ICardPaymentTerminal"/>: builds Latin-American
/// positional frames (<see cref="PriroNorFrameBuilder"/>), exchanges them over the selected
/// transport (real vs simulated, decided per operation), maps the response code to a uniform
/// outcome, and persists every sent/received frame (modular SPEC §3, decision D2).
/// </summary>
public sealed class PriroNorCardPaymentTerminal(
	PriroNorFrameBuilder builder,
	PriroNorFrameParser parser,
	IPriroNorTransport realTransport,
	IPriroNorTransport simulatedTransport,
	ICardProtocolFrameStore frames,
	PaymentTerminalOptions.PriroNorOptions options,
	ILogger<PriroNorCardPaymentTerminal> logger) : ICardPaymentTerminal
{
	/// <inheritdoc />
	/// <remarks>
	/// True for the real transport or the simulator. It does not prove the physical device is
	/// physically connected and ready — real reachability is confirmed on the first operation
	/// (test connection), when a transport failure surfaces as a declined/timeout outcome.
	/// </remarks>
	public bool IsAvailable => realTransport != null || simulatedTransport != null;

	/// <summary>
	/// Throws PriroNorTransportException when the requested transport is null, so the callers'
	/// catch blocks record it like any other transport failure and it never escapes as a raw
	/// exception.
	/// </summary>
	private IPriroNorTransport SelectTransport(bool simulate)
	{
		return simulate
			? simulatedTransport ?? throw new PriroNorTransportException("Se solicitó una operación simulada pero no hay transporte simulado disponible.")
			: realTransport ?? throw new PriroNorTransportException("No hay conexión con el terminal de pago físico.");
	}

	/// <inheritdoc />
	public async Task<ChargeResult> StartChargeAsync(ChargeRequest request, CardTerminalProgress progress, CancellationToken cancellationToken)
	{
		await progress("presented", null, cancellationToken);
		// The deferred code output is discarded; only the transaction type ("01" current, "02"
		// deferred) is recorded with the stored frame.
		string sentFrame = builder.BuildCharge(request, out string transactionType, out _);
		await progress("reading", null, cancellationToken);
		// The frame is persisted before the exchange, so a sent attempt is on record even if the
		// terminal never answers. The returned id links the later response write to this row.
		long frameId = await frames.WriteBeforeSendAsync(new ProtocolFrameIntent(null, request.Mid, request.Tid, "PP", transactionType, sentFrame), cancellationToken);

		await progress("authorizing", null, cancellationToken);
		string received;
		PriroNorParsedResponse parsed;
		try
		{
			// Only PriroNorTransportException is caught; a parse failure or cancellation
			// propagates and leaves the stored frame without a response.
			received = await SelectTransport(request.Simulate).ExchangeAsync(sentFrame, cancellationToken);
			parsed = parser.Parse(received);
			await frames.WriteOnResponseAsync(frameId, received, parsed.MessageCode, parsed.AuthorizerCode, cancellationToken);
		}
		catch (PriroNorTransportException transportException)
		{
			// A timeout is recorded as "TO" and any other transport failure as "20"; these same
			// codes drive the outcome mapping in ResolveOutcome.
			string code = transportException.IsTimeout ? "TO" : "20";
			await frames.WriteOnResponseAsync(frameId, null, code, null, cancellationToken);
			logger.LogWarning(transportException, "[PRIRONOR] startCharge transport failure (timeout={Timeout})", transportException.IsTimeout);
			// The failure result carries the code as both message and authorizer code, with its
			// description from the message-code table. Only the sent frame is attached, since
			// nothing was received.
			return new ChargeResult(transportException.IsTimeout ? CardOutcome.Timeout : CardOutcome.Error, code, code, PriroNorResponseCodes.DescribeMessageCode(code), null, null, null, null, null, null, null, null, null, null, 0, null, null, null, null, sentFrame, null);
		}

		return MapCharge(parsed, sentFrame, received);
	}

	/// <inheritdoc />
	public async Task<ChargeResult> VoidAsync(VoidRequest request, CancellationToken cancellationToken)
	{
		string sentFrame = builder.BuildVoid(request);
		// Void keeps both the sent and received frames on its result.
		var (parsed, received) = await ExchangeAsync(sentFrame, request.Mid, request.Tid, "03", request.Simulate, cancellationToken);
		return MapCharge(parsed, sentFrame, received);
	}

	/// <inheritdoc />
	public async Task<ChargeResult> ReverseAsync(ReverseRequest request, CancellationToken cancellationToken)
	{
		string sentFrame = builder.BuildReverse(request);
		var (parsed, _) = await ExchangeAsync(sentFrame, request.Mid, request.Tid, "04", request.Simulate, cancellationToken);
		// Reverse results carry neither the sent nor the received frame.
		return MapCharge(parsed);
	}

	/// <inheritdoc />
	public async Task<BatchControlResult> BatchControlAsync(BatchControlRequest request, CancellationToken cancellationToken)
	{
		string sentFrame = builder.BuildBatchControl(request);
		var (parsed, _) = await ExchangeAsync(sentFrame, request.Mid, request.Tid, "00", request.Simulate, cancellationToken);
		CardOutcome outcome = ResolveOutcome(parsed);
		// An approved batch reports the authorizer code with the fixed text "AUTORIZADO"; any
		// other outcome reports the message code with the authorizer code's description.
		return new BatchControlResult(outcome, parsed.IsApproved ? parsed.AuthorizerCode : parsed.MessageCode, outcome == CardOutcome.Approved ? "AUTORIZADO" : PriroNorResponseCodes.Describe(parsed.AuthorizerCode));
	}

	/// <inheritdoc />
	public async Task<ReadCardResult> ReadCardAsync(bool simulate, CancellationToken cancellationToken)
	{
		string sentFrame = builder.BuildReadCard();
		// Reading a card sends no MID or TID, so the stored frame has both null.
		var (parsed, _) = await ExchangeAsync(sentFrame, null, null, "00", simulate, cancellationToken);
		CardOutcome outcome = ResolveOutcome(parsed);
		return new ReadCardResult(outcome, parsed.IsApproved ? parsed.AuthorizerCode : parsed.MessageCode, outcome == CardOutcome.Approved ? "AUTORIZADO" : PriroNorResponseCodes.Describe(parsed.AuthorizerCode), parsed.Bin, parsed.Brand, parsed.MaskedPan, parsed.CurrentNetwork, parsed.DeferredNetwork);
	}

	private async Task<(PriroNorParsedResponse Parsed, string? Received)> ExchangeAsync(string sentFrame, string? mid, string? tid, string transactionType, bool simulate, CancellationToken cancellationToken)
	{
		// For type "00" frames the message type is read from the assembled frame. Four header
		// characters precede the body, so index 4 starts MTIP, giving "PC" for batch control and
		// "LT" for a card read; void and reverse always record "PP".
		string messageType = transactionType == "00" ? sentFrame.Substring(4, 2) : "PP";
		long frameId = await frames.WriteBeforeSendAsync(new ProtocolFrameIntent(null, mid, tid, messageType, transactionType, sentFrame), cancellationToken);
		try
		{
			string received = await SelectTransport(simulate).ExchangeAsync(sentFrame, cancellationToken);
			PriroNorParsedResponse parsed = parser.Parse(received);
			await frames.WriteOnResponseAsync(frameId, received, parsed.MessageCode, parsed.AuthorizerCode, cancellationToken);
			return (parsed, received);
		}
		catch (PriroNorTransportException transportException)
		{
			string code = transportException.IsTimeout ? "TO" : "20";
			await frames.WriteOnResponseAsync(frameId, null, code, null, cancellationToken);
			// On transport failure a response is synthesized with the code in both code positions,
			// the caller's MID and TID, zeros in the numeric positions and every other field null.
			// Callers then map it through the same outcome path as a real reply.
			return (new PriroNorParsedResponse(code, code, null, null, null, mid, tid, 0, 0, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null), null);
		}
	}

	private static ChargeResult MapCharge(PriroNorParsedResponse parsed, string? sentFrame = null, string? receivedFrame = null)
	{
		CardOutcome outcome = ResolveOutcome(parsed);
		// Timeout and error describe the message code, since that holds "TO" or "20"; approved and
		// declined describe the authorizer code.
		string description = outcome switch
		{
			CardOutcome.Approved => PriroNorResponseCodes.Describe(parsed.AuthorizerCode),
			CardOutcome.Timeout or CardOutcome.Error => PriroNorResponseCodes.DescribeMessageCode(parsed.MessageCode),
			_ => PriroNorResponseCodes.Describe(parsed.AuthorizerCode)
		};
		return new ChargeResult(outcome, parsed.MessageCode, parsed.AuthorizerCode, description, parsed.Authorization, parsed.Secuencial, parsed.Lote, parsed.MaskedPan, parsed.Bin, parsed.Brand, parsed.Acquirer, parsed.CardHolder, parsed.EmvAid, parsed.ReadMode, parsed.InterestAmount, parsed.Expiry, parsed.EmvCryptogram, parsed.Publicity, parsed.PublicityCode, sentFrame, receivedFrame);
	}

	private static CardOutcome ResolveOutcome(PriroNorParsedResponse parsed)
	{
		// "TO" and "20" are checked before the approval flag, so a synthesized failure response
		// yields Timeout or Error regardless of that flag.
		return parsed.MessageCode switch
		{
			"TO" => CardOutcome.Timeout,
			"20" => CardOutcome.Error,
			_ => parsed.IsApproved ? CardOutcome.Approved : CardOutcome.Declined
		};
	}
}
