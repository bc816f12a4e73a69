using System.Collections.Generic;
using Valvatra.Promotions.Engine.Contracts;
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Promociones y BINs de tarjeta del snapshot sincronizado localmente (offline-sync), ya leídos
/// con los contratos del motor. Sin snapshot, listas vacías.
/// </summary>
public interface IAgentPromotionCatalog
{
    IReadOnlyList<Promotion> GetPromotions();

    IReadOnlyList<CardBinSyncItem> GetCardBins();
}
