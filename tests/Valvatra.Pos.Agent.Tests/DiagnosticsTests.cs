using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Turns the updater on with a feed and gives the management URL the update checks need.
    /// </summary>
    private static readonly string[] Settings =
    [
        "--Agent:Update:Enabled=true",
        "--Agent:Update:FeedUrl={BackOfficeUrl}updates/agent/",
        "--Agent:Sync:ManagementBaseUrl={BackOfficeUrl}api/management/",
    ];

    private static async Task<JsonElement> LogsAsync(AgentProcess agent, object query)
    {
        // The agent's own entries are written by a background writer: give it a moment.
        for (var i = 0; ; i++)
        {
            var (_, page) = await agent.PostAsync("/v1/diagnostics/logs", query);
            var entries = page.GetProperty("entries");
            // Gives up after 51 tries, about 5 seconds, and returns the possibly empty list, so a
            // test fails on its asserts instead of hanging.
            if (entries.GetArrayLength() > 0 || i == 50) return entries;
            await Task.Delay(100);
        }
    }

    /// <summary>Queues a contact update for a customer the server does not know: its drain dead-letters it.</summary>
    private static async Task<string> DeadLetterAsync(AgentProcess agent)
    {
        // The returned client reference is also the dead letter's id that reset asks to
        // acknowledge.
        var (_, queued) = await agent.PostAsync("/v1/customer/update-contact", new { customerId = 9999, primaryPhone = "0991234567" });
        await agent.PostAsync("/v1/customer/drain-now", new { });
        return queued.GetProperty("clientReference").GetString()!;
    }

    [Fact]
    public async Task Logs_hold_ingested_web_entries_and_the_agents_own_with_correlation_id()
    {
        await using var agent = await AgentProcess.StartAsync(args: Settings);

        // The second entry has only a blank message and is dropped, so accepted is 1.
        var (status, ingested) = await agent.PostAsync("/v1/diagnostics/ingest-web-logs", new
        {
            entries = new object[]
            {
                new { level = "warn", category = "cart", message = "carrito vacío", correlationId = "web-7" },
                new { message = "   " },
            },
        });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, ingested.GetProperty("accepted").GetInt32());

        // Web entries are stored with "web." before their category and "warn" read as "warning".
        var web = Assert.Single((await LogsAsync(agent, new { source = "web" })).EnumerateArray());
        Assert.Equal("web.cart", web.GetProperty("category").GetString());
        Assert.Equal("warning", web.GetProperty("level").GetString());

        // With no printer configured this request fails. The agent's log of that failure must
        // carry the header's correlation id.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v2/printing/print-receipt") { Content = JsonContent.Create(new { content = "x" }) };
        request.Headers.Add("X-Correlation-Id", "corr-42");
        await agent.Http.SendAsync(request);
        var own = await LogsAsync(agent, new { source = "agent", correlationId = "corr-42" });
        Assert.Contains(own.EnumerateArray(), e => e.GetProperty("message").GetString()!.Contains("printing.no_printer"));

        // An unknown source is refused rather than treated as no filter.
        var (bad, _) = await agent.PostAsync("/v1/diagnostics/logs", new { source = "db" });
        Assert.Equal(HttpStatusCode.BadRequest, bad);
    }

    [Fact]
    public async Task Status_counts_the_outbox_and_check_update_stages_the_feeds_newer_version_held_by_it()
    {
        await using var agent = await AgentProcess.StartAsync(args: Settings);
        // Taken before the dead letter is made, as the bound the start time must precede.
        var answering = DateTime.UtcNow;
        await DeadLetterAsync(agent);

        var status = await agent.GetJsonAsync("/v1/diagnostics/status");
        // Uptime counts from the process start, before the agent first answered.
        Assert.True(status.GetProperty("startedAtUtc").GetDateTime() < answering);
        // The dead-lettered operation still counts as pending in the outbox.
        Assert.Equal(1, status.GetProperty("update").GetProperty("outboxPending").GetInt32());
        Assert.True(status.GetProperty("logRowCount").GetInt64() > 0);

        var (code, update) = await agent.PostAsync("/v1/diagnostics/check-update", new { });
        Assert.Equal(HttpStatusCode.OK, code);
        // Staged, and held back while the outbox is not empty.
        Assert.Equal("StagedDeferredOutbox", update.GetProperty("lastOutcome").GetString());
        Assert.Equal("1.1.0", update.GetProperty("lastManifestVersion").GetString());
        Assert.True(File.Exists(Path.Combine(agent.StateRoot, "updates", "1.1.0", "VERSION.txt")));
    }

    [Fact]
    public async Task Check_update_without_a_feed_reports_not_operational()
    {
        // No settings, so no update feed is configured.
        await using var agent = await AgentProcess.StartAsync();
        var (_, update) = await agent.PostAsync("/v1/diagnostics/check-update", new { });
        Assert.Equal("NotOperational", update.GetProperty("lastOutcome").GetString());
        Assert.False(update.GetProperty("operational").GetBoolean());
    }

    [Fact]
    public async Task Reset_is_refused_while_a_dead_letter_is_unacknowledged_and_done_once_it_is()
    {
        await using var agent = await AgentProcess.StartAsync(args: Settings);
        var deadLetter = await DeadLetterAsync(agent);

        // An empty acknowledgement list gets 409 and names each unacknowledged dead letter by its
        // client reference.
        var (refused, body) = await agent.PostAsync("/v1/lifecycle/reset", new { acknowledgedDeadLetters = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.Conflict, refused);
        Assert.Equal("DeadLetterUnacknowledged", body.GetProperty("outcome").GetString());
        Assert.Equal(deadLetter, Assert.Single(body.GetProperty("unacknowledgedDeadLetters").EnumerateArray()).GetProperty("id").GetString());

        var (done, reset) = await agent.PostAsync("/v1/lifecycle/reset", new { acknowledgedDeadLetters = new[] { deadLetter } });
        Assert.Equal(HttpStatusCode.OK, done);
        Assert.Equal("Reset", reset.GetProperty("outcome").GetString());
        Assert.Equal("unenrolled", (await agent.GetJsonAsync("/v1/identity")).GetProperty("status").GetString());
        // Reset also empties the outbox.
        Assert.Equal(0, (await agent.GetJsonAsync("/v1/diagnostics/status")).GetProperty("update").GetProperty("outboxPending").GetInt32());
    }
}
