// STAND-IN for the sales-catalog API's card-charge reports: the agent reports each card charge that ended
// without a sale (POST card-charges/without-sale); kept in memory per company, keyed by agentChargeKey
// (a repeated report is answered 200 and changes nothing). GET lists them. Both need a live device token.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Valvatra.Stubs.BackOffice;

public static class PaymentTerminalEndpoints
{
    public static void MapPaymentTerminal(this WebApplication app, BackOfficeState state)
    {
        var reports = new ConcurrentDictionary<(int Company, string Key), JsonElement>();

        app.MapPost("/api/card-charges/without-sale", (HttpRequest request, JsonElement body) =>
        {
            var register = state.Authorize(request);
            if (register is null) return Results.Unauthorized();
            var key = body.TryGetProperty("agentChargeKey", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            if (string.IsNullOrWhiteSpace(key) || !body.TryGetProperty("amount", out var amount) || amount.ValueKind != JsonValueKind.Number)
            {
                return Results.UnprocessableEntity(new { error = "agentChargeKey and amount are required" });
            }

            return reports.TryAdd((register.CompanyId, key), body.Clone())
                ? Results.Created($"/api/card-charges/without-sale/{key}", new { agentChargeKey = key, status = "created" })
                : Results.Ok(new { agentChargeKey = key, status = "already-reported" });
        });

        app.MapGet("/api/card-charges/without-sale", (HttpRequest request) =>
        {
            var register = state.Authorize(request);
            return register is null
                ? Results.Unauthorized()
                : Results.Ok(reports.Where(r => r.Key.Company == register.CompanyId).Select(r => r.Value).ToList());
        });
    }
}
