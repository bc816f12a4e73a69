using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Capabilities.Session;
using Valvatra.Pos.Agent.Data;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Models;
using Valvatra.Stubs.BackOffice;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>One enrolled agent, synced once (receipt config) and holding its first fiscal block.</summary>
public sealed class SaleAgent : IAsyncLifetime
{
    public AgentProcess Agent { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The braces are literal text: the string has no $ prefix. Background sync is disabled, so
        // the only sync is the one triggered below.
        Agent = await AgentProcess.StartAsync(args: ["--Agent:Sync:CatalogBaseUrl={BackOfficeUrl}api/catalog/", "--Agent:Sync:Enabled=false"]);
        var (_, job) = await Agent.PostAsync("/v1/offline-sync/sync", new { }, idempotencyKey: "sale-sync");
        await SaleTests.WaitAsync(async () => (await Agent.GetJsonAsync($"/v1/offline-sync/jobStatus?jobId={job.GetProperty("jobId").GetString()}"))
            .GetProperty("state").GetString() == "Succeeded");
        // Waits until the fiscal lease holds numbers; the sale tests rely on it.
        await SaleTests.WaitAsync(async () => (await Agent.GetJsonAsync("/v1/sale/next-number")).GetProperty("remaining").GetInt32() > 0);
    }

    public async Task DisposeAsync() => await Agent.DisposeAsync();
}

public class SaleTests(SaleAgent fixture) : IClassFixture<SaleAgent>
{
    private AgentProcess Agent => fixture.Agent;

    /// <summary>
    /// Polls up to 150 × 100 ms = 15 s, then throws.
    /// </summary>
    public static async Task WaitAsync(Func<Task<bool>> done)
    {
        for (var i = 0; i < 150; i++)
        {
            if (await done()) return;
            await Task.Delay(100);
        }

        throw new TimeoutException();
    }

