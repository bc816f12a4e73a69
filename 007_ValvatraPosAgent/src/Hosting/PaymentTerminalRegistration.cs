using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.PaymentTerminal;
using Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>Card payments (payment-terminal): device registry and drivers, job executor, batches, compensation.</summary>
public static class PaymentTerminalRegistration
{
    public static IServiceCollection AddPaymentTerminal(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.Configure<PaymentTerminalOptions>(configuration.GetSection(PaymentTerminalOptions.SectionName));

        // Both stores open the agent database file, which Program migrates before the container is
        // built.
        services.AddSingleton<ICardProtocolFrameStore>(_ => new SqliteCardProtocolFrameStore(dbPath));
        services.AddSingleton<ICardBatchStore>(_ => new SqliteCardBatchStore(dbPath));
        services.AddSingleton<IServerTerminalConfigSource, ServerTerminalConfigSource>();
        services.AddSingleton<CardTerminalDeviceRegistry>();
        // The registry is one instance, whether resolved as the class or as the interface.
        services.AddSingleton<ICardTerminalDeviceRegistry>(sp => sp.GetRequiredService<CardTerminalDeviceRegistry>());
        services.AddSingleton<ICardPaymentTerminal, RoutingCardPaymentTerminal>();

        services.AddSingleton<ICardBatchService, CardBatchService>();
        services.AddSingleton<ICompensationService, CompensationService>();
        services.AddSingleton<ICreditNoteVoidService, CreditNoteVoidService>();
        services.AddSingleton<ICardChargeReportClient, CardChargeReportClient>();

        services.AddSingleton<PaymentJobExecutor>();
        services.AddSingleton<IPaymentJobExecutor>(sp => sp.GetRequiredService<PaymentJobExecutor>());
        // One executor instance both takes payment jobs and runs as a hosted service.
        services.AddHostedService(sp => sp.GetRequiredService<PaymentJobExecutor>());

        // The two reconcilers and the report worker run as separate hosted services, each with its
        // own lifetime.
        services.AddHostedService<CardChargeReconciler>();
        services.AddHostedService<CardBatchReconciler>();
        services.AddHostedService<CardChargeReportWorker>();

        services.AddSingleton<PaymentTerminalCapability>();
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<PaymentTerminalCapability>());
        return services;
    }
}
