using System.Text.Json;
using System.Text.Json.Nodes;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// The offline cash sessions: open (once per client reference; while a session is current a new
/// open returns it), close (registers the close and freezes the session), the current session's
/// status, and the drain of openings and closes to the back office.
/// </summary>
public sealed class SessionCapability : IPosCapabilityModule
{
    public const string CapabilityName = "session";
    private const int Version1 = 1;

    private readonly ISessionStore _store;
    private readonly ISessionDrainService _drain;
    private readonly IAgentIdentityStore _identity;
    private readonly ICapabilityEventBus _bus;
    private readonly TimeProvider _clock;

    public SessionCapability(
        ISessionStore store,
        ISessionDrainService drain,
        IAgentIdentityStore identity,
        ICapabilityEventBus bus,
        TimeProvider clock)
    {
        _store = store;
        _drain = drain;
        _identity = identity;
        _bus = bus;
        _clock = clock;
    }

    public string Name => CapabilityName;

    public IReadOnlyList<int> SupportedVersions => [Version1];

    public CapabilityKind Kind => CapabilityKind.Command;

    /// <summary>
    /// The descriptor and the health check both report "ready" only while the agent is enrolled.
    /// </summary>
    public CapabilityDescriptor Describe() => new(
        Name,
        SupportedVersions,
        "command",
        _identity.IsEnrolled ? "ready" : "unavailable",
        ["pairing"],
        null,
        null);

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CapabilityHealth(_identity.IsEnrolled ? "ready" : "unavailable", null));

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapCommand("open", OpenAsync);
        routes.MapCommand("close", CloseAsync);
        routes.MapQuery("status", StatusAsync);
        routes.MapCommand("drain-now", DrainNowAsync);
        routes.MapQuery("drain-summary", DrainSummaryAsync);
    }

    private async Task<object?> OpenAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        EnsureEnrolled();
        var request = await context.ReadBodyAsync<OpenSessionRequest>(cancellationToken);
        // A payload that is missing, an array or a scalar is rejected: a missing JsonElement has
        // ValueKind Undefined, not Object.
        if (request is null || request.ClientReference == Guid.Empty || request.Payload.ValueKind != JsonValueKind.Object)
        {
            throw new CapabilityException(SessionErrors.InvalidRequest, "Apertura inválida (falta clientReference o payload).");
        }

        // The payload is parsed into a mutable node so clientReference can be set. Any
        // clientReference already in the body is overwritten, so the payload always carries the
        // same reference as the request.
        var payload = JsonNode.Parse(request.Payload.GetRawText())!.AsObject();
        payload["clientReference"] = request.ClientReference.ToString();
        // A fresh local id is offered on every call. When the store hands back an existing open
        // session, that id goes unused.
        var session = _store.InsertOrGetOpen(
            Guid.NewGuid().ToString(), request.ClientReference, payload.ToJsonString(), _clock.GetUtcNow().UtcDateTime);
        // The change event is published even when an existing session is returned.
        await _bus.PublishAsync(OfflineSyncStateEvents.SessionChanged(), cancellationToken);
        return ToStatus(session);
    }

    private async Task<object?> CloseAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        EnsureEnrolled();
        var request = await context.ReadBodyAsync<CloseSessionRequest>(cancellationToken);
        if (request is null || string.IsNullOrWhiteSpace(request.SessionId) || request.ClientReference == Guid.Empty
            || request.Payload.ValueKind != JsonValueKind.Object)
        {
            throw new CapabilityException(SessionErrors.InvalidRequest, "Cierre inválido (falta sessionId, clientReference o payload).");
        }

        var session = _store.Get(request.SessionId)
            ?? throw new CapabilityException(SessionErrors.SessionNotFound, "No existe la sesión de caja.");
        // A frozen session already has a registered close. A second close is refused rather than
        // replacing the first.
        if (session.Frozen)
        {
            throw new CapabilityException(SessionErrors.AlreadyFrozen, "La sesión ya tiene un cierre registrado.");
        }

        var payload = JsonNode.Parse(request.Payload.GetRawText())!.AsObject();
        // This is the close's own reference. The drain later sends the close under the opening's
        // reference.
        payload["clientReference"] = request.ClientReference.ToString();
        var closed = _store.RegisterClose(session.LocalSessionId, request.ClientReference, payload.ToJsonString(), _clock.GetUtcNow().UtcDateTime)
            ?? throw new CapabilityException(SessionErrors.SessionNotFound, "No existe la sesión de caja.");
        await _bus.PublishAsync(OfflineSyncStateEvents.SessionChanged(), cancellationToken);
        return ToStatus(closed);
    }

    /// <summary>?sessionId= names a session; without it, the current one.</summary>
    private Task<object?> StatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Status is not gated by enrollment. An absent or blank sessionId means the active
        // session.
        var sessionId = context.Http.Request.Query["sessionId"].ToString();
        var session = (string.IsNullOrWhiteSpace(sessionId) ? _store.GetActive() : _store.Get(sessionId))
            ?? throw new CapabilityException(SessionErrors.SessionNotFound, "No hay una sesión de caja.");
        return Task.FromResult<object?>(ToStatus(session));
    }

    private async Task<object?> DrainNowAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        EnsureEnrolled();
        // This drains only the session queue, not sales. The service's gate makes this wait for
        // any pass the background loop is running.
        await _drain.DrainPendingAsync(cancellationToken);
        return BuildSummary();
    }

    /// <summary>
    /// The summary is readable without enrollment.
    /// </summary>
    private Task<object?> DrainSummaryAsync(CapabilityContext context, CancellationToken cancellationToken)
        => Task.FromResult<object?>(BuildSummary());

    private SessionDrainSummary BuildSummary() =>
        new(_store.CountDrainable(), _store.CountDeadLetter(), _store.GetPending().Select(ToStatus).ToList());

    private void EnsureEnrolled()
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException(SessionErrors.NotEnrolled, "El agente no está enrolado.");
        }
    }

    private static SessionStatusResult ToStatus(LocalSession s) => new(
        s.LocalSessionId,
        s.OpenClientReference.ToString(),
        s.State,
        s.CashSessionId,
        s.Frozen,
        s.AttemptCount,
        s.DeadLettered,
        s.LastError);
}

/// <summary>Apertura de caja: la referencia del cliente (clave de idempotencia) y el cuerpo que viaja al servidor.</summary>
public sealed record OpenSessionRequest(Guid ClientReference, JsonElement Payload);

/// <summary>Cierre de la sesión local sessionId: su referencia y el cuerpo del cierre.</summary>
public sealed record CloseSessionRequest(string SessionId, Guid ClientReference, JsonElement Payload);
