using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>
/// The agent (Development) with four PinPads: MID2 direct driver (the default device), MID1 1.7.1
/// through the bridge under mono, MID3 direct on a port nobody listens on, MID4 another adapter;
/// the PinPad stand-in and an Xvfb display run beside it with fresh random security material.
/// </summary>
public sealed class PaymentTerminalFixture : IAsyncLifetime
{
    /// <summary>
    /// Both processes are started in InitializeAsync and killed in DisposeAsync after the agent is
    /// gone.
    /// </summary>
    private Process? _pinPad, _xvfb;
    public AgentProcess Agent { get; private set; } = null!;
    /// <summary>
    /// Each entry is 16 hex characters. Keys[0] goes to the PinPad as fixedData and to the agent as
    /// SecurityKeyLeft, and Keys[1] goes as rightKey and SecurityKeyRight, so each pair must stay
    /// the same value.
    /// </summary>
    public string[] Keys { get; } = [RandomHex(), RandomHex()];
    public int PinPadPort { get; private set; }

    /// <summary>What the PinPad stand-in printed: one line per operation it answered.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> PinPadLog { get; } = new();

    /// <summary>
    /// 8 random bytes give 16 uppercase hex characters, so every fixture gets fresh keys.
    /// </summary>
    public static string RandomHex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    /// <summary>
    /// Port 0 lets the OS pick a free port. The listener is stopped on return so the caller can
    /// bind that port; until then nothing listens on it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        // Tries displays 200 through 599 and takes the first with no X11 socket file. First throws
        // if all of them are taken.
        var display = Enumerable.Range(200, 400).First(n => !File.Exists($"/tmp/.X11-unix/X{n}"));
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{display} -nolisten tcp -noreset") { RedirectStandardError = true })!;
        // Waits up to 100 × 50 ms = 5 s for Xvfb's socket, then goes on whether or not it
        // appeared.
        for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{display}"); i++) await Task.Delay(50);
        // Set before the PinPad and the agent start, so processes started from here inherit
        // DISPLAY and MONO_IOMAP.
        Environment.SetEnvironmentVariable("DISPLAY", $":{display}");
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");

        var state = Directory.CreateTempSubdirectory("agent-pay-").FullName;
        var settings = Path.Combine(state, "pinpad.json");
        // These keys must match the SecurityKeyLeft/Right values that Settings hands the agent.
        await File.WriteAllTextAsync(settings, JsonSerializer.Serialize(new { fixedData = Keys[0], rightKey = Keys[1] }));
        var port = PinPadPort = FreePort();
        // BaseDirectory is bin/<Configuration>/<tfm>/, so its parent names the configuration. For
        // example, bin/Debug/net10.0/ gives "Debug", and the PinPad is loaded from the matching
        // build.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var pinPad = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // ArgumentList passes each path as one argument, even if it contains spaces.
        foreach (var a in new[] { Path.Combine(AgentProcess.RepoRoot, "stubs", "PinPad", "bin", configuration, "net10.0", "PinPad.dll"), "--port", $"{port}", "--settings", settings })
            pinPad.ArgumentList.Add(a);
        _pinPad = Process.Start(pinPad)!;
        // The first output line is awaited as the sign the PinPad is up, and it is not put in
        // PinPadLog.
        await _pinPad.StandardOutput.ReadLineAsync();
        // Reads stdout continuously so the pipe never fills and stalls the PinPad. Each later line
        // becomes one log entry.
        _ = Task.Run(async () =>
        {
            while (await _pinPad.StandardOutput.ReadLineAsync() is { } line) PinPadLog.Enqueue(line);
        });

