namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Cálculo puro del resumen estructurado de preparación a partir del estado del
/// núcleo. Sin dependencias de transporte ni de la capability.
/// </summary>
public static class ReadinessCalculator
{
    /// <summary>
    /// Only these collections can block selling. Informational ones can report stale but never
    /// change Level.
    /// </summary>
    private static readonly string[] CriticalCols = ["products", "taxes", "units", "payment-catalog", "receipt-config", "device-config"];
    private static readonly string[] InformationalCols = ["customers", "promotions", "card-bins", "featured", "combos", "customer-form-catalog", "assignments", "salespersons"];
    /// <summary>
    /// Critical collections come first, and Compute reports statuses in this order.
    /// </summary>
    private static readonly string[] AllCollections = [.. CriticalCols, .. InformationalCols];

    /// <summary>Colecciones críticas para operar.</summary>
    public static IReadOnlyList<string> CriticalCollections { get; } = CriticalCols;

    /// <summary>
    /// Estado de cada colección + disponibilidad local del lease de correlativo + nivel
    /// agregado de preparación. <paramref name="fiscalLeaseRemaining"/> lo provee el caller
    /// (la capability), para no atar este cálculo a la implementación de storage.
    /// </summary>
    public static (List<CollectionStatus> Collections, FiscalLeaseStatus FiscalLease, string Level) Compute(
        ICatalogStore store,
        OfflineSyncOptions options,
        DateTime nowUtc,
        int fiscalLeaseRemaining)
    {
        var collections = new List<CollectionStatus>(AllCollections.Length);
        var allReady = true;

        foreach (var name in AllCollections)
        {
            var critical = Array.IndexOf(CriticalCols, name) >= 0;
            var maxStaleSeconds = options.GetMaxStaleSeconds(name);
            var blockAfterSeconds = options.GetBlockAfterSeconds(name);
            var last = store.GetSyncState(name)?.LastSyncAtUtc;

            bool stale;
            bool blocked;
            // A block threshold equal to the stale threshold also counts as invalid here.
            if (blockAfterSeconds <= maxStaleSeconds)
            {
                // Config inválida (bloqueo no posterior a la caducidad): la colección se
                // considera caducada y, si es crítica, bloqueada.
                stale = true;
                blocked = critical;
            }
            else
            {
                // A collection that has never synced is stale, and if critical it is also blocked.
                // Example: maxStale 300, block 900, age 600 gives stale but not blocked.
                var ageSeconds = last.HasValue ? (nowUtc - last.Value).TotalSeconds : (double?)null;
                stale = !last.HasValue || ageSeconds > maxStaleSeconds;
                blocked = critical && (!last.HasValue || ageSeconds > blockAfterSeconds);
            }
            if (blocked)
            {
                allReady = false;
            }

            collections.Add(new CollectionStatus(name, last, maxStaleSeconds, stale, blockAfterSeconds, blocked));
        }

        // Zero or a negative count means exhausted. A negative count is reported as 0.
        var exhausted = fiscalLeaseRemaining <= 0;
        if (exhausted)
        {
            allReady = false;
        }

        var fiscalLease = new FiscalLeaseStatus(System.Math.Max(0, fiscalLeaseRemaining), exhausted);
        // "Ready" only when no critical collection is blocked and the lease is not exhausted.
        // Stale collections on their own never lower the level.
        return (collections, fiscalLease, allReady ? "Ready" : "Provisioning");
    }

    /// <summary>True si alguna colección (crítica o informativa) supera su MaxStaleSeconds.</summary>
    public static bool AnyCollectionStale(ICatalogStore store, OfflineSyncOptions options, DateTime nowUtc)
    {
        foreach (var name in AllCollections)
        {
            if (IsCollectionStale(store, options, nowUtc, name))
            {
                return true;
            }
        }
        return false;
    }

    // Margen de lookahead: el siguiente sync del worker cae ≈ a
    // umbral + intervalo, así que refrescar cuando solo queda un intervalo (1.5×) hasta el
    // vencimiento supera el polling sin refrescos en vano.
    public static TimeSpan SyncLookahead(OfflineSyncOptions options) =>
        TimeSpan.FromSeconds(System.Math.Max(5, options.IntervalSeconds) * 1.5);

    /// <summary>
    /// True si la edad MÁS el lookahead alcanza el umbral de la colección (o la colección
    /// no existe). Es el predicado del guard de lectura: el guard refresca ~1 intervalo
    /// antes del vencimiento. <see cref="IsCollectionStale"/> conserva el semáforo estricto
    /// para estado/readiness.
    /// </summary>
    public static bool IsCollectionDue(ICatalogStore store, OfflineSyncOptions options, DateTime nowUtc, string collection)
    {
        var maxStaleSeconds = options.GetMaxStaleSeconds(collection);
        var last = store.GetSyncState(collection)?.LastSyncAtUtc;
        if (!last.HasValue)
        {
            return true;
        }
        var age = nowUtc - last.Value;
        // Example: maxStale 300 and lookahead 90 make the collection due once its age passes 210
        // s, while it is still not stale.
        return (age + SyncLookahead(options)).TotalSeconds > maxStaleSeconds;
    }

    /// <summary>Análogo lookahead de <see cref="AnyCollectionStale"/> sobre todas las colecciones.</summary>
    public static bool AnyCollectionDue(ICatalogStore store, OfflineSyncOptions options, DateTime nowUtc)
    {
        foreach (var name in AllCollections)
        {
            if (IsCollectionDue(store, options, nowUtc, name))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Strict freshness check with no lookahead. Unlike Compute, it does not force stale when the
    /// block threshold is not above maxStale.
    /// </summary>
    public static bool IsCollectionStale(ICatalogStore store, OfflineSyncOptions options, DateTime nowUtc, string collection)
    {
        var maxStaleSeconds = options.GetMaxStaleSeconds(collection);
        var last = store.GetSyncState(collection)?.LastSyncAtUtc;
        return !last.HasValue || (nowUtc - last.Value).TotalSeconds > maxStaleSeconds;
    }
}
