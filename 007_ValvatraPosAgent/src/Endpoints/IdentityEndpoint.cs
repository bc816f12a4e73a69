using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Contract;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Identity;

namespace Valvatra.Pos.Agent.Endpoints;

/// <summary>GET /v1/identity (enrollment and credential state) and POST /v1/identity/recredential {grant}.</summary>
public static class IdentityEndpoint
{
    /// <summary>
    /// Any state other than Ok or Rejected maps to Unknown.
    /// </summary>
    public static string MapCredentialAuthState(DeviceCredentialAuthState state) => state switch
    {
        DeviceCredentialAuthState.Ok => CredentialAuthStates.Ok,
        DeviceCredentialAuthState.Rejected => CredentialAuthStates.Rejected,
        _ => CredentialAuthStates.Unknown,
    };

    public static void MapIdentity(this WebApplication app)
    {
        app.MapGet("/v1/identity", (IAgentIdentityStore store, IAgentLifecycleStore lifecycle, IDeviceCredentialStatus credential) =>
        {
            var identity = store.GetIdentity();
            // Quarantine takes precedence: a quarantined agent with an identity reports
            // "quarantined" while enrolled stays true.
            var status = lifecycle.GetState() == AgentLifecycleState.Quarantined
                ? IdentityStatuses.Quarantined
                : identity is null ? IdentityStatuses.Unenrolled : IdentityStatuses.Enrolled;
            return Results.Json(new
            {
                status,
                enrolled = identity is not null,
                companyId = identity?.CompanyId,
                facilityId = identity?.FacilityId,
                operationPointId = identity?.OperationPointId,
                cashRegisterId = identity?.CashRegisterId,
                credential = MapCredentialAuthState(credential.State),
            });
        });

        app.MapPost("/v1/identity/recredential", async (RecredentialRequest? request, IAgentRecredentialService service, CancellationToken ct) =>
        {
            // A null body or a blank grant returns 400 without calling the service.
            if (string.IsNullOrWhiteSpace(request?.Grant))
            {
                return Results.Json(new { code = "identity.invalid_request", message = "Falta el vale (grant)." }, statusCode: 400);
            }

            var outcome = await service.RecredentialAsync(request.Grant, ct);
            // NotEnrolled and IdentityMismatch share 409. The outcome is in the body to tell them
            // apart. Unlisted outcomes get 422.
            var statusCode = outcome switch
            {
                RecredentialOutcome.Ok => 200,
                RecredentialOutcome.NotEnrolled => 409,
                RecredentialOutcome.IdentityMismatch => 409,
                RecredentialOutcome.Unavailable => 503,
                _ => 422,
            };
            return Results.Json(new { ok = outcome == RecredentialOutcome.Ok, outcome }, statusCode: statusCode);
        });
    }

    private sealed record RecredentialRequest(string? Grant);
}
