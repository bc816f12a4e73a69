namespace Valvatra.Pos.Agent.Capabilities;

/// <summary>Stored by name in CapabilityJobs.State.</summary>
public enum JobState
{
    /// <summary>
    /// States are stored by name, so renaming a member breaks rows already written.
    /// </summary>
    Pending,
    Running,
    Succeeded,
    Failed,
}

/// <summary>The capability jobs (charges, syncs) and the charge marks; SqliteJobRegistry keeps them.</summary>
public interface IJobRegistry
{
    /// <summary>
    /// idempotencyKey may be null. The periodic catalog sync passes null.
    /// </summary>
    Task<CapabilityJob> CreateAsync(
        string capability,
        string operation,
        string? idempotencyKey,
        string? mid = null,
        string? tid = null,
        string? requestJson = null,
        CancellationToken cancellationToken = default);

    Task<CapabilityJob?> GetAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The sync executor passes result on success and error on failure. It uses
    /// CancellationToken.None so that the job still closes during shutdown.
    /// </summary>
    Task UpdateAsync(
        string jobId,
        JobState state,
        object? result = null,
        CapabilityError? error = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When this returns false, CatalogSyncJobExecutor leaves the job unrun and reports it as not
    /// succeeded.
    /// </summary>
    Task<bool> TryClaimRunningAsync(string jobId, CancellationToken cancellationToken = default);
    Task<CapabilityJob?> GetLastForTerminalAsync(string mid, string tid, CancellationToken cancellationToken = default);
    Task<bool> HasOtherActiveChargeAsync(string? mid, string? tid, string excludeJobId, CancellationToken cancellationToken = default);
    Task<bool> MarkConsumingAsync(string jobId, string clientReference, CancellationToken cancellationToken = default);
    Task SealChargeBatchAsync(string jobId, long lote, CancellationToken cancellationToken = default);
    Task MarkChargeReportedAsync(string jobId, CancellationToken cancellationToken = default);
    Task MarkConsumedAsync(string jobId, CancellationToken cancellationToken = default);
    Task MarkCompensatedAsync(string jobId, string consumeState, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CapabilityJob>> GetUnconsumedSucceededAsync(DateTime thresholdUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CapabilityJob>> GetUncompensatedFailedChargesAsync(CancellationToken cancellationToken = default);
    Task<bool> IsSimulatedChargeAsync(string jobId, CancellationToken cancellationToken = default);
    Task<int> RecoverOrphansAsync(CancellationToken cancellationToken = default);
    Task<int> ReclaimStaleRunningAsync(DateTime thresholdUtc, CancellationToken cancellationToken = default);
    Task TouchRunningAsync(string jobId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrphanChargeRow>> GetOrphanChargesAsync(
        DateTime thresholdUtc, bool includeAcknowledged = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrphanChargeRow>> GetChargesPendingReportAsync(
        DateTime thresholdUtc, CancellationToken cancellationToken = default);
}
