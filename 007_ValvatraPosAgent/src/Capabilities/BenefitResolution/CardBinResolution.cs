using System;
using System.Collections.Generic;
using System.Linq;
using Valvatra.Promotions.Engine.Contracts;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Resuelve la marca de tarjeta y el banco a partir del BIN de la tarjeta, usando los BINs activos
/// del snapshot local.
///
/// La selección es determinista: el BIN con prefijo MAYOR que haga prefijo del IIN; a igualdad de
/// longitud, el primero en el orden del snapshot.
/// </summary>
public static class CardBinResolution
{
    /// <summary>
    /// A blank or null BIN and a BIN with no matching active prefix both return (null, null).
    /// </summary>
    public static (int? CardBrandId, int? BankId) Resolve(IReadOnlyList<CardBinSyncItem> cardBins, string? cardBin)
    {
        if (string.IsNullOrWhiteSpace(cardBin)) return (null, null);

        var bin = cardBin.Trim();
        // The longest matching prefix wins, and OrderByDescending is stable, so equal lengths keep
        // snapshot order. For "411111", "4111" beats "41".
        var match = cardBins
            .Where(b => b.IsActive && bin.StartsWith(b.BinPrefix, StringComparison.Ordinal))
            .OrderByDescending(b => b.BinPrefix.Length)
            .FirstOrDefault();
        return match is null ? (null, null) : (match.CardBrandId, match.BankId);
    }
}
