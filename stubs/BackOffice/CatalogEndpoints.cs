// STAND-IN for the sales-catalog API (the GETs the agent's offline sync makes), served from the
// "catalog" key of seed.json. Every call needs a live device token and the matching X-Tenant.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvatra.Stubs.BackOffice;

public static class CatalogEndpoints
{
    /// <summary>Products per page of GET products, small so that the seed spans several pages.</summary>
    public const int ProductPageSize = 2;

    public static void MapCatalog(this WebApplication app, BackOfficeState state)
    {
        var catalog = state.Seed.GetProperty("catalog");
        JsonNode Seed(string key) => JsonNode.Parse(catalog.GetProperty(key).GetRawText())!;

        // Products modified after modifiedSince, oldest first, a page at a time. Inactive ones go
        // out as deactivations. serverTime is the cursor: the last product's time while more
        // pages remain, the server's clock on the last page.
        app.MapGet("/api/catalog/products", (HttpRequest request, string? modifiedSince) => Authorized(state, request, () =>
        {
            var since = modifiedSince is null
                ? DateTime.MinValue
                : DateTime.Parse(modifiedSince, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            var changed = Seed("products").AsArray()
                .Select(p => (Node: p!, ModifiedAt: p!["modifiedAt"]!.GetValue<DateTime>().ToUniversalTime()))
                .Where(p => p.ModifiedAt > since)
                .OrderBy(p => p.ModifiedAt)
                .ToList();
            var page = changed.Take(ProductPageSize).ToList();
            // A page never splits products that share a modifiedAt: those tied with its last one go with it.
            page.AddRange(changed.Skip(page.Count).TakeWhile(p => p.ModifiedAt == page[^1].ModifiedAt));
            var hasMore = changed.Count > page.Count;
            return new
            {
                products = page.Where(p => p.Node["isActive"]!.GetValue<bool>()).Select(p => p.Node).ToList(),
                deactivations = page.Where(p => !p.Node["isActive"]!.GetValue<bool>()).Select(p => p.Node["productId"]!.GetValue<int>()).ToList(),
                serverTime = hasMore ? page[^1].ModifiedAt : DateTime.UtcNow,
                hasMore,
            };
        }));

        foreach (var (path, key) in new[] { ("/api/catalog/taxes", "taxes"), ("/api/catalog/units", "units"), ("/api/customers/sync", "customers"), ("/api/catalog/salespersons", "salespersons") })
        {
            app.MapGet(path, (HttpRequest request) => Authorized(state, request, () =>
                new { upserts = Seed(key), deactivations = Array.Empty<int>(), serverTime = DateTime.UtcNow, isFullSnapshot = true }));
        }

        foreach (var path in new[] { "payment-methods", "transaction-types", "transaction-type-payment-methods", "card-brands", "banks", "deferred-plans" })
        {
            app.MapGet("/api/catalog/" + path, (HttpRequest request) => Authorized(state, request, () =>
                new { upserts = Seed("paymentCatalog")[path] }));
        }

        // The featured list is sent as whole products, in the seed's order.
        app.MapGet("/api/catalog/featured", (HttpRequest request) => Authorized(state, request, () =>
        {
            var products = Seed("products").AsArray();
            return Seed("featured").AsArray()
                .Select(id => products.First(p => p!["productId"]!.GetValue<int>() == id!.GetValue<int>()))
                .ToList();
        }));

        app.MapGet("/api/catalog/combos", (HttpRequest request) => Authorized(state, request, () => Seed("combos")));
        app.MapGet("/api/catalog/customer-form", (HttpRequest request) => Authorized(state, request, () => Seed("customerForm")));
        app.MapGet("/api/catalog/receipt-config", (HttpRequest request) => Authorized(state, request, () => Seed("receiptConfig")));
        app.MapGet("/api/catalog/promotions", (HttpRequest request) => Authorized(state, request, () =>
            new { contractVersion = 1, serverTime = DateTime.UtcNow, isFullSnapshot = true, promotions = Seed("promotions") }));
        app.MapGet("/api/catalog/card-bins", (HttpRequest request) => Authorized(state, request, () =>
            new { contractVersion = 1, serverTime = DateTime.UtcNow, isFullSnapshot = true, cardBins = Seed("cardBins") }));
        app.MapGet("/api/device/config", (HttpRequest request) => Authorized(state, request, () =>
        {
            var config = Seed("deviceConfig");
            config["serverTime"] = DateTime.UtcNow;
            return config;
        }));
        app.MapGet("/api/device/assignments", (HttpRequest request) => Authorized(state, request, () =>
            new { assignments = Seed("assignments") }));
    }

    private static IResult Authorized(BackOfficeState state, HttpRequest request, Func<object> answer) =>
        state.Authorize(request) is null
            ? Results.Json(new { error = "unauthorized" }, statusCode: 401)
            : Results.Json(answer());
}
