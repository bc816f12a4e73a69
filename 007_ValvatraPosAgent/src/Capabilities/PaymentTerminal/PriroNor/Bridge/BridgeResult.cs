namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>
/// Parameters of a card charge sent across the bridge: the amount, the credit
/// type, the number of installments and whether they carry interest.
/// </summary>
public sealed record BridgeChargeParams(
    BridgeChargeAmount Amount,
    string CreditType,
    int Installments,
    bool HasInterest);

/// <summary>Parameters of a void of a previous transaction.</summary>
public sealed record BridgeVoidParams(string Reference);

/// <summary>
/// Health of the bridge: its protocol version, its mode, and the payment
/// component's version / presence.
/// </summary>
public sealed record BridgeHealth(
    int ProtocolVersion,
    string Mode,
    string ComponentVersion,
    bool ComponentLoaded);

/// <summary>
/// A card-transaction result crossing the bridge, as a plain serializable record.
/// </summary>
public sealed record BridgeTransactionResult
{
    /// <summary>
    /// When true, the terminal was not contacted; callers should treat the result as simulated
    /// rather than a real card movement.
    /// </summary>
    public bool Simulated { get; init; }

    public string? ResultCode { get; init; }
    public string? ResultText { get; init; }
    /// <summary>
    /// Approved is kept apart from ResultCode, so a caller deciding whether money moved should read
    /// this flag, not parse the code.
    /// </summary>
    public bool Approved { get; init; }
    public string? Authorization { get; init; }
    public string? Reference { get; init; }
    public string? Batch { get; init; }
    public string? MaskedPan { get; init; }
    public string? Bin { get; init; }
    public string? CardHolder { get; init; }
    public string? Issuer { get; init; }
    public string? Acquirer { get; init; }
    public string? ReadMode { get; init; }
    public string? CardType { get; init; }
    public string? CreditType { get; init; }
    /// <summary>
    /// Installments is text here, though BridgeChargeParams sends an int; parse it before doing
    /// arithmetic.
    /// </summary>
    public string? Installments { get; init; }
    /// <summary>
    /// Interest and Total default to zero when absent, so zero cannot tell a missing value from a
    /// real one.
    /// </summary>
    public decimal Interest { get; init; }
    public decimal Total { get; init; }
    public string? Advertising { get; init; }
    public string? TerminalId { get; init; }
    public string? MerchantId { get; init; }
    /// <summary>
    /// Date and Time stay as the raw strings received, with no parsing or time zone applied.
    /// </summary>
    public string? Date { get; init; }
    public string? Time { get; init; }

    /// <summary>Outgoing frame text.</summary>
    public string? SentFrame { get; init; }

    /// <summary>Incoming frame text.</summary>
    public string? ReceivedFrame { get; init; }
}
