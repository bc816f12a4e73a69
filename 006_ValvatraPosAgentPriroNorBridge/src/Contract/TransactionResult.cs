/*
 * Flat result of a charge, void or batch close, filled either by the gateway's Map from the
 * library object or by the simulator. Text fields are null when absent, and Interest and Total
 * default to 0. The card number arrives masked, and Simulated is set to true only by the
 * simulator.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class TransactionResult
{
    public bool Simulated { get; set; }
    public string? ResultCode { get; set; }
    public string? ResultText { get; set; }
    public bool Approved { get; set; }
    public string? Authorization { get; set; }
    public string? Reference { get; set; }
    public string? Batch { get; set; }
    public string? MaskedPan { get; set; }
    public string? Bin { get; set; }
    public string? CardHolder { get; set; }
    public string? Issuer { get; set; }
    public string? Acquirer { get; set; }
    public string? ReadMode { get; set; }
    public string? CardType { get; set; }
    public string? CreditType { get; set; }
    /// <summary>
    /// Kept as text, for example "0" or "6", as the library reports it.
    /// </summary>
    public string? Installments { get; set; }
    public decimal Interest { get; set; }
    public decimal Total { get; set; }
    public string? Advertising { get; set; }
    public string? TerminalId { get; set; }
    public string? MerchantId { get; set; }
    public string? Date { get; set; }
    public string? Time { get; set; }
    public string? SentFrame { get; set; }
    public string? ReceivedFrame { get; set; }
}
