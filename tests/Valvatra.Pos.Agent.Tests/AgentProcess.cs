using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Valvatra.Stubs.BackOffice;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>
/// Starts the BackOffice stand-in in this process and the agent as its own process, as the
/// README's start command does, on free 127.0.0.1 ports with a fresh state folder.
/// </summary>
public sealed class AgentProcess : IAsyncDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();

    /// <summary>Debug or Release, as this test assembly was built.</summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private readonly Process _agent;
    private readonly WebApplication _backOffice;
    public string StateRoot { get; }
    public string BackOfficeUrl { get; }
    public HttpClient Http { get; }
    public HttpClient BackOffice { get; }

    private AgentProcess(Process agent, WebApplication backOffice, string stateRoot, string backOfficeUrl, int port)
    {
        _agent = agent;
        _backOffice = backOffice;
        StateRoot = stateRoot;
        BackOfficeUrl = backOfficeUrl;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(60) };
        BackOffice = new HttpClient { BaseAddress = new Uri(backOfficeUrl) };
    }

    /// <param name="grant">Agent:EnrollmentGrant; null starts unenrolled.</param>
    /// <param name="args">Extra agent settings; "{backoffice}" stands for the stand-in's base URL (ends in "/").</param>
    public static async Task<AgentProcess> StartAsync(string? grant = "ENROLL-1001", string? stateRoot = null, params string[] args)
    {
        var backOffice = BackOfficeProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await backOffice.StartAsync();
        var backOfficeUrl = backOffice.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First() + "/";

        stateRoot ??= Directory.CreateTempSubdirectory("agent-test-").FullName;
        var port = FreePort();
        var agentDir = Path.Combine(RepoRoot, "007_ValvatraPosAgent", "src");
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = agentDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[]
                 {
                     Path.Combine(agentDir, "bin", Configuration, "net10.0", "Valvatra.Pos.Agent.dll"),
                     "--contentRoot", agentDir,
                     $"--Agent:Port={port}",
                     $"--Agent:StateRoot={stateRoot}",
                     $"--Endpoints:Base={backOfficeUrl}",
                 }.Concat(grant is null ? [] : [$"--Agent:EnrollmentGrant={grant}"]).Concat(args.Select(a => a.Replace("{backoffice}", backOfficeUrl))))
        {
            start.ArgumentList.Add(a);
        }

        var agent = Process.Start(start)!;
        agent.OutputDataReceived += (_, _) => { };
        agent.ErrorDataReceived += (_, _) => { };
        agent.BeginOutputReadLine();
        agent.BeginErrorReadLine();
        var process = new AgentProcess(agent, backOffice, stateRoot, backOfficeUrl, port);
        await process.WaitReadyAsync();
        return process;
    }

    private async Task WaitReadyAsync()
    {
        for (var i = 0; i < 300; i++)
        {
            if (_agent.HasExited) throw new InvalidOperationException($"agent exited with {_agent.ExitCode}");
            try
            {
                if ((await Http.GetAsync("/")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("agent did not start");
    }

    public async Task<JsonElement> GetJsonAsync(string path) =>
        await Http.GetFromJsonAsync<JsonElement>(path);

    public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object? body, string? idempotencyKey = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Stops the agent only (the stand-in keeps its state), to start it again on the same folder.</summary>
    public async Task StopAgentAsync()
    {
        if (!_agent.HasExited)
        {
            _agent.Kill(entireProcessTree: true);
            await _agent.WaitForExitAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAgentAsync();
        await _backOffice.StopAsync();
        await _backOffice.DisposeAsync();
        Http.Dispose();
        BackOffice.Dispose();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Valvatra.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }
}
