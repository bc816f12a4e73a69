using System.Net;
using System.Text.Json;
using System.Net.Http.Json;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>One enrolled agent with its sync loop off, synced once through the `sync` job.</summary>
public sealed class SyncedAgent : IAsyncLifetime
{
    public AgentProcess Agent { get; private set; } = null!;
    public string JobId { get; private set; } = "";
    public string Events { get; private set; } = "";

    /// <summary>
    /// Subscribes to the event stream before starting the sync so the "started" event cannot be
    /// missed.
    /// </summary>
    public async Task InitializeAsync()
    {
        Agent = await OfflineSyncTests.StartAsync("--Agent:Sync:Enabled=false");
        using var cancel = new CancellationTokenSource();
        using var stream = await Agent.Http.GetAsync("/v1/offline-sync/events", HttpCompletionOption.ResponseHeadersRead);
        var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        var events = new System.Text.StringBuilder();
        var listening = Task.Run(async () =>
        {
            while (await reader.ReadLineAsync(cancel.Token) is { } line) events.AppendLine(line);
        });

        // A fixed idempotency key, which a test reuses to get the same job back.
        var (_, started) = await Agent.PostAsync("/v1/offline-sync/sync", new { }, idempotencyKey: "sync-1");
        JobId = started.GetProperty("jobId").GetString()!;
        await OfflineSyncTests.WaitJobAsync(Agent, JobId);
        // Leaves time for the last events to arrive. The reader is then cancelled and waited on
        // for at most 2 seconds so a stalled stream cannot hold up the fixture.
        await Task.Delay(300);
        cancel.Cancel();
        await Task.WhenAny(listening, Task.Delay(2000));
        Events = events.ToString();
    }

    public async Task DisposeAsync() => await Agent.DisposeAsync();
}

public class OfflineSyncTests(SyncedAgent synced) : IClassFixture<SyncedAgent>
{
    private AgentProcess Agent => synced.Agent;

    /// <summary>A 0 % refill threshold keeps the sale's refill loop from taking a fiscal block (and a device token).</summary>
    public static Task<AgentProcess> StartAsync(params string[] args) =>
        AgentProcess.StartAsync(args: ["--Agent:Sync:CatalogBaseUrl={BackOfficeUrl}api/catalog/", "--Agent:Sync:RefillThresholdPercent=0", .. args]);

    /// <summary>
    /// Polls up to 200 times at 100 ms, about 20 seconds, then throws rather than handing back an
    /// unfinished job.
    /// </summary>
    public static async Task<JsonElement> WaitJobAsync(AgentProcess agent, string jobId)
    {
        for (var i = 0; i < 200; i++)
        {
            var job = await agent.GetJsonAsync($"/v1/offline-sync/jobStatus?jobId={jobId}");
            if (job.GetProperty("state").GetString() is "Succeeded" or "Failed") return job;
            await Task.Delay(100);
        }

        throw new TimeoutException("sync job did not finish");
    }

    [Fact]
    public async Task Sync_job_succeeds_with_progress_events_and_its_key_gives_the_same_job()
    {
        var job = await WaitJobAsync(Agent, synced.JobId);
        Assert.Equal("Succeeded", job.GetProperty("state").GetString());
        Assert.Equal(4, job.GetProperty("result").GetProperty("productsUpserted").GetInt32());
        Assert.Contains("event: started", synced.Events);
        // A third products page shows the sync paged through the collection.
        Assert.Contains("\"collection\":\"products\",\"page\":3", synced.Events);
        Assert.Contains("event: succeeded", synced.Events);

        var (_, again) = await Agent.PostAsync("/v1/offline-sync/sync", new { }, idempotencyKey: "sync-1");
        Assert.Equal(synced.JobId, again.GetProperty("jobId").GetString());
        // An unknown job id answers 404.
        var (missing, _) = await Agent.PostAsync("/v1/offline-sync/jobStatus?jobId=nope", new { });
        Assert.Equal(HttpStatusCode.NotFound, missing);
    }

