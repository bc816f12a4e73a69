using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvatra.Promotions.Engine.Model;
using Valvatra.Promotions.Engine.Offline;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Adaptador del puerto <c>IPromotionSource</c> sobre el catálogo local de promociones: devuelve las
/// promociones evaluables sin conexión que cumplen la consulta de elegibilidad.
/// </summary>
public sealed class SqlitePromotionSource : IPromotionSource
{
    private readonly IAgentPromotionCatalog _catalog;

    public SqlitePromotionSource(IAgentPromotionCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// Reads the whole local catalog and filters it in memory, completing synchronously.
    /// </summary>
    public Task<List<Promotion>> LoadEligibleAsync(
        int companyId, PromotionEligibilityQuery query, CancellationToken ct = default)
    {
        // The offline policy filter runs first, so eligibility is checked only for promotions that
        // can be evaluated without a connection.
        var eligible = _catalog.GetPromotions()
            .Where(OfflinePromotionPolicy.IsOfflineEvaluable)
            .Where(p => PromotionEligibility.IsEligible(p, query))
            .ToList();
        return Task.FromResult(eligible);
    }

    /// <summary>
    /// Always returns an empty list, whatever ids are requested.
    /// </summary>
    public Task<List<Promotion>> LoadByIdsAsync(
        int companyId, IReadOnlyCollection<int> promotionIds, CancellationToken ct = default)
        => Task.FromResult(new List<Promotion>());
}
