namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

public interface ICardPaymentTerminal
{
    /// <summary>
    /// Defaults to true, so a driver that does not override it counts as available, with
    /// UnavailableReason left null.
    /// </summary>
    bool IsAvailable => true;

    string? UnavailableReason => null;

    // Durable recovery must never depend on an interactive seller. Transaction
    // classes define whether a background worker may run close/compensation.
    bool AllowsUnattendedBatchClose => true;

    /// <summary>
    /// Defaults to true, like batch close; a driver must override it to keep background workers
    /// from compensating.
    /// </summary>
    bool AllowsUnattendedCompensation => true;

    TimeSpan? OperationDeadline => null;

    Task<ChargeResult> StartChargeAsync(
        ChargeRequest request,
        CardTerminalProgress progress,
        CancellationToken cancellationToken);

    Task<ChargeResult> VoidAsync(
        VoidRequest request,
        CancellationToken cancellationToken);

    /// <summary>Issues an approved reversal for one host-defined transaction.</summary>
    Task<ChargeResult> ReverseAsync(
        ReverseRequest request,
        CancellationToken cancellationToken);

    /// <summary>Runs a merchant/device administration command, such as host batch close. Cardholder data is forbidden.</summary>
    Task<BatchControlResult> BatchControlAsync(
        BatchControlRequest request,
        CancellationToken cancellationToken);

    /// <summary>Diagnostics and smoke tests only. Not part of the cashier sale path.</summary>
    Task<ReadCardResult> ReadCardAsync(
        bool simulate,
        CancellationToken cancellationToken);
}

/// <summary>
/// Holds only the BIN, brand and masked PAN, so a diagnostic read never puts a full card number in
/// a result.
/// </summary>
public sealed record ReadCardResult(
    CardOutcome Outcome,
    string ResponseCode,
    string ResponseMessage,
    string? Bin = null,
    string? CardBrandName = null,
    string? CardMaskedPan = null,
    int? CurrentNetwork = null,
    int? DeferredNetwork = null);

/// <summary>Device-administration outcome. Response text is diagnostic and never contains a cardholder account number.</summary>
public sealed record BatchControlResult(
    CardOutcome Outcome,
    string? ResponseCode,
    string? ResponseMessage);