        Agent = await AgentProcess.StartAsync("ENROLL-1001", state, [.. Settings(port, "Development")]);
    }

    /// <summary>
    /// Shared with the Production test. Device 0 (MID2) is the default device. MID3 gets a fresh
    /// FreePort on every call, with nothing listening on it. The 1500 ms simulation latency keeps a
    /// simulated charge running while the busy test posts its second one. The 1 s reconciler
    /// interval lets the orphan test see a result within its polling window.
    /// </summary>
    public IEnumerable<string> Settings(int port, string environment) =>
    [
        "--environment", environment,
        "--PaymentTerminal:PriroNor:Host=127.0.0.1", $"--PaymentTerminal:PriroNor:Port={port}",
        $"--PaymentTerminal:PriroNor:SecurityKeyLeft={Keys[0]}", $"--PaymentTerminal:PriroNor:SecurityKeyRight={Keys[1]}",
        "--PaymentTerminal:PriroNor:ResponseTimeoutMs=5000", "--PaymentTerminal:Satellite:Launcher=mono",
        "--PaymentTerminal:Simulation:LatencyMs=1500",
        "--PaymentTerminal:Reconciler:IntervalSeconds=1",
        "--PaymentTerminal:Devices:0:Mid=MID2", "--PaymentTerminal:Devices:0:Tid=TID2",
        "--PaymentTerminal:Devices:1:Mid=MID1", "--PaymentTerminal:Devices:1:Tid=TID1", "--PaymentTerminal:Devices:1:Version=1.7.1",
        "--PaymentTerminal:Devices:2:Mid=MID3", "--PaymentTerminal:Devices:2:Tid=TID3", $"--PaymentTerminal:Devices:2:Port={FreePort()}",
        "--PaymentTerminal:Devices:3:Mid=MID4", "--PaymentTerminal:Devices:3:Tid=TID4", "--PaymentTerminal:Devices:3:Adapter=other",
    ];

    /// <summary>
    /// The agent goes first so it stops talking to the PinPad before the PinPad is killed. The
    /// pattern skips processes that are null or have already exited.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Agent.DisposeAsync();
        foreach (var p in new[] { _pinPad, _xvfb })
        {
            if (p is { HasExited: false }) p.Kill();
        }
    }
}

public sealed class PaymentTerminalTests(PaymentTerminalFixture fixture) : IClassFixture<PaymentTerminalFixture>
{
    private AgentProcess Agent => fixture.Agent;

    /// <summary>
    /// The tid is derived from the mid, e.g. "MID2"[3..] = "2" gives "TID2", matching the
    /// configured pairs. Tax is always zero, and the whole total is the taxable base.
    /// </summary>
    private static object Charge(decimal total, string mid, bool simulate = false) =>
        new { total, taxableBase = total, zeroBase = 0m, tax = 0m, mid, tid = "TID" + mid[3..], simulate };

    private Task<(HttpStatusCode Status, JsonElement Body)> Post(string op, object body) =>
        Agent.PostAsync($"/v1/payment-terminal/{op}", body);

    /// <summary>
    /// startCharge only queues the charge and returns a jobId; the outcome comes from polling.
    /// </summary>
    private async Task<JsonElement> ChargeAsync(decimal total, string mid, bool simulate = false)
    {
        var (status, body) = await Post("startCharge", Charge(total, mid, simulate));
        Assert.Equal(HttpStatusCode.OK, status);
        return await WaitJobAsync(body.GetProperty("jobId").GetString()!);
    }

    /// <summary>
    /// Polls up to 300 × 100 ms ≈ 30 s. Only Succeeded and Failed are final; anything else ends in
    /// a TimeoutException carrying the jobId.
    /// </summary>
    private async Task<JsonElement> WaitJobAsync(string jobId)
    {
        for (var i = 0; i < 300; i++)
        {
            var job = await Agent.GetJsonAsync($"/v1/payment-terminal/jobStatus?jobId={jobId}");
            if (job.GetProperty("state").GetString() is "Succeeded" or "Failed") return job;
            await Task.Delay(100);
        }

        throw new TimeoutException(jobId);
    }

    /// <summary>
    /// Returns null when the job has no result object, for example a failed job.
    /// </summary>
    private static string? Result(JsonElement job, string name) =>
        job.GetProperty("result").ValueKind == JsonValueKind.Object ? job.GetProperty("result").GetProperty(name).ToString() : null;

