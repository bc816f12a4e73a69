namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Resultado de uma autorização/crédito (síncrono OU reconstituído de evento assíncrono).
/// </summary>
/// <param name="Outcome">Resultado da autorização.</param>
/// <param name="MessageResponseCode">Campo 39 do HOST (ex.: "00" aprovada; "51" sem saldo).</param>
/// <param name="AuthorizerResponseCode">Campo 9 da TEF (ex.: "000" aprovada).</param>
/// <param name="ResponseMessage">Mensagem de resposta do HOST (quando presente).</param>
/// <param name="AuthorizationCode">NSU de autorização.</param>
/// <param name="ReferenceNumber">NSU de referência — chave para estorno/cancelamento.</param>
/// <param name="BatchNumber">Número de lote.</param>
/// <param name="CardMaskedPan">PAN mascarado.</param>
/// <param name="CardBin">BIN do cartão.</param>
/// <param name="CardBrandName">Bandeira (ex.: "MASTER_CRED").</param>
/// <param name="AcquirerName">Adquirente.</param>
/// <param name="CardHolderName">Nome impresso no cartão.</param>
/// <param name="EmvAid">AID EMV.</param>
/// <param name="ReadMode">ChipContact / ContactlessEmv / ContactlessMsd / MagStripe / Manual.</param>
/// <param name="InterestAmount">Juros embutidos, em decimal.</param>
/// <param name="CardExpiry">Validade MM/YY do cartão (só vem preenchido quando disponível).</param>
/// <param name="EmvCryptogram">Criptograma EMV (ARQC), quando disponível.</param>
/// <param name="AdvertisingMessage">Mensagem publicitária devolvida pelo adquirente.</param>
/// <param name="PublicityCode">Código do tipo da publicidade.</param>
/// <param name="SentFrame">Frame enviado ao host de pagamento. Apenas depuração.</param>
/// <param name="ReceivedFrame">Frame recebido do host de pagamento. Apenas depuração.</param>
public sealed record ChargeResult(
    CardOutcome Outcome,
    string MessageResponseCode,
    string AuthorizerResponseCode,
    string ResponseMessage,
    string? AuthorizationCode = null,
    string? ReferenceNumber = null,
    string? BatchNumber = null,
    string? CardMaskedPan = null,
    string? CardBin = null,
    string? CardBrandName = null,
    string? AcquirerName = null,
    string? CardHolderName = null,
    string? EmvAid = null,
    string? ReadMode = null,
    decimal InterestAmount = 0,
    string? CardExpiry = null,
    string? EmvCryptogram = null,
    string? AdvertisingMessage = null,
    string? PublicityCode = null,
    string? SentFrame = null,
    string? ReceivedFrame = null);
