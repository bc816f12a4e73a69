using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>The outbox status over the session, sale and customer queues, the tenant purger and the local reset.</summary>
public static class LifecycleRegistration
{
    public static IServiceCollection AddLifecycle(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.AddSingleton<IOutboxStatus, StoreOutboxStatus>();
        // Built by hand because it also needs the database path; the catalog, snapshot and lease
        // stores come from other registrations.
        services.AddSingleton<ITenantStatePurger>(sp => new TenantStatePurger(
            dbPath,
            sp.GetRequiredService<ICatalogStore>(),
            sp.GetRequiredService<IDocumentSnapshotStore>(),
            sp.GetRequiredService<IFiscalLeaseStore>(),
            sp.GetRequiredService<ILogger<TenantStatePurger>>()));
        services.AddSingleton<ILocalResetService, LocalResetService>();
        return services;
    }
}
