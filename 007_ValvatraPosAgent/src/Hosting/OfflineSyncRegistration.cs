using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// offline-sync: the local catalog store, the device token, the sales-catalog client, the sync
/// service, its job executor and periodic loop (<c>Agent:Sync</c>), and the capability.
/// </summary>
public static class OfflineSyncRegistration
{
    public static IServiceCollection AddOfflineSync(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.Configure<OfflineSyncOptions>(configuration.GetSection(OfflineSyncOptions.SectionName));

        // The device token is redeemed at the auth server (Endpoints:Base); the catalog clients build absolute URIs.
        var authBase = configuration["Endpoints:Base"];
        // Only this client gets a base address; the catalog and customer clients are left without
        // one.
        services.AddHttpClient(DeviceTokenService.HttpClientName, http =>
        {
            if (!string.IsNullOrWhiteSpace(authBase))
            {
                http.BaseAddress = new Uri(authBase.EndsWith('/') ? authBase : authBase + "/");
            }
        });
        services.AddHttpClient(SalesCatalogClient.HttpClientName);
        services.AddHttpClient("management-customer");

        services.AddSingleton<DeviceTokenService>();
        // One DeviceTokenService instance backs both interfaces, so token and scope state are
        // shared.
        services.AddSingleton<IDeviceTokenService>(sp => sp.GetRequiredService<DeviceTokenService>());
        services.AddSingleton<IDeviceScopeSource>(sp => sp.GetRequiredService<DeviceTokenService>());
        services.AddSingleton<IDeviceConfigProtector, DeviceConfigProtector>();
        services.AddSingleton<ICatalogStore>(sp => new SqliteCatalogStore(dbPath, sp.GetRequiredService<IDeviceConfigProtector>()));
        services.AddSingleton<ISalesCatalogClient, SalesCatalogClient>();
        services.AddSingleton<ICatalogSyncService, CatalogSyncService>();

        services.AddSingleton<CatalogSyncJobExecutor>();
        services.AddSingleton<ICatalogSyncJobExecutor>(sp => sp.GetRequiredService<CatalogSyncJobExecutor>());
        // The same executor instance takes jobs through the interface and runs as the hosted loop.
        services.AddHostedService(sp => sp.GetRequiredService<CatalogSyncJobExecutor>());

        // The job registry, lease store and time provider come from other registrations.
        services.AddSingleton(sp => new OfflineSyncCapability(
            sp.GetRequiredService<ICatalogStore>(),
            sp.GetRequiredService<IJobRegistry>(),
            sp.GetRequiredService<ICatalogSyncJobExecutor>(),
            sp.GetRequiredService<IFiscalLeaseStore>(),
            sp.GetRequiredService<IOptions<OfflineSyncOptions>>(),
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<OfflineSyncCapability>());
        return services;
    }
}
