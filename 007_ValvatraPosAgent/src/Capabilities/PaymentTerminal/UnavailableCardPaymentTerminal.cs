namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Registrado cuando no hay dispositivo de tarjeta utilizable. El agente arranca y anuncia
/// <c>payment-terminal.card</c> como <c>available: false</c> con la causa; al invocarlo
/// falla con <c>payment-terminal.not_supported</c> portando la causa, sin reintento.
/// No silencia ni convierte en simulación: se ve la limitación real.
/// <br/>
/// Misma causa cubre tres situaciones — adapter <c>prironor</c> mal configurado;
/// <c>simulation</c> sin fixture, cuya causa es esa; y cualquier otro adapter.
/// </summary>
public sealed class UnavailableCardPaymentTerminal : ICardPaymentTerminal
{
    /// <summary>
    /// The cause text is shown both as UnavailableReason and as the error message.
    /// </summary>
    private readonly string _reason;

    public UnavailableCardPaymentTerminal(string reason)
    {
        _reason = reason;
    }

    /// <summary>
    /// This is always false, whatever the reason is.
    /// </summary>
    public bool IsAvailable => false;

    public string UnavailableReason => _reason;

    /// <summary>
    /// Marked non-retryable because retrying cannot help until configuration changes.
    /// </summary>
    private CapabilityException NotAvailable()
        => new(PaymentTerminalErrors.NotSupported, _reason, retryable: false);

    /// <summary>
    /// These members are not async, so the exception is thrown at call time rather than stored in a
    /// faulted Task.
    /// </summary>
    public Task<ChargeResult> StartChargeAsync(ChargeRequest request, CardTerminalProgress progress,
        CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<ChargeResult> VoidAsync(VoidRequest request, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<ChargeResult> ReverseAsync(ReverseRequest request, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<BatchControlResult> BatchControlAsync(BatchControlRequest request,
        CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<ReadCardResult> ReadCardAsync(bool simulate, CancellationToken cancellationToken)
        => throw NotAvailable();
}
