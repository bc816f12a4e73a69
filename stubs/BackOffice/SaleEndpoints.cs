// STAND-IN for the back office's sales side: fiscal-block reservation, the sales the agent drains
// and the cash-session openings and closes. Data lives in memory (per stand-in instance); the
// fiscal config and emission points come from seed.json ("fiscal").
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvatra.Stubs.BackOffice;

public static class SaleEndpoints
{
    /// <summary>What this stand-in holds, for the stand-in state it belongs to.</summary>
    public sealed class SalesBook
    {
        /// <summary>Next sequential per "establishment-emissionPoint".</summary>
        public Dictionary<string, int> NextSequential { get; } = [];

        /// <summary>Sales by clientReference, the JSON as received.</summary>
        public Dictionary<string, string> Sales { get; } = [];

        public Dictionary<string, CashSession> CashSessions { get; } = [];
    }

    public sealed class CashSession
    {
        public required long CashSessionId { get; init; }
        public required long CashRegisterId { get; init; }
        public required string OpenJson { get; init; }
        public string? CloseJson { get; set; }
    }

    private static readonly ConditionalWeakTable<BackOfficeState, SalesBook> Books = new();

    public static SalesBook Book(BackOfficeState state) => Books.GetValue(state, _ => new SalesBook());

    public static void MapSale(this WebApplication app, BackOfficeState state)
    {
        var book = Book(state);

        app.MapPost("/api/device/reserve-fiscal-block", (HttpRequest http, ReserveRequest request) =>
        {
            if (state.Authorize(http) is not { } register) return Results.Unauthorized();
            if (request.Count is < 1 or > 1000) return Results.BadRequest(new { error = "count must be 1..1000" });

            var fiscal = state.Seed.GetProperty("fiscal");
            var company = fiscal.GetProperty("companies").EnumerateArray()
                .FirstOrDefault(c => c.GetProperty("companyId").GetInt32() == register.CompanyId);
            var point = fiscal.GetProperty("emissionPoints").EnumerateArray()
                .FirstOrDefault(p => p.GetProperty("cashRegisterId").GetInt64() == register.CashRegisterId);
            if (company.ValueKind != JsonValueKind.Object || point.ValueKind != JsonValueKind.Object)
                return Results.NotFound(new { error = "no fiscal config for this cash register" });

            var establishment = point.GetProperty("establishment").GetString()!;
            var emissionPoint = point.GetProperty("emissionPoint").GetString()!;
            int start;
            lock (state.Gate)
            {
                var key = $"{establishment}-{emissionPoint}";
                start = book.NextSequential.TryGetValue(key, out var next) ? next
                    : point.TryGetProperty("nextSequential", out var first) ? first.GetInt32() : 1;
                book.NextSequential[key] = start + request.Count;
            }

            return Results.Json(new
            {
                transactionTypeCode = company.GetProperty("transactionTypeCode").GetString(),
                establishment,
                emissionPoint,
                blockStart = start,
                blockEnd = start + request.Count - 1,
                ruc = company.GetProperty("ruc").GetString(),
                ambiente = company.GetProperty("ambiente").GetString(),
                codigoNumerico = company.GetProperty("codigoNumerico").GetString(),
                tipoEmision = company.GetProperty("tipoEmision").GetString(),
                codDoc = company.GetProperty("codDoc").GetString(),
                accessKeySource = company.TryGetProperty("accessKeySource", out var source) ? source.GetString() : null,
            });
        });

        // A repeated clientReference answers success with the sale already held.
        app.MapPost("/api/sales", async (HttpRequest http) =>
        {
            if (state.Authorize(http) is null) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(http.Body);
            var clientReference = body?["clientReference"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(clientReference)) return Results.BadRequest(new { error = "clientReference is required" });

            lock (state.Gate)
            {
                book.Sales.TryAdd(clientReference, body!.ToJsonString());
                return Results.Json(new { sale = new { clientReference, saleId = book.Sales.Keys.ToList().IndexOf(clientReference) + 1 } });
            }
        });

        // Opening again with the same clientReference answers the session already open.
        app.MapPost("/api/cash-sessions/open", async (HttpRequest http) =>
        {
            if (state.Authorize(http) is not { } register) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(http.Body);
            var clientReference = body?["clientReference"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(clientReference)) return Results.BadRequest(new { error = "clientReference is required" });

            lock (state.Gate)
            {
                if (!book.CashSessions.TryGetValue(clientReference, out var session))
                {
                    session = new CashSession
                    {
                        CashSessionId = book.CashSessions.Count + 1,
                        CashRegisterId = register.CashRegisterId,
                        OpenJson = body!.ToJsonString(),
                    };
                    book.CashSessions[clientReference] = session;
                }

                return Results.Json(new { cashSessionId = session.CashSessionId });
            }
        });

        // A close already held answers success again.
        app.MapPost("/api/cash-sessions/{clientReference}/close", async (HttpRequest http, string clientReference) =>
        {
            if (state.Authorize(http) is null) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(http.Body);
            lock (state.Gate)
            {
                if (!book.CashSessions.TryGetValue(clientReference, out var session))
                    return Results.NotFound(new { error = "unknown cash session" });
                session.CloseJson ??= body?.ToJsonString() ?? "{}";
                return Results.Json(new { cashSessionId = session.CashSessionId, closed = true });
            }
        });
    }

    public sealed record ReserveRequest(int Count);
}
