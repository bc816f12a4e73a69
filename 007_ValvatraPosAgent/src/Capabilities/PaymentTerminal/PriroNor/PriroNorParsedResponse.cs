namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Respuesta de la PriroNor ya desglosada en campos con nombre (spec §3.4), para consumo
/// híbrido: cierra el cobro en silencio (happy path) o muestra un modal con la causa de un
/// rechazo (contingencia visible en sala). Es el espejo de respuesta de
/// <see cref="PriroNorFrameBuilder"/>.
/// </summary>
public sealed record PriroNorParsedResponse(
    string? MessageCode,
    string? AuthorizerCode,
    string? Lote,
    string? Secuencial,
    string? Authorization,
    string? Mid,
    string? Tid,
    decimal Total,
    decimal InterestAmount,
    string? Publicity,
    string? PublicityCode,
    string? Brand,
    string? Acquirer,
    string? CardHolder,
    string? ReadMode,
    string? MaskedPan,
    string? Bin,
    string? Expiry,
    string? EmvAid,
    string? EmvArqc,
    string? EmvTvr,
    string? EmvTsi,
    string? EmvCryptogram,
    int? CurrentNetwork,
    int? DeferredNetwork)
{
    /// <summary>
    /// Aprobada solo cuando coinciden el código de mensaje y el código de autorizador (regla de
    /// spec §3.7). El motivo legible lo da <c>PriroNorResponseCodes.Describe(AuthorizerCode)</c>.
    /// </summary>
    public bool IsApproved => MessageCode == PriroNorProtocol.SuccessCode && AuthorizerCode == PriroNorProtocol.SuccessCode;
}
