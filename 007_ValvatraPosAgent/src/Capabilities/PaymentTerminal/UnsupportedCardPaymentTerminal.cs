using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Adapter no implementado (el PinPad soportado es el de Prironor). El agente arranca y lo
/// anuncia con <c>available: false</c> cuando la terminal está configurada con otro adapter;
/// invocarlo responde con un error exacto, sin tocar hardware.
/// </summary>
public sealed class UnsupportedCardPaymentTerminal : ICardPaymentTerminal
{
    /// <summary>
    /// The adapter name as configured, used only in the error message.
    /// </summary>
    private readonly string _adapter;

    public UnsupportedCardPaymentTerminal(string adapter)
    {
        _adapter = adapter;
    }

    /// <summary>
    /// This is always false, so the agent still starts and announces the terminal as unavailable.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// The message names the configured adapter and points to 'prironor'. It is non-retryable
    /// because the adapter value itself has to change.
    /// </summary>
    private CapabilityException NotSupported()
        => new(
            PaymentTerminalErrors.NotSupported,
            $"El adapter '{_adapter}' no está implementado en este agente. Use 'prironor'.",
            retryable: false);

    /// <summary>
    /// These members are not async, so the exception is thrown at call time and no hardware is
    /// touched.
    /// </summary>
    public Task<ChargeResult> StartChargeAsync(ChargeRequest request, CardTerminalProgress progress, CancellationToken cancellationToken)
        => throw NotSupported();

    public Task<ChargeResult> VoidAsync(VoidRequest request, CancellationToken cancellationToken)
        => throw NotSupported();

    public Task<ChargeResult> ReverseAsync(ReverseRequest request, CancellationToken cancellationToken)
        => throw NotSupported();

    public Task<BatchControlResult> BatchControlAsync(BatchControlRequest request, CancellationToken cancellationToken)
        => throw NotSupported();

    public Task<ReadCardResult> ReadCardAsync(bool simulate, CancellationToken cancellationToken)
        => throw NotSupported();
}
