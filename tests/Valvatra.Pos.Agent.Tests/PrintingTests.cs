using System.Net;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>One agent for the printing routes; off Windows every print ends in the Windows-only state.</summary>
public sealed class PrintingAgent : IAsyncLifetime
{
    public AgentProcess Agent { get; private set; } = null!;
    public async Task InitializeAsync() => Agent = await AgentProcess.StartAsync();
    public async Task DisposeAsync() => await Agent.DisposeAsync();
}

public class PrintingTests(PrintingAgent fixture) : IClassFixture<PrintingAgent>
{
    /// <summary>
    /// Compared verbatim against the agent's message, so the text must match character for
    /// character.
    /// </summary>
    private const string WindowsOnly = "La impresión solo está soportada en Windows.";
    private readonly AgentProcess _agent = fixture.Agent;

    /// <summary>
    /// Reads examples/Valvatra.Examples/samples/&lt;documentType&gt;.json from the repository root.
    /// </summary>
    private static JsonElement Sample(string documentType) => JsonDocument.Parse(File.ReadAllText(
        Path.Combine(AgentProcess.RepoRoot, "examples", "Valvatra.Examples", "samples", documentType + ".json"))).RootElement;

    [Theory]
    [InlineData(1, "sale-receipt")]
    public async Task Print_document_reports_no_printer_before_it_renders(int version, string documentType)
    {
        // The version goes into the route, so each InlineData row exercises /v<version>/printing.
        var (status, body) = await _agent.PostAsync($"/v{version}/printing/print-document",
            new { contractVersion = 1, documentType, model = Sample(documentType) });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, status);
        Assert.Equal("printing.no_printer", body.GetProperty("code").GetString());
        // Having no printer is reported as retryable.
        Assert.True(body.GetProperty("retryable").GetBoolean());

        // The printer is asked for before the model is rendered: a broken model gets the same answer.
        var (bad, error) = await _agent.PostAsync($"/v{version}/printing/print-document",
            new { contractVersion = 1, documentType, model = new { lines = "x", labels = "x" } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad);
        Assert.Equal("printing.no_printer", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Print_receipt_reports_the_windows_only_state()
    {
        var (status, body) = await _agent.PostAsync("/v1/printing/print-receipt", new { content = "hola" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, status);
        Assert.Equal("printing.no_printer", body.GetProperty("code").GetString());
        Assert.Equal(WindowsOnly, body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Test_print_fails_at_resolution_and_is_recorded_and_confirm_is_stale()
    {
        // Contract 1 reports only printed=false.
        var (_, legacy) = await _agent.PostAsync("/v1/printing/test-print", new { });
        Assert.False(legacy.GetProperty("printed").GetBoolean());

        // Contract 2 answers 200 even on failure and puts the failure and its level in the body.
        var (status, result) = await _agent.PostAsync("/v2/printing/test-print", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("failed", result.GetProperty("outcome").GetString());
        Assert.Equal("Resolution", result.GetProperty("level").GetString());
        Assert.Equal(WindowsOnly, result.GetProperty("detail").GetString());

        // The failed test is recorded and shows up in get-settings as lastTest.
        var settings = await _agent.GetJsonAsync("/v2/printing/get-settings");
        Assert.Equal("failed", settings.GetProperty("lastTest").GetProperty("outcome").GetString());
        Assert.Equal(WindowsOnly, settings.GetProperty("resolved").GetProperty("reason").GetString());

        // No test print succeeded, so no challenge is outstanding and any code is stale.
        var (stale, error) = await _agent.PostAsync("/v2/printing/confirm-test", new { challengeCode = "ABC234", confirmed = true });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, stale);
        Assert.Equal("printing.stale_challenge", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task List_printers_is_empty_and_set_printer_refuses_an_unknown_one()
    {
        var list = await _agent.GetJsonAsync("/v2/printing/list-printers");
        Assert.Empty(list.GetProperty("printers").EnumerateArray());
        Assert.Equal("none", list.GetProperty("resolved").GetProperty("source").GetString());

        // The printer list is empty, so any name is unknown.
        var (status, body) = await _agent.PostAsync("/v2/printing/set-printer", new { printerName = "EPSON TM-T20" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, status);
        Assert.Equal("printing.unknown_printer", body.GetProperty("code").GetString());

        // Contract 1 has no administration routes.
        Assert.Equal(HttpStatusCode.NotFound, (await _agent.Http.GetAsync("/v1/printing/list-printers")).StatusCode);
    }
}