    [Fact]
    public async Task Status_shows_each_collection_synced_and_readiness_waits_for_a_fiscal_lease()
    {
        var status = await Agent.GetJsonAsync("/v1/offline-sync/status");
        var collections = status.GetProperty("collections").EnumerateArray().ToList();
        Assert.Equal(14, collections.Count);
        Assert.All(collections, c => Assert.False(c.GetProperty("blocksReadiness").GetBoolean()));
        Assert.All(collections, c => Assert.NotEqual(JsonValueKind.Null, c.GetProperty("lastSyncAtUtc").ValueKind));
        // Every collection is synced, but the 0 % refill threshold means no fiscal lease is taken,
        // so readiness stays Provisioning.
        Assert.True(status.GetProperty("fiscalLease").GetProperty("blocksReadiness").GetBoolean());
        Assert.Equal("Provisioning", status.GetProperty("readiness").GetString());
    }

    [Fact]
    public async Task Logs_hold_the_run_with_its_counts()
    {
        var logs = await Agent.GetJsonAsync("/v1/offline-sync/logs");
        var entry = logs.GetProperty("entries").EnumerateArray().Single(e => e.GetProperty("jobId").GetString() == synced.JobId);
        Assert.Equal("Succeeded", entry.GetProperty("result").GetString());
        Assert.Equal(1, entry.GetProperty("productsDeactivated").GetInt32());
        Assert.Equal(2, entry.GetProperty("taxesUpserted").GetInt32());
    }

    [Fact]
    public async Task Search_products_and_products_by_ids_answer_from_the_catalog()
    {
        var (_, found) = await Agent.PostAsync("/v1/offline-sync/search-products", new { term = "CAF" });
        Assert.Equal([1003], found.EnumerateArray().Select(p => p.GetProperty("productId").GetInt32()));
        // An empty term with onlyPrepared lists only prepared products.
        var (_, kits) = await Agent.PostAsync("/v1/offline-sync/search-products", new { term = "", onlyPrepared = true });
        Assert.Equal([1004], kits.EnumerateArray().Select(p => p.GetProperty("productId").GetInt32()));

        // The unknown id 999 is left out instead of failing the request.
        var (_, byIds) = await Agent.PostAsync("/v1/offline-sync/products-by-ids", new { ids = new[] { 1002, 999 } });
        Assert.Equal(1.2m, byIds.EnumerateArray().Single().GetProperty("units")[0].GetProperty("unitPrice").GetDecimal());
    }

    [Fact]
    public async Task Snapshots_answer_as_synced()
    {
        var featured = await Agent.GetJsonAsync("/v1/offline-sync/featured");
        Assert.Equal([1003, 1001], featured.EnumerateArray().Select(p => p.GetProperty("productId").GetInt32()));
        // The combo with payment conditions is not kept.
        Assert.Equal(1, (await Agent.GetJsonAsync("/v1/offline-sync/combos")).GetArrayLength());
        Assert.Equal(3, (await Agent.GetJsonAsync("/v1/offline-sync/customer-form-catalog")).GetProperty("identificationTypes").GetArrayLength());
        Assert.Equal(2, (await Agent.GetJsonAsync("/v1/offline-sync/salespersons")).GetProperty("upserts").GetArrayLength());
        Assert.Equal("offline-capable", (await Agent.GetJsonAsync("/v1/offline-sync/device-config")).GetProperty("config").GetProperty("operatingMode").GetString());
        Assert.Equal(6, (await Agent.GetJsonAsync("/v1/offline-sync/payment-catalog")).GetProperty("catalog").EnumerateObject().Count());

        var assignment = (await Agent.GetJsonAsync("/v1/offline-sync/assignment?userName=CAJERO1")).GetProperty("assignment");
        Assert.True(assignment.GetProperty("isEffective").GetBoolean());
        Assert.True(assignment.GetProperty("canApplyPromotion").GetBoolean());
        Assert.False((await Agent.GetJsonAsync("/v1/offline-sync/assignment?userName=nadie")).GetProperty("assignment").GetProperty("isAssigned").GetBoolean());
    }

