using Microsoft.Extensions.Hosting.WindowsServices;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.Diagnostics;
using Valvatra.Pos.Agent.Update;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// Diagnostics: the agent's own log into the log store, the update pieces (feed, tracker, updater,
/// launcher, the check service on demand and periodic) and the capability. The outbox status comes
/// from AddLifecycle.
/// </summary>
public static class DiagnosticsRegistration
{
    public static IServiceCollection AddDiagnostics(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        // Log and update staging folders sit beside the database file, under the same state root,
        // and the log folder exists before any logger writes.
        var stateRoot = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        var logDirectory = Path.Combine(stateRoot, "logs");
        Directory.CreateDirectory(logDirectory);

        services.AddSingleton<ILoggerProvider, AgentLogStoreLoggerProvider>();
        services.AddSingleton(new DiagnosticsEnvironment(logDirectory, dbPath));

        services.Configure<AgentUpdateOptions>(configuration.GetSection(AgentUpdateOptions.SectionName));
        // An assembly without a version counts as 0.0, so any version the feed offers is newer.
        services.AddSingleton(new UpdateRuntimeContext(
            CurrentVersion: typeof(DiagnosticsRegistration).Assembly.GetName().Version ?? new Version(0, 0),
            InstallDir: AppContext.BaseDirectory,
            IsServiceHosted: WindowsServiceHelpers.IsWindowsService(),
            StagingRoot: Path.Combine(stateRoot, "updates")));
        // The five-minute timeout also covers the whole package download, not only the manifest.
        services.AddHttpClient<IUpdateFeed, HttpUpdateFeed>(http => http.Timeout = TimeSpan.FromMinutes(5));
        services.AddSingleton<IUpdateStatusTracker, InMemoryUpdateStatusTracker>();
        services.AddSingleton<IUpdateApplyLauncher, ProcessUpdateApplyLauncher>();
        services.AddSingleton<IAgentUpdater, FeedAgentUpdater>();
        services.AddSingleton<UpdateCheckService>();
        // The hosted loop resolves the same singleton, so on-demand and periodic checks share one
        // instance.
        services.AddHostedService(sp => sp.GetRequiredService<UpdateCheckService>());

        services.AddSingleton<DiagnosticsCapability>();
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<DiagnosticsCapability>());
        return services;
    }
}
