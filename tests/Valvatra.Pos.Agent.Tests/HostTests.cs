using System.Net;
using System.Text.Json;
using Valvatra.Pos.Agent.Endpoints;

namespace Valvatra.Pos.Agent.Tests;

public class HostTests
{
    [Fact]
    public async Task Start_serves_handshake_and_health_and_enrolls_with_the_seeded_grant()
    {
        await using var agent = await AgentProcess.StartAsync();

        var handshake = await agent.GetJsonAsync("/");
        Assert.Equal("pos-agent", handshake.GetProperty("kind").GetString());
        Assert.Equal(1, handshake.GetProperty("contractVersion").GetInt32());
        Assert.Contains("outbox-dead-letter-ack", handshake.GetProperty("features").EnumerateArray().Select(f => f.GetString()));

        var health = await agent.GetJsonAsync("/v1/health");
        Assert.Equal(JsonValueKind.Object, health.GetProperty("capabilities").ValueKind);

        var identity = await agent.GetJsonAsync("/v1/identity");
        Assert.Equal("enrolled", identity.GetProperty("status").GetString());
        Assert.Equal(1001, identity.GetProperty("cashRegisterId").GetInt64());

        // An unknown capability answers 404.
        var response = await agent.Http.GetAsync("/v1/no-such-capability/op");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Restart_stays_enrolled_and_recredential_rotates_the_secret()
    {
        // The second process reuses this state folder and so the identity the first stored.
        var state = Directory.CreateTempSubdirectory("agent-test-").FullName;
        await using (var first = await AgentProcess.StartAsync(stateRoot: state))
        {
            Assert.True((await first.GetJsonAsync("/v1/identity")).GetProperty("enrolled").GetBoolean());
        }

        // A new stand-in forgets the used code; the agent must not redeem it again.
        await using var second = await AgentProcess.StartAsync(grant: null, stateRoot: state);
        Assert.Equal("enrolled", (await second.GetJsonAsync("/v1/identity")).GetProperty("status").GetString());

        var (status, body) = await second.PostAsync("/v1/identity/recredential", new { grant = "RECRED-1001" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("ok").GetBoolean());

        // A recredential code is accepted once; reusing it gets 422.
        var (refused, _) = await second.PostAsync("/v1/identity/recredential", new { grant = "RECRED-1001" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused);
    }

    [Fact]
    public async Task Unknown_grant_leaves_the_agent_unenrolled_and_recredential_refused()
    {
        await using var agent = await AgentProcess.StartAsync(grant: "NO-SUCH-CODE");

        var identity = await agent.GetJsonAsync("/v1/identity");
        Assert.Equal("unenrolled", identity.GetProperty("status").GetString());

        // Without an enrolment, recredential is a conflict (409), not a refused code (422).
        var (status, _) = await agent.PostAsync("/v1/identity/recredential", new { grant = "RECRED-1001" });
        Assert.Equal(HttpStatusCode.Conflict, status);
    }

    [Fact]
    public async Task A_missing_body_reads_as_null_and_an_unreadable_one_is_the_capabilitys_invalid_request()
    {
        await using var agent = await AgentProcess.StartAsync();

        // A GET without a body is read as a null request and still answers 200.
        var search = await agent.Http.GetAsync("/v1/offline-sync/search-products");
        Assert.Equal(HttpStatusCode.OK, search.StatusCode);

        foreach (var (path, body) in new[]
                 {
                     ("/v1/sale/persist-sale", "{\"clientReference\":\"not-a-guid\"}"),
                     ("/v1/offline-sync/search-products", "[1,2]"),
                     ("/v1/offline-sync/search-products", "hola"),
                 })
        {
            var response = await agent.Http.PostAsync(path, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            // The code takes its prefix from the path's capability segment:
            // "/v1/sale/persist-sale" splits into "", "v1", "sale", so the prefix is "sale".
            Assert.Equal(path.Split('/')[2] + ".invalid_request", error.GetProperty("code").GetString());
        }
    }

    /// <summary>
    /// Checks the code-to-status mapping directly, without a running agent.
    /// </summary>
    [Theory]
    [InlineData("sale.invalid_request", 400)]
    [InlineData("offline-sync.job_not_found", 404)]
    [InlineData("payment-terminal.terminal_busy", 409)]
    [InlineData("offline-sync.combos_not_synced", 503)]
    [InlineData("session.already_frozen", 422)]
    public void Capability_error_codes_map_to_http_statuses(string code, int status) =>
        Assert.Equal(status, CapabilityEndpoints.StatusFor(code));
}
