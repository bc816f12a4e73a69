using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.Customer;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// The customer capability: its queue, the drain to the management API and the drain loop
/// (every <c>Agent:Customer:DrainIntervalSeconds</c>, 30 by default). The catalog and the sale
/// queue are used when registered.
/// </summary>
public static class CustomerRegistration
{
    public static IServiceCollection AddCustomer(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.AddSingleton<ICustomerStore>(_ => new SqliteCustomerStore(dbPath));
        services.AddSingleton<ICustomerDrainClient, CustomerDrainClient>();
        // The sale and catalog stores are optional: GetService yields null when they are not
        // registered. They are resolved when the service is built, so the order of the Add* calls
        // doesn't matter.
        services.AddSingleton<ICustomerDrainService>(sp => new CustomerDrainService(
            sp.GetRequiredService<ICustomerStore>(),
            sp.GetRequiredService<ICustomerDrainClient>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<CustomerDrainService>>(),
            sp.GetService<ISaleStore>(),
            sp.GetService<ICatalogStore>()));
        services.AddSingleton(sp => new CustomerCapability(
            sp.GetRequiredService<ICustomerStore>(),
            sp.GetRequiredService<IAgentIdentityStore>(),
            sp.GetRequiredService<ICustomerDrainService>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<ICatalogStore>()));
        // This forwards to the same CustomerCapability instance instead of creating a second one.
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<CustomerCapability>());

        // The interval is read once at registration, with 30 seconds when the key is missing.
        // Later changes to the setting are not picked up.
        var interval = TimeSpan.FromSeconds(configuration.GetValue("Agent:Customer:DrainIntervalSeconds", 30));
        services.AddHostedService(sp => new CustomerDrainLoop(
            sp.GetRequiredService<ICustomerDrainService>(),
            sp.GetRequiredService<ICustomerStore>(),
            sp.GetRequiredService<IAgentIdentityStore>(),
            sp.GetRequiredService<IAgentResumeSignal>(),
            interval,
            sp.GetRequiredService<ILogger<CustomerDrainLoop>>()));
        return services;
    }
}
