using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Drains the session queue in order: pending openings first (the server's cashSessionId is kept),
/// then the closes whose opening has drained and whose sales have all left the sale queue (a
/// dead-lettered sale keeps its session's close waiting). One pass at a time.
/// </summary>
public sealed class SessionDrainService : ISessionDrainService
{
    private readonly ISessionStore _store;
    private readonly ISessionDrainClient _client;
    private readonly ISaleStore _sales;
    private readonly IAgentIdentityStore _identity;
    private readonly ICapabilityEventBus _bus;
    private readonly TimeProvider _clock;
    private readonly ILogger<SessionDrainService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SessionDrainService(
        ISessionStore store,
        ISessionDrainClient client,
        ISaleStore sales,
        IAgentIdentityStore identity,
        ICapabilityEventBus bus,
        TimeProvider clock,
        ILogger<SessionDrainService> logger)
    {
        _store = store;
        _client = client;
        _sales = sales;
        _identity = identity;
        _bus = bus;
        _clock = clock;
        _logger = logger;
    }

    public async Task DrainPendingAsync(CancellationToken cancellationToken)
    {
        // One pass at a time: the loop and drain-now wait on the same gate. The enrollment check
        // runs inside it.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!_identity.IsEnrolled)
                return;

            var changed = false;
            // Openings go first so a session opened and closed offline can drain its close in the
            // same pass, once its opening has drained.
            foreach (var session in _store.GetPendingOpens())
            {
                var result = await _client.DrainOpenAsync(session.OpenPayloadJson, cancellationToken);
                // A success without an id is handled as a failure, never marked drained.
                if (result.Outcome == SessionDrainOutcome.Success && result.CashSessionId is { } cashSessionId)
                {
                    _store.MarkOpenDrained(session.LocalSessionId, cashSessionId, _clock.GetUtcNow().UtcDateTime);
                    changed = true;
                }
                else
                {
                    changed |= Fail(session, result);
                }
            }

            foreach (var session in _store.GetDrainableCloses())
            {
                // The close waits while any sale of the session is still queued. Skipping it here
                // records no attempt.
                if (_sales.CountPendingForSession(session.OpenClientReference.ToString()) > 0)
                    continue;

                // Drainable closes are taken to carry a close payload.
                var result = await _client.DrainCloseAsync(session.OpenClientReference, session.ClosePayloadJson!, cancellationToken);
                if (result.Outcome == SessionDrainOutcome.Success)
                {
                    _store.MarkCloseDrained(session.LocalSessionId, _clock.GetUtcNow().UtcDateTime);
                    changed = true;
                }
                else
                {
                    changed |= Fail(session, result);
                }
            }

            // At most one event per pass, and only on a drain or a dead-letter. Plain transient
            // attempts publish nothing.
            if (changed)
                await _bus.PublishAsync(OfflineSyncStateEvents.SessionChanged(), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>True when the session was dead-lettered.</summary>
    private bool Fail(LocalSession session, SessionDrainResult result)
    {
        // Without a detail, the outcome name is stored.
        var detail = result.Detail ?? result.Outcome.ToString();
        if (result.Outcome == SessionDrainOutcome.PermanentFailure)
        {
            _store.MarkDeadLettered(session.LocalSessionId, detail, _clock.GetUtcNow().UtcDateTime);
            _logger.LogWarning("session-drain: sesión {SessionId} rechazada por el servidor ({Detail}).", session.LocalSessionId, detail);
            return true;
        }

        // Transient failures only record an attempt. This method never dead-letters by attempt
        // count.
        _store.MarkAttempt(session.LocalSessionId, detail);
        return false;
    }
}
