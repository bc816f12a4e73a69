using Microsoft.AspNetCore.DataProtection;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Identity;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>The agent's base: 003's stores, the capability framework and the identity services.</summary>
public static class AgentHostRegistration
{
    public static IServiceCollection AddAgentHost(this IServiceCollection services, IConfiguration configuration, string stateRoot, string dbPath)
    {
        // One TimeProvider is shared, so every store and service reads the same clock.
        services.AddSingleton(TimeProvider.System);
        // Keys persist under stateRoot/keys. Data protected with them can't be unprotected once
        // the folder is lost.
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(stateRoot, "keys")));

        services.AddSingleton<IAgentIdentityStore>(sp => new SqliteAgentIdentityStore(
            dbPath, sp.GetRequiredService<IDataProtectionProvider>().CreateProtector("Valvatra.Pos.Agent.Identity")));
        services.AddSingleton<IAgentLifecycleStore>(_ => new SqliteAgentLifecycleStore(dbPath));
        services.AddSingleton<IAgentLogStore>(_ => new SqliteAgentLogStore(dbPath));
        services.AddSingleton<IPrintingSettingsStore>(_ => new SqlitePrintingSettingsStore(dbPath));
        services.AddSingleton<ITelemetryStateStore>(_ => new SqliteTelemetryStateStore(dbPath));

        services.AddSingleton<ICapabilityEventBus, InProcessCapabilityEventBus>();
        services.AddSingleton<IJobRegistry>(sp => new SqliteJobRegistry(dbPath, sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IAgentResumeSignal, AgentResumeSignal>();
        services.AddSingleton<IDeviceCredentialStatus>(sp => new InMemoryDeviceCredentialStatus(sp.GetRequiredService<ICapabilityEventBus>()));

        var authBase = configuration["Endpoints:Base"];
        // Without Endpoints:Base, the disabled redeemer is registered instead of an HTTP one.
        if (string.IsNullOrWhiteSpace(authBase))
        {
            services.AddSingleton<IEnrollmentGrantRedeemer, DisabledEnrollmentGrantRedeemer>();
        }
        else
        {
            services.AddHttpClient<IEnrollmentGrantRedeemer, EnrollmentGrantRedeemer>(http =>
            {
                // The trailing slash lets relative request paths append to the base instead of
                // replacing its last segment.
                http.BaseAddress = new Uri(authBase.EndsWith('/') ? authBase : authBase + "/");
                http.Timeout = EnrollmentGrantRedeemer.RedeemTimeout;
            });
        }

        services.AddSingleton<IAgentRecredentialService, AgentRecredentialService>();
        services.AddSingleton<IFirstRunEnrollmentService, FirstRunEnrollmentService>();
        return services;
    }
}
