using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Capabilities.BenefitResolution;
using Valvatra.Promotions.Engine;
using Valvatra.Promotions.Engine.Evaluators;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Pos.Agent.Hosting;

/// <summary>
/// benefit-resolution: 005's engine (optimizer, near-miss detector, the nine evaluators) over the
/// offline-sync catalog (promotions and card-bins snapshots, product prices), and the capability.
/// </summary>
public static class BenefitResolutionRegistration
{
    public static IServiceCollection AddBenefitResolution(this IServiceCollection services, IConfiguration configuration, string dbPath)
    {
        services.AddSingleton<IAgentPromotionCatalog, AgentPromotionCatalog>();
        services.AddSingleton<IPriceSource, CatalogPriceSource>();
        services.AddSingleton<IPromotionSource, SqlitePromotionSource>();
        services.AddSingleton<ICustomerSource, NullCustomerSource>();
        services.AddSingleton<CombinationOptimizer>();
        services.AddSingleton<NearMissDetector>();
        // Each evaluator is a separate IBenefitEvaluator registration. Resolving the collection
        // yields all nine in registration order.
        services.AddSingleton<IBenefitEvaluator, PercentDiscountEvaluator>();
        services.AddSingleton<IBenefitEvaluator, QuantityOfferEvaluator>();
        services.AddSingleton<IBenefitEvaluator, ScaleEvaluator>();
        services.AddSingleton<IBenefitEvaluator, ComboEvaluator>();
        services.AddSingleton<IBenefitEvaluator, CouponEvaluator>();
        services.AddSingleton<IBenefitEvaluator, CouponRaffleEvaluator>();
        services.AddSingleton<IBenefitEvaluator, AccumulationEvaluator>();
        services.AddSingleton<IBenefitEvaluator, PurchaseRewardEvaluator>();
        services.AddSingleton<IBenefitEvaluator, LoyaltyMultiplierEvaluator>();
        services.AddSingleton<BenefitResolutionEngine>();

        services.AddSingleton<BenefitResolutionCapability>();
        // This forwards to the concrete singleton, so the module list and direct resolution share
        // one instance. A type-mapped registration would create a second one.
        services.AddSingleton<IPosCapabilityModule>(sp => sp.GetRequiredService<BenefitResolutionCapability>());
        return services;
    }
}