    [Fact]
    public async Task StartCharge_on_the_bridge_ends_with_the_stand_in_authorization_and_reports_its_steps()
    {
        // The event stream is opened before the charge starts so none of its events are missed.
        using var events = await Agent.Http.GetStreamAsync("/v1/payment-terminal/events");
        var reader = new StreamReader(events);
        var job = await ChargeAsync(11.20m, "MID1");
        Assert.Equal("Succeeded", job.GetProperty("state").GetString());
        Assert.Matches("^[0-9]{6}$", Result(job, "authorizationCode"));

        var seen = new List<string>();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Reads until "approved" or 30 s. Only "event: " lines count, and [7..] strips that
        // 7-character prefix. Any extra event before approved makes the exact-order assertion
        // below fail.
        while (!seen.Contains("approved") && await reader.ReadLineAsync(limit.Token) is { } line)
        {
            if (line.StartsWith("event: ")) seen.Add(line[7..]);
        }

        Assert.Equal(["presented", "reading", "authorizing", "approved"], seen);
    }

    [Fact]
    public async Task A_declined_amount_ends_declined_on_both_drivers()
    {
        foreach (var mid in new[] { "MID1", "MID2" })
        {
            var job = await ChargeAsync(10.05m, mid);
            Assert.Equal("Failed", job.GetProperty("state").GetString());
            Assert.Equal("payment-terminal.declined", job.GetProperty("error").GetProperty("code").GetString());

            // A declined charge cannot be taken by a sale, and refusing it leaves it unmarked for compensation.
            var jobId = job.GetProperty("jobId").GetString();
            var refused = (await Post("markConsuming", new { jobId, clientReference = "sale-" + mid })).Body;
            Assert.Equal("payment-terminal.charge_not_markable", refused.GetProperty("code").GetString());
            // A null consumeState means the charge was never marked.
            Assert.Equal(JsonValueKind.Null, (await Agent.GetJsonAsync($"/v1/payment-terminal/jobStatus?jobId={jobId}")).GetProperty("consumeState").ValueKind);
        }
    }