    /// <summary>What the BackOffice stand-in of this agent holds.</summary>
    private static SaleEndpoints.SalesBook Book(AgentProcess agent) => SaleEndpoints.Book(
        ((WebApplication)typeof(AgentProcess).GetField("_backOffice", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(agent)!)
        .Services.GetRequiredService<BackOfficeState>());

    private static object Sale(Guid reference, Guid session, object? snapshot = null) =>
        new { clientReference = reference, sessionClientReference = session, payload = new { total = 1.15m }, receiptSnapshot = snapshot };

    /// <summary>
    /// The figures are consistent: 2 × 0.50 = 1.00 net, 15 % tax adds 0.15 for a 1.15 total, and
    /// 2.00 paid leaves 0.85 change.
    /// </summary>
    private static readonly object Snapshot = new
    {
        contractVersion = 1, cashierName = "Ana", customerName = "Consumidor final", customerTaxId = "9999999999999", currencyCode = "USD",
        lines = new[] { new { sku = "AGU-500", description = "Agua 500 ml", quantity = 2, unitPrice = 0.5m, discountAmount = 0, lineSubtotal = 1m, lineTotal = 1.15m, uomCode = "UND" } },
        taxes = new[] { new { label = "IVA 15%", rate = 15, taxableBase = 1m, taxAmount = 0.15m } },
        benefits = Array.Empty<object>(),
        payments = new[] { new { label = "Efectivo", amount = 2m, changeGiven = 0.85m } },
        totals = new { subtotalNet = 1m, discountNet = 0, subTotal = 1m, totalDiscount = 0, taxableBase = 1m, baseExempt = 0, totalTax = 0.15m, total = 1.15m, totalPaid = 2m, changeAmount = 0.85m },
    };

    /// <summary>
    /// Takes the last 9 characters as the sequential, e.g. "001-002-000000123" gives 123.
    /// </summary>
    private static int Sequential(JsonElement result) => int.Parse(result.GetProperty("documentNumber").GetString()![^9..]);

    /// <summary>The SRI check: 49 digits, the last one mod 11 over the other 48 with weights 2..7 from the right.</summary>
    private static void AssertAccessKey(JsonElement result)
    {
        var key = result.GetProperty("accessKey").GetString()!;
        Assert.Matches("^[0-9]{49}$", key);
        // Weights run 2,3,4,5,6,7 from the rightmost of the 48 digits and then repeat from 2.
        var sum = key[..48].Reverse().Select((c, i) => (c - '0') * (2 + i % 6)).Sum();
        // A remainder of 0 gives 11, which maps to 0, and a remainder of 1 gives 10, which maps to
        // 1. For example, a sum of 134 leaves remainder 2, so the check digit is 9.
        var digit = 11 - sum % 11;
        Assert.Equal(digit == 11 ? 0 : digit == 10 ? 1 : digit, key[48] - '0');
        // Characters 24..38 are the 15-digit document number without dashes, e.g.
        // 001-002-000000007 becomes 001002000000007.
        Assert.Equal(result.GetProperty("documentNumber").GetString()!.Replace("-", ""), key[24..39]);
    }

    [Fact]
    public async Task Assign_and_persist_give_consecutive_numbers_and_a_retry_keeps_its_number()
    {
        // offline-sync reads the same lease: with a block it no longer holds readiness back.
        Assert.False((await Agent.GetJsonAsync("/v1/offline-sync/status")).GetProperty("fiscalLease").GetProperty("blocksReadiness").GetBoolean());
        var session = Guid.NewGuid();
        var (status, assigned) = await Agent.PostAsync("/v1/sale/assign-number", new { clientReference = Guid.NewGuid(), sessionClientReference = session });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Pending", assigned.GetProperty("state").GetString());
        AssertAccessKey(assigned);

        var reference = Guid.NewGuid();
        var (_, first) = await Agent.PostAsync("/v1/sale/persist-sale", Sale(reference, session));
        // The same clientReference sent again returns the same number and access key and consumes
        // no new number.
        var (_, retry) = await Agent.PostAsync("/v1/sale/persist-sale", Sale(reference, session));
        // The assigned reference keeps its number, so the first persisted sale takes the next one.
        Assert.Equal(Sequential(assigned) + 1, Sequential(first));
        Assert.Equal(first.GetProperty("documentNumber").GetString(), retry.GetProperty("documentNumber").GetString());
        Assert.Equal(first.GetProperty("accessKey").GetString(), retry.GetProperty("accessKey").GetString());
        AssertAccessKey(first);

        var (_, second) = await Agent.PostAsync("/v1/sale/persist-sale", Sale(Guid.NewGuid(), session));
        Assert.Equal(Sequential(first) + 1, Sequential(second));

        // A request without clientReference is refused before any number is taken.
        var (refused, error) = await Agent.PostAsync("/v1/sale/persist-sale", new { sessionClientReference = session, payload = new { } });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("sale.invalid_request", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Release_gives_the_number_back_only_while_the_cursor_has_not_moved_and_commit_needs_a_reservation()
    {
        var session = Guid.NewGuid();
        var last = Guid.NewGuid();
        var (_, assigned) = await Agent.PostAsync("/v1/sale/assign-number", new { clientReference = last, sessionClientReference = session });
        // Released right after assigning, while the cursor still points past it, so next-number
        // offers the same number again.
        var (_, released) = await Agent.PostAsync("/v1/sale/release-number", new { clientReference = last });
        Assert.True(released.GetProperty("returned").GetBoolean());
        Assert.Equal(assigned.GetProperty("documentNumber").GetString(),
            (await Agent.GetJsonAsync("/v1/sale/next-number")).GetProperty("nextDocumentNumber").GetString());

        var (earlier, later) = (Guid.NewGuid(), Guid.NewGuid());
        await Agent.PostAsync("/v1/sale/assign-number", new { clientReference = earlier, sessionClientReference = session });
        await Agent.PostAsync("/v1/sale/assign-number", new { clientReference = later, sessionClientReference = session });
        // A later number has been handed out, so the earlier one cannot go back and is committed
        // instead.
        var (_, kept) = await Agent.PostAsync("/v1/sale/release-number", new { clientReference = earlier });
        Assert.False(kept.GetProperty("returned").GetBoolean());
        Assert.Equal("Committed", kept.GetProperty("state").GetString());

        var (_, committed) = await Agent.PostAsync("/v1/sale/commit-number", new { clientReference = later });
        Assert.Equal("Committed", committed.GetProperty("state").GetString());
        var (missing, _) = await Agent.PostAsync("/v1/sale/commit-number", new { clientReference = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, missing);

        // The released reference taken again holds a new number, Pending, and its sale keeps that number.
        var (_, again) = await Agent.PostAsync("/v1/sale/assign-number", new { clientReference = last, sessionClientReference = session });
        Assert.Equal("Pending", again.GetProperty("state").GetString());
        Assert.NotEqual(assigned.GetProperty("documentNumber").GetString(), again.GetProperty("documentNumber").GetString());
        var (_, sold) = await Agent.PostAsync("/v1/sale/persist-sale", Sale(last, session));
        Assert.Equal(again.GetProperty("documentNumber").GetString(), sold.GetProperty("documentNumber").GetString());
    }

    [Fact]
    public async Task Persist_with_snapshot_keeps_a_receipt_that_001_renders_and_reprint_finds_it()
    {
        var reference = Guid.NewGuid();
        var (_, ack) = await Agent.PostAsync("/v1/sale/persist-sale", Sale(reference, Guid.NewGuid(), Snapshot));
        Assert.False(ack.GetProperty("receiptPrinted").GetBoolean()); // no printer off Windows

        var (status, reprint) = await Agent.PostAsync("/v1/sale/reprint-document", new { clientReference = reference });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(reprint.GetProperty("printed").GetBoolean());
        var (none, _) = await Agent.PostAsync("/v1/sale/reprint-document", new { clientReference = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, none);

        // Reads the agent's SQLite file directly, so a change to the DocumentSnapshots table or
        // its column names breaks this test.
        using var db = new SqliteConnection($"Data Source={Path.Combine(Agent.StateRoot, "agent.db")}");
        db.Open();
        using var query = db.CreateCommand();
        query.CommandText = "SELECT ModelJson FROM DocumentSnapshots WHERE ClientReference = $ref";
        query.Parameters.AddWithValue("$ref", reference.ToString());
        var model = JsonSerializer.Deserialize<SaleReceiptModel>((string)query.ExecuteScalar()!)!;
        Assert.Equal(ack.GetProperty("documentNumber").GetString(), model.DocumentNumber);
        Assert.Equal(ack.GetProperty("accessKey").GetString(), model.FiscalAccessKey);
        // Rendering outside the agent shows that the stored JSON deserializes into
        // SaleReceiptModel and renders.
        var pages = new SalesReportRenderer().RenderReceiptImages(model, new ReceiptRenderOptions());
        Assert.NotEmpty(pages);
        Assert.Equal(0x89, pages[0][0]);
    }

    [Fact]
    public async Task Drain_now_sends_the_sales_to_the_back_office_and_status_reports_them_drained()
    {
        var reference = Guid.NewGuid();
        await Agent.PostAsync("/v1/sale/persist-sale", Sale(reference, Guid.NewGuid()));

        var (_, summary) = await Agent.PostAsync("/v1/sale/drain-now", new { });
        // pendingCount covers every sale on this shared agent, including those from other tests.
        Assert.Equal(0, summary.GetProperty("pendingCount").GetInt32());
        Assert.Equal(0, (await Agent.GetJsonAsync("/v1/sale/drain-summary")).GetProperty("pending").GetArrayLength());
        var status = await Agent.GetJsonAsync($"/v1/sale/sale-status?clientReference={reference}");
        Assert.True(status.GetProperty("drained").GetBoolean());

        // The back office keys its sales by clientReference string.
        var held = JsonDocument.Parse(Book(Agent).Sales[reference.ToString()]).RootElement;
        Assert.Equal(status.GetProperty("documentNumber").GetString(), held.GetProperty("offlineOrigin").GetProperty("documentNumber").GetString());
    }

    [Fact]
    public async Task Session_opens_once_refuses_a_second_close_and_drains_open_and_close()
    {
        var (_, opened) = await Agent.PostAsync("/v1/session/open", new { clientReference = Guid.NewGuid(), payload = new { openingAmount = 50 } });
        // A second open with a new clientReference returns the session already open.
        var (_, again) = await Agent.PostAsync("/v1/session/open", new { clientReference = Guid.NewGuid(), payload = new { openingAmount = 50 } });
        var id = opened.GetProperty("localSessionId").GetString();
        Assert.Equal(id, again.GetProperty("localSessionId").GetString());
        Assert.Equal(id, (await Agent.GetJsonAsync("/v1/session/status")).GetProperty("localSessionId").GetString());

        var close = new { sessionId = id, clientReference = Guid.NewGuid(), payload = new { countedAmount = 53 } };
        var (_, closed) = await Agent.PostAsync("/v1/session/close", close);
        Assert.True(closed.GetProperty("frozen").GetBoolean());
        // `with` copies the anonymous object and changes only the named member.
        var (_, frozen) = await Agent.PostAsync("/v1/session/close", close with { clientReference = Guid.NewGuid() });
        Assert.Equal("session.already_frozen", frozen.GetProperty("code").GetString());
        var (unknown, _) = await Agent.PostAsync("/v1/session/close", close with { sessionId = "nope" });
        Assert.Equal(HttpStatusCode.NotFound, unknown);
        Assert.Equal(1, (await Agent.GetJsonAsync("/v1/session/drain-summary")).GetProperty("pendingCount").GetInt32());

        await Agent.PostAsync("/v1/session/drain-now", new { });
        var status = await Agent.GetJsonAsync($"/v1/session/status?sessionId={id}");
        Assert.Equal("Closed", status.GetProperty("state").GetString());
        // Cash sessions in the back office are keyed by the open's clientReference.
        var held = Book(Agent).CashSessions[opened.GetProperty("openClientReference").GetString()!];
        Assert.Equal(status.GetProperty("cashSessionId").GetInt64(), held.CashSessionId);
        Assert.NotNull(held.CloseJson);
    }
}

public class SaleRuleTests
{
    [Fact]
    public async Task Without_a_block_a_sale_is_refused_with_no_fiscal_block()
    {
        // A 0 % threshold never asks for a block.
        await using var agent = await AgentProcess.StartAsync(args: ["--Agent:Sync:CatalogBaseUrl={BackOfficeUrl}api/catalog/", "--Agent:Sync:Enabled=false", "--Agent:Sync:RefillThresholdPercent=0"]);
        // With no block, the sale is refused as retryable Conflict and next-number has no number.
        var (status, error) = await agent.PostAsync("/v1/sale/persist-sale", new { clientReference = Guid.NewGuid(), sessionClientReference = Guid.NewGuid(), payload = new { } });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.True(error.GetProperty("retryable").GetBoolean());
        Assert.Null((await agent.GetJsonAsync("/v1/sale/next-number")).GetProperty("nextDocumentNumber").GetString());
    }

    [Fact]
    public void Lease_hands_out_its_range_extends_only_a_continuing_block_and_releases_only_the_last_number()
    {
        // A fresh database per run, so the range starts empty.
        var lease = new SqliteFiscalLeaseStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.db"));
        var config = new FiscalLeaseConfig("FAC", "001", "002", "0999999999001", "1", "12345678", "1", "01");
        // The block 1..2 is inclusive: exactly two reservations, then null.
        lease.ApplyBlock(config, 1, 2);
        Assert.Equal(1, lease.TryReserveNext()!.Value.Sequential);
        Assert.Equal(2, lease.TryReserveNext()!.Value.Sequential);
        Assert.Null(lease.TryReserveNext());

        // 4..6 leaves a gap after 2, and emission point 003 is another block, so only 3..5
        // extends; it leaves 3, 4 and 5.
        Assert.False(lease.TryExtendBlock(config, 4, 6));
        Assert.False(lease.TryExtendBlock(config with { EmissionPoint = "003" }, 3, 5));
        Assert.True(lease.TryExtendBlock(config, 3, 5));
        Assert.Equal(3, lease.Remaining());

        // Reserves 3 and 4. Only 4, the last handed out, can be released, and it becomes the next
        // number again.
        lease.TryReserveNext();
        lease.TryReserveNext();
        Assert.False(lease.TryReleaseSequential(3));
        Assert.True(lease.TryReleaseSequential(4));
        Assert.Equal(4, lease.PeekNext()!.Value.Sequential);
    }

    [Fact]
    public async Task Drain_marks_each_outcome_and_holds_back_provisional_customers_and_closes_with_pending_sales()
    {
        var db = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.db");
        var sales = new SqliteSaleStore(db);
        var now = DateTime.UtcNow;
        var session = Guid.NewGuid().ToString();
        // The sale with customerId -3 is never sent to the client. The reference name decides
        // FakeClient's answer for each of the others.
        foreach (var (reference, customer) in new[] { ("ok", 5), ("transient", 5), ("permanent", 5), ("forbidden", 5), ("provisional", -3) })
            sales.InsertOrGet(reference, session, $$"""{"ref":"{{reference}}","customerId":{{customer}}}""", "001-002-1", "", now);

        var identity = new Enrolled();
        var saleClient = new FakeClient();
        await new SaleDrainService(sales, saleClient, null!, identity, TimeProvider.System, NullLogger<SaleDrainService>.Instance)
            .DrainPendingAsync(CancellationToken.None);

        Assert.True(sales.Get("ok")!.Drained);
        // A transient failure counts one attempt without dead-lettering, a permanent one
        // dead-letters, and forbidden leaves the sale Pending with no attempt counted.
        Assert.Equal((1, false), (sales.Get("transient")!.AttemptCount, sales.Get("transient")!.DeadLettered));
        Assert.True(sales.Get("permanent")!.DeadLettered);
        Assert.Equal(("Pending", 0), (sales.Get("forbidden")!.State, sales.Get("forbidden")!.AttemptCount));
        Assert.DoesNotContain(saleClient.Sent, p => p.Contains("provisional"));

        // The session's close waits while its sales are still in the queue.
        var sessions = new SqliteSessionStore(db);
        // Opened for the same session Guid as the sales above, so the transient and forbidden
        // sales still queued hold its close back.
        sessions.InsertOrGetOpen("s1", Guid.Parse(session), "{}", now);
        sessions.RegisterClose("s1", Guid.NewGuid(), "{}", now);
        var sessionDrain = new SessionDrainService(sessions, saleClient, sales, identity, new InProcessCapabilityEventBus(),
            TimeProvider.System, NullLogger<SessionDrainService>.Instance);
        await sessionDrain.DrainPendingAsync(CancellationToken.None);
        Assert.Equal("PendingClose", sessions.Get("s1")!.State);
    }

    /// <summary>
    /// Chooses the sale outcome by substring of the payload. The payloads carry their reference, so
    /// the names "transient", "permanent" and "forbidden" drive it; any other payload succeeds.
    /// </summary>
    private sealed class FakeClient : ISaleDrainClient, ISessionDrainClient
    {
        public List<string> Sent { get; } = [];

        public Task<SaleDrainResult> DrainSaleAsync(string payloadJson, CancellationToken cancellationToken = default)
        {
            Sent.Add(payloadJson);
            var outcome = payloadJson.Contains("transient") ? SaleDrainOutcome.TransientFailure
                : payloadJson.Contains("permanent") ? SaleDrainOutcome.PermanentFailure
                : payloadJson.Contains("forbidden") ? SaleDrainOutcome.Forbidden : SaleDrainOutcome.Success;
            return Task.FromResult(new SaleDrainResult(outcome));
        }

        public Task<SessionDrainResult> DrainOpenAsync(string openPayloadJson, CancellationToken cancellationToken = default) =>
            Task.FromResult(new SessionDrainResult(SessionDrainOutcome.Success, 9));

        public Task<SessionDrainResult> DrainCloseAsync(Guid sessionClientReference, string closePayloadJson, CancellationToken cancellationToken = default) =>
            Task.FromResult(new SessionDrainResult(SessionDrainOutcome.Success));
    }

    private sealed class Enrolled : IAgentIdentityStore
    {
        public bool IsEnrolled => true;
        public AgentIdentity? GetIdentity() => new(7, 70, 701, 1001);
        public string? GetCredentialSecret() => "x";
        public void Save(AgentIdentity identity, string credentialSecret) { }
        public void Clear() { }
    }
}
