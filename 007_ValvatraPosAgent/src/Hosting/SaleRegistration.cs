using Valvatra.EInvoice.Shared.AccessKey;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Capabilities.Session;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// sale and session: the local sale queue, fiscal block and numbering (with 002's access key),
/// offline receipts, the drain clients and services, the block refill and drain loops, and both
/// capabilities. The device token, the "sales-catalog" client, Agent:Sync and the catalog store
/// (receipt config) come from AddOfflineSync; 001's renderer and the image printer from AddPrinting.
/// </summary>
public static class SaleRegistration
{
    public static IServiceCollection AddSale(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.AddSingleton<ISaleStore>(_ => new SqliteSaleStore(dbPath));
        services.AddSingleton<IDocumentSnapshotStore>(_ => new SqliteDocumentSnapshotStore(dbPath));
        services.AddSingleton<IFiscalLeaseStore>(_ => new SqliteFiscalLeaseStore(dbPath));
        services.AddSingleton<IFiscalReservationStore>(_ => new SqliteFiscalReservationStore(dbPath));

        services.AddSingleton<IAccessKeyConfigSource, FiscalLeaseAccessKeyConfigSource>();
        services.AddSingleton<IAccessKeyGenerator, AccessKeyComputer>();
        services.AddSingleton<IAccessKeyService, AccessKeyService>();
        services.AddSingleton<ILocalFiscalNumberingService, LocalFiscalNumberingService>();

        services.AddSingleton<SnapshotDocumentSource>();
        services.AddSingleton<IOfflineReceiptService, OfflineReceiptService>();

        services.AddSingleton<ISaleDrainClient, SaleDrainClient>();
        services.AddSingleton<IFiscalBlockClient, FiscalBlockClient>();
        services.AddSingleton<ISaleDrainService, SaleDrainService>();
        services.AddHostedService<FiscalBlockRefillService>();

        services.AddSingleton<SaleCapability>();
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<SaleCapability>());

        services.AddSingleton<ISessionStore>(_ => new SqliteSessionStore(dbPath));
        services.AddSingleton<ISessionDrainClient, SessionDrainClient>();
        services.AddSingleton<ISessionDrainService, SessionDrainService>();
        services.AddHostedService<OfflineDrainLoop>();

        services.AddSingleton<SessionCapability>();
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<SessionCapability>());
        return services;
    }
}
