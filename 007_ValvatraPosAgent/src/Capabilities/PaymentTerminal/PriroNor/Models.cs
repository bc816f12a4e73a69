namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Trama que se va a enviar al equipo PriroNor, para su bitácora.
/// </summary>
public sealed record ProtocolFrameIntent(
    string JobId,
    string? Mid,
    string? Tid,
    string? OperationType,
    string? TransactionType,
    string SentFrame);

/// <summary>
/// Trama enviada al equipo PriroNor junto con la respuesta recibida y sus códigos.
/// </summary>
public sealed record ProtocolFrame(
    long Id,
    string JobId,
    string? Mid,
    string? Tid,
    long Seq,
    string? OperationType,
    string? TransactionType,
    string SentFrame,
    string? ReceivedFrame,
    string? MessageResponseCode,
    string? AuthorizerResponseCode,
    DateTime CreatedAtUtc,
    DateTime? RespondedAtUtc);
