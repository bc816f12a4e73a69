using System;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Estado de la resolución local de beneficios: sincronización de los snapshots de promociones
/// y de BINs de tarjeta, y cantidad de promociones disponibles.
/// </summary>
public sealed record BenefitResolutionStatus(
    string Status,
    DateTime? PromotionsSyncedAtUtc,
    bool PromotionsStale,
    int PromotionCount,
    DateTime? CardBinsSyncedAtUtc);