    [Fact]
    public async Task Remember_customer_is_found_by_search_customers()
    {
        // With an empty term the default customer comes first.
        var (_, anonymousFirst) = await Agent.PostAsync("/v1/offline-sync/search-customers", new { term = "" });
        Assert.True(anonymousFirst[0].GetProperty("isDefault").GetBoolean());

        var (saved, _) = await Agent.PostAsync("/v1/offline-sync/remember-customer", new
        {
            customerId = 777, code = "1700000001", legalName = "Pedro Local", personType = "N", idTypeCode = "05", taxId = "1700000001", customerTypeId = 1,
        });
        Assert.Equal(HttpStatusCode.OK, saved);
        var (_, found) = await Agent.PostAsync("/v1/offline-sync/search-customers", new { term = "pedro" });
        Assert.Equal(777, found.EnumerateArray().Single().GetProperty("customerId").GetInt32());

        // Customer id 0 is refused.
        var (refused, _) = await Agent.PostAsync("/v1/offline-sync/remember-customer", new { customerId = 0, code = "x", legalName = "y", personType = "N" });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
    }

    [Fact]
    public async Task Resolve_prices_the_synced_promotions_and_refuses_an_empty_ticket()
    {
        var (status, response) = await Agent.PostAsync("/v1/benefit-resolution/resolve", new
        {
            lines = new[] { new { productId = 1002, unitOfMeasureId = 1, quantity = 2m }, new { productId = 1003, unitOfMeasureId = 1, quantity = 3m } },
        });
        Assert.Equal(HttpStatusCode.OK, status);
        var benefits = response.GetProperty("bestOption").GetProperty("benefits").EnumerateArray()
            .ToDictionary(b => b.GetProperty("promotionCode").GetString()!, b => b.GetProperty("totalDiscount").GetDecimal());
        // 0.24 is a tenth of 2 × 1.20, the unit price asserted for product 1002 in the
        // products-by-ids test.
        Assert.Equal(0.24m, benefits["GAL10"]);
        Assert.Equal(4m, benefits["CAF3X2"]);

        var (empty, error) = await Agent.PostAsync("/v1/benefit-resolution/resolve", new { lines = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty);
        // This capability's code is written with a slash and a hyphen, not the "capability.code"
        // form the other capabilities answer with.
        Assert.Equal("benefit-resolution/invalid-request", error.GetProperty("code").GetString());

        var benefitStatus = await Agent.GetJsonAsync("/v1/benefit-resolution/status");
        Assert.Equal(2, benefitStatus.GetProperty("promotionCount").GetInt32());
        Assert.Equal("ready", benefitStatus.GetProperty("status").GetString());
    }
}

/// <summary>
/// Each test starts its own agent because it replaces the credential or needs the sync loop that
/// the shared fixture turns off.
/// </summary>
public class OfflineSyncRunTests
{
    [Fact]
    public async Task A_credential_replaced_at_the_server_fails_the_sync_and_is_marked_rejected()
    {
        // The loop is off so only the explicit sync below runs against the replaced secret.
        await using var agent = await OfflineSyncTests.StartAsync("--Agent:Sync:Enabled=false");
        // A new redemption for the same cash register replaces the agent's secret at the stand-in.
        using var redeem = await agent.BackOffice.PostAsJsonAsync("oauth/redeem-enrollment-headless", new { code = "RECRED-1001" });
        Assert.True(redeem.IsSuccessStatusCode);

        var (_, started) = await agent.PostAsync("/v1/offline-sync/sync", new { });
        var job = await OfflineSyncTests.WaitJobAsync(agent, started.GetProperty("jobId").GetString()!);
        Assert.Equal("offline-sync.sync_failed", job.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("rejected", (await agent.GetJsonAsync("/v1/identity")).GetProperty("credential").GetString());
        Assert.Equal("Failed", (await agent.GetJsonAsync("/v1/offline-sync/logs")).GetProperty("entries")[0].GetProperty("result").GetString());

        // With no successful sync, the combos snapshot answers 503.
        var combos = await agent.Http.GetAsync("/v1/offline-sync/combos");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, combos.StatusCode);
    }

    [Fact]
    public async Task The_loop_syncs_on_its_own_once_enrolled()
    {
        // The loop is left on; the test waits up to 100 × 100 ms, about 10 seconds, for its first
        // logged run.
        await using var agent = await OfflineSyncTests.StartAsync();
        for (var i = 0; i < 100; i++)
        {
            var entries = (await agent.GetJsonAsync("/v1/offline-sync/logs")).GetProperty("entries");
            if (entries.GetArrayLength() > 0)
            {
                Assert.Equal("Succeeded", entries[0].GetProperty("result").GetString());
                return;
            }

            await Task.Delay(100);
        }

        Assert.Fail("no sync ran");
    }
}
