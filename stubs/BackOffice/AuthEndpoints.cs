// STAND-IN for the auth server: enrollment-code redemption and device tokens.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvatra.Stubs.BackOffice;

public static class AuthEndpoints
{
    public const int TokenSeconds = 3600;

    public static void MapAuth(this WebApplication app, BackOfficeState state)
    {
        app.MapPost("/oauth/redeem-enrollment-headless", (RedeemRequest request) =>
        {
            var entry = state.Seed.GetProperty("enrollmentCodes").EnumerateArray()
                .FirstOrDefault(e => e.GetProperty("code").GetString() == request.Code);
            lock (state.Gate)
            {
                if (entry.ValueKind != JsonValueKind.Object || !state.UsedCodes.Add(request.Code ?? ""))
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }
            }

            var register = CashRegisterOf(entry);
            var secret = BackOfficeState.NewSecret();
            state.Secrets[register.CashRegisterId] = secret;
            return Results.Json(new Dictionary<string, object>
            {
                ["company_id"] = register.CompanyId,
                ["facility_id"] = register.FacilityId,
                ["operation_point_id"] = register.OperationPointId,
                ["cash_register_id"] = register.CashRegisterId,
                ["device_type"] = "pos",
                ["secret"] = secret,
                ["expires_at"] = DateTime.UtcNow.AddYears(1),
            });
        });

        app.MapPost("/oauth/device-token", (DeviceTokenRequest request) =>
        {
            if (!state.Secrets.TryGetValue(request.CashRegisterId, out var secret) || secret != request.Credential)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            }

            var entry = state.Seed.GetProperty("enrollmentCodes").EnumerateArray()
                .First(e => e.GetProperty("cashRegisterId").GetInt64() == request.CashRegisterId);
            var register = CashRegisterOf(entry);
            var token = BackOfficeState.NewSecret();
            state.Tokens[token] = register;
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = token,
                ["expires_in"] = TokenSeconds,
                ["company_id"] = register.CompanyId,
                ["operation_point_id"] = register.OperationPointId,
            });
        });
    }

    private static CashRegister CashRegisterOf(JsonElement entry) => new(
        entry.GetProperty("companyId").GetInt32(), entry.GetProperty("facilityId").GetInt64(),
        entry.GetProperty("operationPointId").GetInt64(), entry.GetProperty("cashRegisterId").GetInt64());

    public sealed record RedeemRequest(string? Code);

    public sealed record DeviceTokenRequest(
        [property: JsonPropertyName("cash_register_id")] long CashRegisterId,
        [property: JsonPropertyName("credential")] string? Credential);
}
