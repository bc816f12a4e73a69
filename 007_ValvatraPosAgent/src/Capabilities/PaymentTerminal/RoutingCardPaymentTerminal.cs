namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Implementación única de <see cref="ICardPaymentTerminal"/> expuesta al resto del
/// agente (DI): resuelve el dispositivo concreto por registro (<c>Mid</c>/<c>Tid</c>,
/// la terminal activa de la sesión) y delega las operaciones a él. Los lectores
/// de disponibilidad delegan en <see cref="ICardTerminalDeviceRegistry"/>
/// directamente — no resuelven a un único dispositivo.
/// </summary>
public sealed class RoutingCardPaymentTerminal : ICardPaymentTerminal
{
    private readonly ICardTerminalDeviceRegistry _registry;

    public RoutingCardPaymentTerminal(ICardTerminalDeviceRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Availability is asked of the registry as a whole and never resolves a single device, so it
    /// can be true even when a given Mid/Tid has no device.
    /// </summary>
    public bool IsAvailable => _registry.HasAvailableDevice;

    public string UnavailableReason => _registry.UnavailableReason;

    /// <summary>
    /// The device is resolved again on every call, so a registry change applies from the next
    /// operation onward.
    /// </summary>
    public Task<ChargeResult> StartChargeAsync(ChargeRequest request, CardTerminalProgress progress,
        CancellationToken cancellationToken)
        => _registry.Resolve(request.Mid, request.Tid).StartChargeAsync(request, progress, cancellationToken);

    public Task<ChargeResult> VoidAsync(VoidRequest request, CancellationToken cancellationToken)
        => _registry.Resolve(request.Mid, request.Tid).VoidAsync(request, cancellationToken);

    public Task<ChargeResult> ReverseAsync(ReverseRequest request, CancellationToken cancellationToken)
        => _registry.Resolve(request.Mid, request.Tid).ReverseAsync(request, cancellationToken);

    public Task<BatchControlResult> BatchControlAsync(BatchControlRequest request,
        CancellationToken cancellationToken)
        => _registry.Resolve(request.Mid, request.Tid).BatchControlAsync(request, cancellationToken);

    /// <summary>
    /// A card read carries no Mid/Tid and resolves with nulls. Which device that picks is up to the
    /// registry.
    /// </summary>
    public Task<ReadCardResult> ReadCardAsync(bool simulate, CancellationToken cancellationToken)
        => _registry.Resolve(null, null).ReadCardAsync(simulate, cancellationToken);
}
