using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Endpoints;

/// <summary>
/// POST /v1/lifecycle/reset {acknowledgedDeadLetters} (feature "outbox-dead-letter-ack"): 200 when
/// the reset is done, 409 with what blocks it (items still to send, dead letters not acknowledged).
/// </summary>
public static class LifecycleEndpoint
{
    public static void MapLifecycle(this WebApplication app)
    {
        app.MapPost("/v1/lifecycle/reset", (ResetRequest? request, ILocalResetService reset) =>
        {
            var result = reset.TryReset(request?.AcknowledgedDeadLetters);
            return Results.Json(result, statusCode: result.Outcome == ResetOutcome.Reset ? 200 : 409);
        });
    }

    private sealed record ResetRequest(IReadOnlyList<string>? AcknowledgedDeadLetters);
}
