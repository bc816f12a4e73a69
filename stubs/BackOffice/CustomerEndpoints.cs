// STAND-IN for the management API's customer endpoints (create, contact update) and the sales
// API's customer search, as the agent's customer drain calls them. Customers live in memory:
// the seed's catalog.customers plus the ones created here, which get the next free positive id.
using System.Text.Json;

namespace Valvatra.Stubs.BackOffice;

public static class CustomerEndpoints
{
    public static void MapCustomers(this WebApplication app, BackOfficeState state)
    {
        var customers = new List<Customer>();
        if (state.Seed.TryGetProperty("catalog", out var catalog) && catalog.TryGetProperty("customers", out var seeded))
        {
            customers.AddRange(seeded.Deserialize<List<Customer>>(JsonSerializerOptions.Web)!);
        }

        app.MapGet("/api/customers", (HttpRequest request, string? q) =>
        {
            if (state.Authorize(request) is null) return Results.Unauthorized();
            var term = q?.Trim() ?? "";
            lock (customers)
            {
                return Results.Json(customers.Where(c =>
                    (c.TaxId ?? "").Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    c.LegalName.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList());
            }
        });

        app.MapPost("/api/management/customers", (HttpRequest request, CreateRequest body) =>
        {
            if (state.Authorize(request) is null) return Results.Unauthorized();
            var errors = new List<object>();
            if (string.IsNullOrWhiteSpace(body.LegalName)) errors.Add(new { property = "LegalName", message = "La razón social es obligatoria." });
            if (string.IsNullOrWhiteSpace(body.TaxId)) errors.Add(new { property = "TaxId", message = "La identificación es obligatoria." });
            lock (customers)
            {
                if (errors.Count == 0 && customers.Any(c => string.Equals(c.TaxId?.Trim(), body.TaxId!.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add(new { property = "TaxId", message = "Ya existe un cliente con esa identificación." });
                }

                if (errors.Count > 0) return Results.Json(new { errors }, statusCode: 400);

                var created = new Customer(
                    customers.Select(c => c.CustomerId).DefaultIfEmpty(0).Max() + 1, body.TaxId!.Trim(), body.LegalName!.Trim(),
                    body.TradeName, body.PersonType ?? "", body.IdTypeCode, body.TaxId.Trim(), body.CustomerTypeId, false)
                {
                    PrimaryPhone = body.PrimaryPhone,
                    PrimaryEmail = body.PrimaryEmail,
                };
                customers.Add(created);
                return Results.Json(new { customerId = created.CustomerId }, statusCode: 201);
            }
        });

        app.MapMethods("/api/management/customers/{id:int}/contact", ["PATCH"], (HttpRequest request, int id, ContactRequest body) =>
        {
            if (state.Authorize(request) is null) return Results.Unauthorized();
            lock (customers)
            {
                var index = customers.FindIndex(c => c.CustomerId == id);
                if (index < 0) return Results.Json(new { errors = new[] { new { property = "CustomerId", message = "Cliente desconocido." } } }, statusCode: 404);
                customers[index] = customers[index] with
                {
                    PrimaryPhone = body.PrimaryPhone ?? customers[index].PrimaryPhone,
                    PrimaryEmail = body.PrimaryEmail ?? customers[index].PrimaryEmail,
                };
                return Results.Json(customers[index]);
            }
        });
    }

    public sealed record Customer(
        int CustomerId, string Code, string LegalName, string? TradeName, string PersonType,
        string? IdTypeCode, string? TaxId, int CustomerTypeId, bool IsDefault)
    {
        public string? PrimaryPhone { get; init; }
        public string? PrimaryEmail { get; init; }
    }

    public sealed record CreateRequest(
        string? LegalName, string? TradeName, string? PersonType, string? IdTypeCode, string? TaxId,
        int CustomerTypeId, string? PrimaryPhone, string? PrimaryEmail);

    public sealed record ContactRequest(string? PrimaryPhone, string? PrimaryEmail);
}
