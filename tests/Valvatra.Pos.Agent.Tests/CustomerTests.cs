using System.Net;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>One enrolled, synced agent whose customer drain runs only on drain-now.</summary>
public sealed class CustomerAgent : IAsyncLifetime
{
    public AgentProcess Agent { get; private set; } = null!;

    /// <summary>
    /// Runs one sync before any test so the catalog and customer search are filled. The 3600-second
    /// drain interval keeps the background drain idle, so queued operations stay pending until a
    /// test calls drain-now.
    /// </summary>
    public async Task InitializeAsync()
    {
        Agent = await AgentProcess.StartAsync(args:
        [
            "--Agent:Sync:CatalogBaseUrl={BackOfficeUrl}api/catalog/",
            "--Agent:Sync:ManagementBaseUrl={BackOfficeUrl}api/management/",
            "--Agent:Customer:DrainIntervalSeconds=3600",
        ]);
        var (_, job) = await Agent.PostAsync("/v1/offline-sync/sync", new { });
        // Polls up to 200 times at 100 ms, about 20 seconds. A Failed sync also ends the wait, and
        // a sync still running after that is no longer waited for, so the fixture never asserts
        // that the sync succeeded.
        for (var i = 0; i < 200; i++)
        {
            var state = (await Agent.GetJsonAsync($"/v1/offline-sync/jobStatus?jobId={job.GetProperty("jobId").GetString()}")).GetProperty("state").GetString();
            if (state is "Succeeded" or "Failed") return;
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync() => await Agent.DisposeAsync();
}

public class CustomerTests(CustomerAgent fixture) : IClassFixture<CustomerAgent>
{
    private AgentProcess Agent => fixture.Agent;

    /// <summary>
    /// Asserts 200 and returns the client reference and id of the queued create. The id is
    /// provisional until a drain maps it to a real one.
    /// </summary>
    private async Task<(string Reference, int Id)> CreateAsync(string taxId, string? legalName = "Cliente de prueba", string? phone = null)
    {
        var (status, body) = await Agent.PostAsync("/v1/customer/create", new
        {
            legalName, personType = "N", idTypeCode = "05", taxId, customerTypeId = 1, primaryPhone = phone,
        });
        Assert.Equal(HttpStatusCode.OK, status);
        return (body.GetProperty("clientReference").GetString()!, body.GetProperty("customerId").GetInt32());
    }

    private async Task<JsonElement> SearchAsync(string term) =>
        (await Agent.PostAsync("/v1/offline-sync/search-customers", new { term })).Body;

    [Fact]
    public async Task Create_answers_a_provisional_id_the_catalog_finds_at_once_and_refuses_a_missing_legal_name()
    {
        var (_, first) = await CreateAsync("0910000001");
        var (_, second) = await CreateAsync("0910000002");

        // Provisional ids are negative and each new one is below the last, so they cannot clash
        // with real, positive ids.
        Assert.True(first < 0 && second < first);
        Assert.Equal(first, Assert.Single((await SearchAsync("0910000001")).EnumerateArray()).GetProperty("customerId").GetInt32());

        // The same request without legalName must be refused.
        var (status, error) = await Agent.PostAsync("/v1/customer/create", new { personType = "N", idTypeCode = "05", taxId = "0910000003", customerTypeId = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("customer.invalid_request", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Update_contact_on_a_provisional_customer_amends_its_pending_create()
    {
        var (reference, id) = await CreateAsync("0920000001", phone: "0991000001");

        var (_, updated) = await Agent.PostAsync("/v1/customer/update-contact", new { customerId = id, primaryEmail = "nuevo@example.com" });

        Assert.Equal(reference, updated.GetProperty("clientReference").GetString());
        // Only one queued operation exists for this id. The contact update folded into the pending
        // create instead of queuing a second operation.
        var ops = (await Agent.GetJsonAsync("/v1/customer/pending")).EnumerateArray()
            .Where(o => o.GetProperty("provisionalCustomerId").GetInt32() == id).ToList();
        Assert.Equal("create", Assert.Single(ops).GetProperty("operation").GetString());
        var (_, contact) = await Agent.PostAsync("/v1/customer/pending-contact", new { customerId = id });
        // The phone given at create survives; the update only adds the email.
        Assert.Equal(("0991000001", "nuevo@example.com"),
            (contact.GetProperty("phone").GetString(), contact.GetProperty("email").GetString()));
    }

    [Fact]
    public async Task Pending_lists_queued_creates_and_contact_updates_in_order()
    {
        var (create, _) = await CreateAsync("0930000001");
        // A positive id queues its own contact-update operation instead of amending a create.
        var (_, update) = await Agent.PostAsync("/v1/customer/update-contact", new { customerId = 501, primaryPhone = "0993000001" });

        var ops = (await Agent.GetJsonAsync("/v1/customer/pending")).EnumerateArray().Select(o => o.GetProperty("clientReference").GetString()).ToList();

        // IndexOf gives -1 when a reference is absent, so the first check proves the create is
        // listed before its position is compared.
        Assert.True(ops.IndexOf(create) >= 0 && ops.IndexOf(create) < ops.IndexOf(update.GetProperty("clientReference").GetString()));
    }

    [Fact]
    public async Task Pending_contact_reports_the_latest_queued_contact_of_a_synced_customer()
    {
        await Agent.PostAsync("/v1/customer/update-contact", new { customerId = 502, primaryPhone = "0994000001" });
        await Agent.PostAsync("/v1/customer/update-contact", new { customerId = 502, primaryEmail = "andina@example.com" });

        var (_, contact) = await Agent.PostAsync("/v1/customer/pending-contact", new { customerId = 502 });
        // 777 has nothing queued in this fixture, so hasPending is false.
        var (_, none) = await Agent.PostAsync("/v1/customer/pending-contact", new { customerId = 777 });

        Assert.True(contact.GetProperty("hasPending").GetBoolean());
        Assert.Equal("andina@example.com", contact.GetProperty("email").GetString());
        Assert.False(none.GetProperty("hasPending").GetBoolean());
    }

    [Fact]
    public async Task Drain_summary_counts_the_queue_and_lists_each_operation_state()
    {
        var (reference, _) = await CreateAsync("0950000001");

        var summary = await Agent.GetJsonAsync("/v1/customer/drain-summary");

        var listed = summary.GetProperty("pending").EnumerateArray().Single(o => o.GetProperty("clientReference").GetString() == reference);
        Assert.Equal("Pending", listed.GetProperty("state").GetString());
        // Other tests share this fixture and queue more operations in no fixed order, so the count
        // is only a lower bound.
        Assert.True(summary.GetProperty("pendingCount").GetInt32() >= 1);
        Assert.Equal(0, summary.GetProperty("deadLetterCount").GetInt32());
    }

    [Fact]
    public async Task Drain_now_maps_the_provisional_id_to_the_real_one_everywhere_and_a_repeated_tax_id_to_the_existing_customer()
    {
        // The same tax id is created twice. After the drain the second create maps to the customer
        // the first produced, so search finds exactly one.
        var (_, provisional) = await CreateAsync("0960000001", "Pedro Alvarado");
        await CreateAsync("0960000001", "Pedro A.");
        var sale = Guid.NewGuid();
        // Retries up to 100 times at 200 ms, about 20 seconds. The sale carries the provisional id
        // so the drain must rewrite it.
        for (var i = 0; i < 100; i++)
        {
            var (status, _) = await Agent.PostAsync("/v1/sale/persist-sale", new
            {
                clientReference = sale, sessionClientReference = Guid.NewGuid(), payload = new { customerId = provisional, total = 1.5m },
            });
            if (status == HttpStatusCode.OK) break;
            await Task.Delay(200); // waits for the first fiscal block
        }

        var (drained, summary) = await Agent.PostAsync("/v1/customer/drain-now", new { });

        Assert.Equal(HttpStatusCode.OK, drained);
        // Zero means the drain also sent operations other tests left in the shared queue.
        Assert.Equal(0, summary.GetProperty("pendingCount").GetInt32());
        var found = Assert.Single((await SearchAsync("0960000001")).EnumerateArray());
        var real = found.GetProperty("customerId").GetInt32();
        Assert.True(real > 0);

        // Reads the stored sale straight from the agent's SQLite file to prove the provisional id
        // was replaced inside the saved payload, not just in search results.
        using var db = new SqliteConnection($"Data Source={Path.Combine(Agent.StateRoot, AgentSqlite.FileName)}");
        db.Open();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT PayloadJson FROM PosSales WHERE ClientReference = $ref";
        read.Parameters.AddWithValue("$ref", sale.ToString());
        Assert.Equal(real, JsonDocument.Parse((string)read.ExecuteScalar()!).RootElement.GetProperty("customerId").GetInt32());
    }
}
