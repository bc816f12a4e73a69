using System.Collections.Generic;
using System.Text.Json;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Promotions.Engine.Contracts;
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Lee los snapshots <c>promotions</c> y <c>card-bins</c> del <see cref="ICatalogStore"/> como
/// <see cref="PromotionSyncResponse"/> / <see cref="CardBinSyncResponse"/>. Cada lista se vuelve a
/// leer solo cuando su snapshot cambió.
/// </summary>
public sealed class AgentPromotionCatalog : IAgentPromotionCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ICatalogStore _store;
    private readonly object _gate = new();
    private string? _promotionsRaw;
    private IReadOnlyList<Promotion> _promotions = [];
    private string? _cardBinsRaw;
    private IReadOnlyList<CardBinSyncItem> _cardBins = [];

    public AgentPromotionCatalog(ICatalogStore store)
    {
        _store = store;
    }

    public IReadOnlyList<Promotion> GetPromotions()
    {
        // The store is read outside the lock. Only the compare-and-parse is serialized.
        var raw = _store.GetPromotionsSnapshot();
        lock (_gate)
        {
            // Compares the raw strings by value. An unchanged snapshot reuses the list parsed
            // earlier.
            if (raw != _promotionsRaw)
            {
                // Both a missing snapshot and JSON null give an empty list. The raw string is
                // cached only after the parse succeeds, so a parse that throws is retried on the
                // next call.
                _promotions = raw is null ? [] : JsonSerializer.Deserialize<PromotionSyncResponse>(raw, Json)?.Promotions ?? [];
                _promotionsRaw = raw;
            }

            return _promotions;
        }
    }

    public IReadOnlyList<CardBinSyncItem> GetCardBins()
    {
        var raw = _store.GetCardBinsSnapshot();
        lock (_gate)
        {
            if (raw != _cardBinsRaw)
            {
                _cardBins = raw is null ? [] : JsonSerializer.Deserialize<CardBinSyncResponse>(raw, Json)?.CardBins ?? [];
                _cardBinsRaw = raw;
            }

            return _cardBins;
        }
    }
}
