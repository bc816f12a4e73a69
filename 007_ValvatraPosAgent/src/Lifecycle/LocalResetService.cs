using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>
/// Resets the agent to its first-run state. Refused while any queue still has items to send
/// (DrainBlocked) or while a dead letter is not listed as acknowledged (DeadLetterUnacknowledged);
/// otherwise it purges the tenant state, forgets the identity and leaves the agent unpaired.
/// </summary>
public sealed class LocalResetService(
    IOutboxStatus outbox,
    ITenantStatePurger purger,
    IAgentIdentityStore identity,
    IAgentLifecycleStore lifecycle,
    IDeviceCredentialStatus credentialStatus,
    IAgentResumeSignal resume,
    ILogger<LocalResetService> logger) : ILocalResetService
{
    public ResetResult TryReset(IReadOnlyCollection<string>? acknowledgedDeadLetters = null)
    {
        if (outbox.PendingCount > 0)
        {
            return new ResetResult(ResetOutcome.DrainBlocked, outbox.GetDrainableBreakdown().Where(q => q.Count > 0).ToList(), [], 0);
        }

        var acknowledged = new HashSet<string>(acknowledgedDeadLetters ?? [], StringComparer.OrdinalIgnoreCase);
        var unacknowledged = outbox.GetDeadLetterDigest().Where(d => !acknowledged.Contains(d.Id)).ToList();
        if (unacknowledged.Count > 0)
        {
            return new ResetResult(ResetOutcome.DeadLetterUnacknowledged, [], unacknowledged, 0);
        }

        var purged = purger.PurgeTenantState();
        identity.Clear();
        lifecycle.SetState(AgentLifecycleState.Unpaired);
        credentialStatus.MarkUnknown();
        logger.LogWarning("lifecycle: reinicio local hecho; el agente queda sin enrolar.");
        resume.Signal("reinicio local");
        return new ResetResult(ResetOutcome.Reset, [], [], purged);
    }
}
