using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Valvatra.Pos.Agent.Capabilities.Customer;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>The drain's outcomes, on the real SQLite queue with a scripted management client.</summary>
public class CustomerDrainTests
{
    private static readonly DateTime Now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private sealed class ScriptedClient : ICustomerDrainClient
    {
        public Func<CreateCustomerCommand, CustomerDrainResult> Create { get; set; } = _ => new(CustomerDrainOutcome.Success, 900);
        public CatalogCustomer? Existing { get; set; }
        public List<(int CustomerId, string Payload)> Updates { get; } = [];

        public Task<CustomerDrainResult> CreateAsync(string payloadJson, CancellationToken cancellationToken = default) =>
            Task.FromResult(Create(JsonSerializer.Deserialize<CreateCustomerCommand>(payloadJson)!));

        public Task<CustomerDrainResult> UpdateContactAsync(int customerId, string payloadJson, CancellationToken cancellationToken = default)
        {
            Updates.Add((customerId, payloadJson));
            return Task.FromResult(new CustomerDrainResult(CustomerDrainOutcome.Success, customerId));
        }

        public Task<CatalogCustomer?> FindByDocumentAsync(string taxId, CancellationToken cancellationToken = default) =>
            Task.FromResult(Existing?.TaxId == taxId ? Existing : null);
    }

    private static (SqliteCustomerStore Store, CustomerDrainService Drain) Build(ScriptedClient client)
    {
        var store = new SqliteCustomerStore(Path.Combine(Directory.CreateTempSubdirectory("customer-drain-").FullName, "agent.db"));
        return (store, new CustomerDrainService(store, client, TimeProvider.System, NullLogger<CustomerDrainService>.Instance));
    }

    private static int Enqueue(SqliteCustomerStore store, string reference, string taxId)
    {
        var id = store.NextProvisionalCustomerId();
        store.EnqueueCreate(reference, id, JsonSerializer.Serialize(
            new CreateCustomerCommand(null, "Cliente " + taxId, null, "N", "05", taxId, 1, null, null)), Now);
        return id;
    }

    [Fact]
    public async Task Created_customer_maps_its_provisional_id_onto_queued_contact_updates()
    {
        var client = new ScriptedClient();
        var (store, drain) = Build(client);
        var provisional = Enqueue(store, "c1", "0911111111");
        store.EnqueueUpdateContact("u1", provisional, JsonSerializer.Serialize(
            new UpdateCustomerContactCommand(null, provisional, "0999000111", null)), Now.AddSeconds(1));

        await drain.DrainPendingAsync(CancellationToken.None);

        Assert.True(store.Get("c1")!.Drained);
        var (id, payload) = Assert.Single(client.Updates);
        Assert.Equal(900, id);
        Assert.Equal(900, JsonSerializer.Deserialize<UpdateCustomerContactCommand>(payload)!.CustomerId);
        Assert.Equal(0, store.CountDrainable());
    }

    [Fact]
    public async Task Duplicate_document_maps_to_the_existing_customer_or_retries_when_not_found()
    {
        var client = new ScriptedClient
        {
            Create = _ => new(CustomerDrainOutcome.DuplicateDocument, Detail: "HTTP 400 — Ya existe"),
            Existing = new CatalogCustomer(501, "0912345678", "Maria Torres", null, "N", "05", "0912345678", 1, false),
        };
        var (store, drain) = Build(client);
        Enqueue(store, "dup", "0912345678");
        Enqueue(store, "unknown", "0900000000");

        await drain.DrainPendingAsync(CancellationToken.None);

        Assert.True(store.Get("dup")!.Drained);
        var retried = store.Get("unknown")!;
        Assert.Equal(("Pending", 1, "HTTP 400 — Ya existe"), (retried.State, retried.AttemptCount, retried.LastError));
    }

    [Fact]
    public async Task Forbidden_defers_permanent_dead_letters_and_transient_counts_an_attempt()
    {
        var client = new ScriptedClient
        {
            Create = c => c.TaxId switch
            {
                "1" => new(CustomerDrainOutcome.Forbidden, Detail: "HTTP 403"),
                "2" => new(CustomerDrainOutcome.PermanentFailure, Detail: "HTTP 400 — La razón social es obligatoria."),
                _ => new(CustomerDrainOutcome.TransientFailure),
            },
        };
        var (store, drain) = Build(client);
        Enqueue(store, "forbidden", "1");
        Enqueue(store, "permanent", "2");
        Enqueue(store, "transient", "3");

        await drain.DrainPendingAsync(CancellationToken.None);

        var forbidden = store.Get("forbidden")!;
        Assert.Equal(("Pending", 0), (forbidden.State, forbidden.AttemptCount));
        var permanent = Assert.Single(store.GetDeadLettered());
        Assert.Equal(("permanent", "HTTP 400 — La razón social es obligatoria."), (permanent.ClientReference, permanent.LastError));
        Assert.Equal(1, store.Get("transient")!.AttemptCount);
        Assert.Equal((2, 1), (store.CountDrainable(), store.CountDeadLetter()));
    }
}
