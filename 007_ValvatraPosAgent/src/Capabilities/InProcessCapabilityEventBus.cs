/*
 * Fans out each published capability event to every current subscriber through that subscriber's
 * own bounded channel. Subscribe registers a channel under a fresh id and returns a subscription
 * exposing only the reader. Disposing the subscription removes the entry and completes the
 * channel, so the reader's loop can end. Publishing never waits on subscribers.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;

namespace Valvatra.Pos.Agent.Capabilities;

public sealed class InProcessCapabilityEventBus : ICapabilityEventBus
{
    private readonly ConcurrentDictionary<Guid, Channel<CapabilityEvent>> _subscribers = new();

    public ValueTask PublishAsync(CapabilityEvent capabilityEvent, CancellationToken cancellationToken = default)
    {
        foreach (var subscriber in _subscribers.Values)
        {
            // Capability events are progress notifications. If a subscriber falls behind,
            // keep the newest buffered notifications instead of blocking a payment operation.
            subscriber.Writer.TryWrite(capabilityEvent);
        }

        return ValueTask.CompletedTask;
    }

    public ICapabilityEventSubscription Subscribe()
    {
        var id = Guid.NewGuid();
        // Holds at most 256 events. With DropOldest, TryWrite succeeds even when the buffer is
        // full, discarding the oldest entry. Several publishers may write concurrently, hence
        // SingleWriter is false.
        var channel = Channel.CreateBounded<CapabilityEvent>(new BoundedChannelOptions(256)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        _subscribers[id] = channel;
        return new Subscription(this, id, channel.Reader);
    }

    private void Unsubscribe(Guid id)
    {
        if (_subscribers.TryRemove(id, out var channel))
        {
            // Completion lets the reader drain what is buffered and then finish instead of waiting
            // forever.
            channel.Writer.TryComplete();
        }
    }

    private sealed class Subscription : ICapabilityEventSubscription
    {
        private readonly InProcessCapabilityEventBus _bus;
        private readonly Guid _id;
        private bool _disposed;

        public Subscription(InProcessCapabilityEventBus bus, Guid id, ChannelReader<CapabilityEvent> reader)
        {
            _bus = bus;
            _id = id;
            Reader = reader;
        }

        public ChannelReader<CapabilityEvent> Reader { get; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _bus.Unsubscribe(_id);
        }
    }
}
