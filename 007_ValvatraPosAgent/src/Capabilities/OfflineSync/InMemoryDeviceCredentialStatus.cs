using Valvatra.Pos.Agent.Capabilities.OfflineSync;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Estado de la credencial de dispositivo (offline-sync §5.2). In-memory, puro de IO.
/// Solo publica el evento de transición cuando el estado cambia de verdad; si no hay bus,
/// el estado se actualiza igual y nada se publica.
/// </summary>
public sealed class InMemoryDeviceCredentialStatus : IDeviceCredentialStatus
{
    /// <summary>
    /// The bus is optional; without it transitions still update the state but publish nothing.
    /// </summary>
    private readonly ICapabilityEventBus? _bus;
    private int _state;

    public InMemoryDeviceCredentialStatus(ICapabilityEventBus? bus = null)
    {
        _bus = bus;
    }

    public DeviceCredentialAuthState State => (DeviceCredentialAuthState)System.Threading.Volatile.Read(ref _state);

    public void MarkOk() => Transition(DeviceCredentialAuthState.Ok);

    public void MarkRejected() => Transition(DeviceCredentialAuthState.Rejected);

    public void MarkUnknown() => Transition(DeviceCredentialAuthState.Unknown);

    private void Transition(DeviceCredentialAuthState next)
    {
        // Exchange swaps and reads in one step, so with concurrent callers exactly one of them
        // sees the real previous value and only that one publishes the change.
        var previous = (DeviceCredentialAuthState)System.Threading.Interlocked.Exchange(ref _state, (int)next);
        if (previous == next || _bus is null)
        {
            return;
        }

        // The publish task is not awaited, so a failure in the bus never reaches the caller of
        // MarkOk, MarkRejected or MarkUnknown.
        _bus.PublishAsync(OfflineSyncStateEvents.CredentialChanged(next));
    }
}
