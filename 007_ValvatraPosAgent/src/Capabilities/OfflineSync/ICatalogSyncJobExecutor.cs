/*
 * Queues a catalog sync under a job id supplied by the caller.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public interface ICatalogSyncJobExecutor
{
    void EnqueueSync(string jobId);
}
