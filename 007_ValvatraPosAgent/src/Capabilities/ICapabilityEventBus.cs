using System.Threading.Channels;

namespace Valvatra.Pos.Agent.Capabilities;

public interface ICapabilityEventBus
{
    ValueTask PublishAsync(CapabilityEvent capabilityEvent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a subscription that reads events from a channel. Dispose it when done.
    /// </summary>
    ICapabilityEventSubscription Subscribe();
}

public interface ICapabilityEventSubscription : IDisposable
{
    ChannelReader<CapabilityEvent> Reader { get; }
}