    [Theory]
    [InlineData("MID1")]
    [InlineData("MID2")]
    public async Task Void_undoes_an_approved_charge_once(string mid)
    {
        var job = await ChargeAsync(12m, mid);
        var request = new { referenceNumber = Result(job, "referenceNumber"), authorizationCode = Result(job, "authorizationCode"), mid, tid = "TID" + mid[3..] };
        Assert.Equal("Approved", (await Post("void", request)).Body.GetProperty("outcome").GetString());
        // The same reference voided a second time is answered Declined, not Approved again.
        Assert.Equal("Declined", (await Post("void", request)).Body.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task BatchControl_asks_confirmation_for_unresolved_charges_on_the_bridge_then_settles_once()
    {
        // This charge on the bridge stays unresolved, so the first close without confirmed asks
        // for confirmation instead of settling.
        await ChargeAsync(13m, "MID1");
        var first = (await Post("batchControl", new { mid = "MID1", tid = "TID1" })).Body;
        Assert.Equal("confirmation_required", first.GetProperty("outcome").GetString());
        Assert.NotEmpty(first.GetProperty("unresolvedCharges").EnumerateArray());

        Assert.Equal("settled", (await Post("batchControl", new { mid = "MID1", tid = "TID1", confirmed = true })).Body.GetProperty("outcome").GetString());
        // A confirmed close right after a settlement answers recently_settled rather than settling
        // again.
        Assert.Equal("recently_settled", (await Post("batchControl", new { mid = "MID1", tid = "TID1", confirmed = true })).Body.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task InitBatch_then_a_charge_is_sealed_in_the_lote_and_cannot_be_compensated_after_the_close()
    {
        // initBatch opens the lote first, so the next charge gets a numeric lote.
        Assert.True((await Post("initBatch", new { mid = "MID2", tid = "TID2" })).Body.GetProperty("initializedOk").GetBoolean());
        var job = await ChargeAsync(14m, "MID2");
        Assert.Equal(JsonValueKind.Number, job.GetProperty("lote").ValueKind);
        // On the direct driver the close settles without confirmed.
        Assert.Equal("settled", (await Post("batchControl", new { mid = "MID2", tid = "TID2" })).Body.GetProperty("outcome").GetString());

        var result = (await Post("compensate", new { jobId = job.GetProperty("jobId").GetString() })).Body;
        Assert.Equal("batch_closed", result.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task Compensate_voids_an_unconsumed_charge_and_skips_a_consumed_one()
    {
        await Post("initBatch", new { mid = "MID2", tid = "TID2" });
        var open = await ChargeAsync(15m, "MID2");
        var voided = (await Post("compensate", new { jobId = open.GetProperty("jobId").GetString() })).Body;
        Assert.Equal("voided", voided.GetProperty("outcome").GetString());

        // A charge counts as consumed only after markConsuming and then markConsumed.
        var sold = (await ChargeAsync(16m, "MID2")).GetProperty("jobId").GetString();
        Assert.True((await Post("markConsuming", new { jobId = sold, clientReference = "sale-1" })).Body.GetProperty("ok").GetBoolean());
        Assert.True((await Post("markConsumed", new { jobId = sold })).Body.GetProperty("ok").GetBoolean());
        Assert.Equal("skipped", (await Post("compensate", new { jobId = sold })).Body.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task An_acknowledged_bridge_charge_is_listed_as_pending_only_with_includeAcknowledged()
    {
        // graceSeconds=0 makes this fresh charge eligible for the pending list immediately.
        var jobId = (await ChargeAsync(17m, "MID1")).GetProperty("jobId").GetString();
        Assert.Equal("acknowledged", (await Post("acknowledgeCharge", new { jobId })).Body.GetProperty("status").GetString());

        var Listed = async (string query) => (await Agent.GetJsonAsync($"/v1/payment-terminal/pendingCharges?graceSeconds=0{query}"))
            .GetProperty("uncertain").EnumerateArray().Any(c => c.GetProperty("jobId").GetString() == jobId);
        Assert.False(await Listed(""));
        Assert.True(await Listed("&includeAcknowledged=true"));
    }

    [Fact]
    public async Task VoidCreditNote_voids_once_and_replays_its_result()
    {
        var job = await ChargeAsync(18m, "MID2");
        // "nc-" + jobId gives a reference unique to this charge, so other tests on the shared
        // agent cannot replay it.
        var request = new { voidClientReference = "nc-" + job.GetProperty("jobId").GetString(), referenceNumber = Result(job, "referenceNumber"), authorizationCode = Result(job, "authorizationCode"), mid = "MID2", tid = "TID2" };
        Assert.Equal("voided", (await Post("voidCreditNote", request)).Body.GetProperty("outcome").GetString());
        // The stand-in would refuse a second void of the reference: the replay never reaches it.
        Assert.Equal("voided", (await Post("voidCreditNote", request)).Body.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task ReadCard_reads_the_default_device()
    {
        // With an empty body the agent uses the default device, Devices:0 (MID2).
        var card = (await Post("readCard", new { })).Body;
        Assert.Equal("Approved", card.GetProperty("outcome").GetString());
        Assert.Equal("411111", card.GetProperty("bin").GetString());
    }

    [Fact]
    public async Task Simulate_works_in_Development_and_a_charge_during_another_is_busy()
    {
        var (_, first) = await Post("startCharge", Charge(19m, "MID2", simulate: true));
        // Posted while the first charge is still inside its 1500 ms simulated latency.
        var (status, busy) = await Post("startCharge", Charge(20m, "MID2", simulate: true));
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("payment-terminal.terminal_busy", busy.GetProperty("code").GetString());

        var job = await WaitJobAsync(first.GetProperty("jobId").GetString()!);
        Assert.Equal("Succeeded", job.GetProperty("state").GetString());
        Assert.StartsWith("611", Result(job, "authorizationCode"));
    }

    [Fact]
    public async Task A_stopped_PinPad_ends_the_charge_uncertain_and_the_reconciler_leaves_it_for_a_manual_void()
    {
        // Nothing listens on MID3's port, so the charge ends in process_error with its outcome
        // unknown.
        var job = await ChargeAsync(21m, "MID3");
        Assert.Equal("payment-terminal.process_error", job.GetProperty("error").GetProperty("code").GetString());
        var jobId = job.GetProperty("jobId").GetString();
        // Polls up to 50 × 200 ms = 10 s, which spans several 1 s reconciler runs, until
        // consumeState is set.
        for (var i = 0; i < 50 && job.GetProperty("consumeState").ValueKind == JsonValueKind.Null; i++)
        {
            await Task.Delay(200);
            job = await Agent.GetJsonAsync($"/v1/payment-terminal/jobStatus?jobId={jobId}");
        }

        Assert.Equal("ORPHAN_NEEDS_VOID", job.GetProperty("consumeState").GetString());
    }

    [Fact]
    public async Task Routing_refuses_unknown_terminals_and_other_adapters()
    {
        // Direct routes answer 404 for an unknown terminal. startCharge still queues a job, and
        // the job fails with the same code.
        var unknown = await Post("batchControl", new { mid = "MID9", tid = "TID9" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
        Assert.Equal("payment-terminal.device_not_found", unknown.Body.GetProperty("code").GetString());

        var other = await Post("batchControl", new { mid = "MID4", tid = "TID4" });
        Assert.Equal("payment-terminal.not_supported", other.Body.GetProperty("code").GetString());

        var charge = await ChargeAsync(22m, "MID9");
        Assert.Equal("payment-terminal.device_not_found", charge.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Simulate_is_refused_in_Production_and_never_reaches_the_real_PinPad_or_lot()
    {
        // A second agent on the same PinPad port and keys, so any request it sent would show in
        // the shared PinPadLog.
        await using var production = await AgentProcess.StartAsync("ENROLL-1001", null,
            [.. fixture.Settings(fixture.PinPadPort, "Production"), "--PaymentTerminal:BatchReconciler:IntervalSeconds=1"]);
        // Tests in one class run one after another, so every line past this count comes from this
        // test.
        var logged = fixture.PinPadLog.Count;
        var (_, body) = await production.PostAsync("/v1/payment-terminal/startCharge", Charge(23m, "MID1", simulate: true));
        var job = await production.GetJsonAsync($"/v1/payment-terminal/jobStatus?jobId={body.GetProperty("jobId").GetString()}");
        // Polls while the job is Pending or Running, up to 100 × 100 ms.
        for (var i = 0; i < 100 && job.GetProperty("state").GetString() is "Pending" or "Running"; i++)
        {
            await Task.Delay(100);
            job = await production.GetJsonAsync($"/v1/payment-terminal/jobStatus?jobId={body.GetProperty("jobId").GetString()}");
        }

        Assert.Equal("Failed", job.GetProperty("state").GetString());
        Assert.Equal("NotSent", Result(job, "outcome"));

        // A refused simulated direct charge is uncertain: the reconciler compensates it on the simulator too.
        await production.PostAsync("/v1/payment-terminal/startCharge", Charge(24m, "MID2", simulate: true));
        // A refused simulated close leaves the real lot open: the batch reconciler has nothing to close.
        await production.PostAsync("/v1/payment-terminal/initBatch", new { mid = "MID2", tid = "TID2" });
        var (_, close) = await production.PostAsync("/v1/payment-terminal/batchControl", new { mid = "MID2", tid = "TID2", confirmed = true, simulate = true });
        Assert.Equal("failed", close.GetProperty("outcome").GetString());

        // Four seconds cover several 1 s ticks of both reconcilers; a reconciler that reached the
        // PinPad would log a line.
        await Task.Delay(4000);
        Assert.Empty(fixture.PinPadLog.Skip(logged));
    }
}
