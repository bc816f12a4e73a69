/*
 * Offers a full catalog sync that reports progress through an awaited callback, a product-only
 * delta sync that returns an int, and a device-config probe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public interface ICatalogSyncService
{
    Task<SyncResult> SyncAsync(
        Func<SyncProgress, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default);

    Task<int> SyncProductsDeltaAsync(CancellationToken cancellationToken = default);

    Task<bool> ProbeDeviceConfigAsync(CancellationToken cancellationToken = default);
}
