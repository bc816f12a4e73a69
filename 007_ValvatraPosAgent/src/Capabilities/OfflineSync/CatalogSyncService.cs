using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Hidratación y delta del catálogo. Un ciclo por invocación.
///
/// <c>ServerTime</c> de la respuesta se adopta como cursor de productos.
/// </summary>
public sealed class CatalogSyncService : ICatalogSyncService
{
    /// <summary>
    /// Upper bound on pages per call, so a server that keeps reporting HasMore cannot loop forever;
    /// when hit, the loop ends and the saved cursor lets the next run continue.
    /// </summary>
    private const int MaxProductPages = 1000;

    // Antigüedad máxima de la red de seguridad local de clientes: lo que no se
    // renovó dentro de esta ventana se poda al reemplazar el snapshot.
    internal static readonly TimeSpan LocalCustomerRetention = TimeSpan.FromDays(90);

    private readonly ISalesCatalogClient _client;
    private readonly ICatalogStore _store;
    private readonly TimeProvider _clock;
    private readonly OfflineSyncOptions _options;
    private readonly ILogger<CatalogSyncService> _logger;
    private readonly IDeviceScopeSource? _scopeSource;
    private readonly ICapabilityEventBus? _bus;
    private readonly Lifecycle.IAgentResumeSignal? _resume;

    /// <param name="bus">
    /// Opcional: en modo headless no hay consumidor para los eventos y se omite.
    /// </param>
    public CatalogSyncService(
        ISalesCatalogClient client,
        ICatalogStore store,
        TimeProvider clock,
        IOptions<OfflineSyncOptions> options,
        ILogger<CatalogSyncService> logger,
        IDeviceScopeSource? scopeSource = null,
        ICapabilityEventBus? bus = null,
        Lifecycle.IAgentResumeSignal? resume = null)
    {
        _client = client;
        _store = store;
        _clock = clock;
        _options = options.Value;
        _logger = logger;
        _scopeSource = scopeSource;
        _bus = bus;
        _resume = resume;
    }

    public async Task<SyncResult> SyncAsync(
        Func<SyncProgress, CancellationToken, ValueTask>? onProgress,
        CancellationToken cancellationToken = default)
    {
        // Scope is checked before any fetch so rows from a previous company or operation point are
        // discarded before new ones arrive.
        await EnsureCatalogScopeAsync(cancellationToken);

        // Los fallos de colecciones críticas se acumulan y el primero se relanza
        // al final: la corrida no se declara completa con el catálogo a medias.
        List<ExceptionDispatchInfo> criticalFailures = [];

        // Products, taxes and units are critical: on failure they yield their fallback (0 counts)
        // and the exception is kept for rethrowing once the remaining collections have run.
        var (upserted, deactivated) = await SyncCriticalAsync(
            "products",
            ct => SyncProductsAsync(onProgress, ct),
            (0, 0),
            criticalFailures,
            cancellationToken);
        var taxes = await SyncCriticalAsync(
            "taxes", ct => SyncTaxesAsync(onProgress, ct), 0, criticalFailures, cancellationToken);
        var units = await SyncCriticalAsync(
            "units", ct => SyncUnitsAsync(onProgress, ct), 0, criticalFailures, cancellationToken);

        // Best-effort: un fallo informativo de catálogo no aborta la corrida
        var customers = await SyncInformationalAsync(
            "customers", ct => SyncCustomersAsync(onProgress, ct), cancellationToken);

        // Cada colección de catálogo en su best-effort: un traspiés de una no
        // pierde las demás ni el resto de la corrida.
        await SyncCriticalAsync(
            "payment-catalog", SyncPaymentCatalogAsync, criticalFailures, cancellationToken);
        await SyncInformationalAsync("promotions", SyncPromotionsAsync, cancellationToken);
        await SyncInformationalAsync("card-bins", SyncCardBinsAsync, cancellationToken);
        await SyncInformationalAsync("featured", SyncFeaturedAsync, cancellationToken);
        await SyncInformationalAsync("combos", SyncCombosAsync, cancellationToken);
        await SyncInformationalAsync("customer-form-catalog", SyncCustomerFormCatalogAsync, cancellationToken);
        await SyncInformationalAsync("salespersons", SyncSalespersonsAsync, cancellationToken);
        await SyncCriticalAsync(
            "receipt-config", SyncReceiptConfigAsync, criticalFailures, cancellationToken);
        await SyncCriticalAsync(
            "device-config", SyncDeviceConfigAsync, criticalFailures, cancellationToken);
        await SyncInformationalAsync("assignments", SyncAssignmentsAsync, cancellationToken);

        // El primer fallo crítico se relanza al final, después de intentar las
        // demás colecciones.
        if (criticalFailures.Count > 0)
        {
            // Throw keeps the original stack trace; only the first failure surfaces, later ones
            // are only logged.
            criticalFailures[0].Throw();
        }

        // Taken after all collections finish, so the result time marks the end of the run, not its
        // start.
        var now = _clock.GetUtcNow().UtcDateTime;

        _logger.LogInformation(
            "offline-sync: catálogo hidratado (productos +{Upserted}/-{Deactivated}, impuestos {Taxes}, unidades {Units}, clientes {Customers})",
            upserted, deactivated, taxes, units, customers);

        return new SyncResult(upserted, deactivated, taxes, units, customers, now);
    }

    /// <summary>
    /// Antes de actuar sobre la custodia se comprueba a qué empresa/caja
    /// pertenece. Caja nueva → persiste y sigue como alta inicial. Caja conocida
    /// y distinta → se descarta la custodia de negocio antes del primer fetch y
    /// se re-hidrata desde cero bajo el scope nuevo.
    /// </summary>
    private async Task EnsureCatalogScopeAsync(CancellationToken cancellationToken)
    {
        if (_scopeSource is null)
        {
            return;
        }

        var scope = await _scopeSource.GetCurrentScopeAsync(cancellationToken);
        if (scope is null)
        {
            return;
        }

        // Scope key is "CompanyId:OperationPointId", compared ordinally; e.g. company 7 and point
        // 3 give "7:3".
        var current = $"{scope.CompanyId}:{scope.OperationPointId}";
        var previous = _store.GetSyncState("catalog-scope")?.Cursor;

        if (string.Equals(previous, current, StringComparison.Ordinal))
        {
            return;
        }

        // A null previous cursor means first enrolment: the scope is recorded without discarding
        // anything.
        if (previous is not null)
        {
            // Reset happens before the new scope is saved; if the reset throws, the old key stays
            // and the next run tries the reset again.
            var removed = _store.ResetOperationPointScopedState();
            _logger.LogWarning(
                "offline-sync: la caja cambió de alcance ({Previous} → {Current}); se descartaron {Rows} fila(s) de custodia y se re-hidrata desde cero. pos::INV-POS-448.",
                previous, current, removed);

            if (_bus is not null)
            {
                await _bus.PublishAsync(OfflineSyncStateEvents.ScopeChanged(), cancellationToken);
            }
        }

        // Written on every change, including first enrolment, so the comparison above succeeds on
        // later runs.
        _store.SetSyncState("catalog-scope", _clock.GetUtcNow().UtcDateTime, current);
    }

    /// <summary>
    /// Delta de productos: devuelve cuántas filas cambiaron y avisa al bus si
    /// hubo cambios. Sobre una colección nunca sincronizada devuelve <c>0</c>
    /// sin tocar la red, para no descargar el catálogo completo.
    /// </summary>
    public async Task<int> SyncProductsDeltaAsync(CancellationToken cancellationToken = default)
    {
        // A missing cursor means products were never hydrated; the full pull is left to SyncAsync.
        if (_store.GetSyncState("products")?.Cursor is null)
        {
            return 0;
        }

        // Verificar el alcance antes de descargar nada — adoptar el scope nuevo
        // después del fetch dejaría filas y cursor de dos cajas en el mismo
        // archivo.
        await EnsureCatalogScopeAsync(cancellationToken);

        var (upserted, deactivated) = await SyncProductsAsync(onProgress: null, cancellationToken);
        var changed = upserted + deactivated;

        // Events are published only when rows changed, so an idle delta does not wake listeners.
        if (changed > 0 && _bus is not null)
        {
            await _bus.PublishAsync(
                OfflineSyncStateEvents.CatalogChanged(new[] { "products" }),
                cancellationToken);
        }

        return changed;
    }

    private async Task<(int Upserted, int Deactivated)> SyncProductsAsync(
        Func<SyncProgress, CancellationToken, ValueTask>? onProgress,
        CancellationToken cancellationToken)
    {
        // The cursor was written with the "O" format, so RoundtripKind restores the same instant
        // and kind.
        DateTime? modifiedSince = ParseCursor(_store.GetSyncState("products")?.Cursor);
        int upserted = 0, deactivated = 0, page = 0;

        while (page < MaxProductPages)
        {
            // Checked between pages; pages already stored stay stored and their cursor stays
            // saved.
            cancellationToken.ThrowIfCancellationRequested();

            var response = await _client.GetProductsPageAsync(modifiedSince, cancellationToken);

            // Upserts go in before deactivations, so a product present in both lists of one page
            // ends inactive.
            _store.UpsertProducts(response.Products);
            _store.DeactivateProducts(response.Deactivations);
            upserted += response.Products.Count;
            deactivated += response.Deactivations.Count;

            // La página siguiente se pide desde la hora del servidor de esta.
            modifiedSince = response.ServerTime;

            // The cursor is saved after every page, so an interrupted run resumes from the last
            // stored page rather than from the start.
            _store.SetSyncState("products", _clock.GetUtcNow().UtcDateTime, response.ServerTime.ToString("O"));

            if (onProgress is not null)
            {
                await onProgress(new SyncProgress("products", page + 1, upserted, deactivated), cancellationToken);
            }

            // Exiting via MaxProductPages instead of HasMore returns partial counts without an
            // error.
            if (!response.HasMore)
            {
                break;
            }

            page++;
        }

        return (upserted, deactivated);
    }

    private async Task<int> SyncTaxesAsync(
        Func<SyncProgress, CancellationToken, ValueTask>? onProgress,
        CancellationToken cancellationToken)
    {
        var response = await _client.GetTaxesAsync(cancellationToken);

        // Snapshot vacío sobre custodia ya poblada: se conserva la copia local y
        // no se avanza el cursor.
        if (response.Upserts.Count == 0 && _store.CountCollection("taxes") > 0)
        {
            _logger.LogWarning(
                "[offline-sync] snapshot de impuestos vacío con custodia poblada: se conserva la copia local y no se avanza el estado de sync.");
            return 0;
        }

        _store.ReplaceTaxes(response.Upserts);
        _store.SetSyncState("taxes", _clock.GetUtcNow().UtcDateTime, response.ServerTime.ToString("O"));

        if (onProgress is not null)
        {
            await onProgress(new SyncProgress("taxes", 1, response.Upserts.Count, 0), cancellationToken);
        }

        return response.Upserts.Count;
    }

    private async Task<int> SyncUnitsAsync(
        Func<SyncProgress, CancellationToken, ValueTask>? onProgress,
        CancellationToken cancellationToken)
    {
        var response = await _client.GetUnitsAsync(cancellationToken);

        // Same guard as taxes: an empty response never wipes a populated local table.
        if (response.Upserts.Count == 0 && _store.CountCollection("units") > 0)
        {
            _logger.LogWarning(
                "[offline-sync] snapshot de unidades vacío con custodia poblada: se conserva la copia local y no se avanza el estado de sync.");
            return 0;
        }

        _store.ReplaceUnits(response.Upserts);
        _store.SetSyncState("units", _clock.GetUtcNow().UtcDateTime, response.ServerTime.ToString("O"));

        if (onProgress is not null)
        {
            await onProgress(new SyncProgress("units", 1, response.Upserts.Count, 0), cancellationToken);
        }

        return response.Upserts.Count;
    }

    private async Task<int> SyncCustomersAsync(
        Func<SyncProgress, CancellationToken, ValueTask>? onProgress,
        CancellationToken cancellationToken)
    {
        // Respeta la frecuencia configurada; si no toca, la marca no se mueve.
        if (!ReadinessCalculator.IsCollectionDue(
                _store, _options, _clock.GetUtcNow().UtcDateTime, "customers"))
        {
            return 0;
        }

        var response = await _client.GetCustomerSubsetAsync(cancellationToken);

        if (response.Upserts.Count == 0 && _store.CountCollection("customers") > 0)
        {
            _logger.LogWarning(
                "[offline-sync] snapshot de clientes vacío con custodia poblada: se conserva la copia local y no se avanza el estado de sync.");
            return 0;
        }

        // Se poda lo que no se renovó dentro de la ventana de retención.
        _store.ReplaceCustomers(response.Upserts, _clock.GetUtcNow().UtcDateTime - LocalCustomerRetention);

        _store.SetSyncState("customers", _clock.GetUtcNow().UtcDateTime, response.ServerTime.ToString("O"));

        if (onProgress is not null)
        {
            await onProgress(new SyncProgress("customers", 1, response.Upserts.Count, 0), cancellationToken);
        }

        return response.Upserts.Count;
    }

    // Asignaciones: snapshot pisado de forma guardada (se valida que sea JSON
    // antes de guardarlo). Sin cursor.
    private async Task SyncAssignmentsAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "assignments"))
        {
            return;
        }

        var raw = await _client.GetAssignmentsRawAsync(cancellationToken);
        // Parse only validates; non-JSON throws before the stored snapshot is overwritten.
        using var _ = JsonDocument.Parse(raw);

        _store.SaveAssignmentsSnapshot(raw);
        _store.SetSyncState("assignments", _clock.GetUtcNow().UtcDateTime, null);
    }

    // ----- Catálogos y contexto operativo offline (valvatra#217) -----

    private async Task SyncPaymentCatalogAsync(CancellationToken cancellationToken)
    {
        var raw = await _client.GetPaymentCatalogRawAsync(cancellationToken);
        // Payment catalog and promotions skip the frequency check and are fetched on every run.
        _store.SavePaymentCatalog(raw);
        _store.SetSyncState("payment-catalog", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncPromotionsAsync(CancellationToken cancellationToken)
    {
        var raw = await _client.GetPromotionsRawAsync(cancellationToken);
        _store.SavePromotionsSnapshot(raw);
        _store.SetSyncState("promotions", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    // Ninguna de estas cinco tiene paginación: se descarga todo y se pisa, por
    // eso respetan la frecuencia configurada.
    private async Task SyncCardBinsAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "card-bins"))
        {
            return;
        }

        var raw = await _client.GetCardBinsRawAsync(cancellationToken);
        _store.SaveCardBinsSnapshot(raw);
        _store.SetSyncState("card-bins", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncFeaturedAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "featured"))
        {
            return;
        }

        var featured = await _client.GetFeaturedAsync(cancellationToken);
        // Only product ids are kept; the rest of each featured entry is dropped.
        _store.ReplaceFeaturedProducts([.. featured.Select(p => p.ProductId)]);
        _store.SetSyncState("featured", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncCombosAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "combos"))
        {
            return;
        }

        var raw = await _client.GetCombosRawAsync(cancellationToken);
        _store.SaveCombosSnapshot(raw);
        _store.SetSyncState("combos", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncSalespersonsAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "salespersons"))
        {
            return;
        }

        var raw = await _client.GetSalespersonsRawAsync(cancellationToken);
        _store.SaveSalespersonsSnapshot(raw);
        _store.SetSyncState("salespersons", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncCustomerFormCatalogAsync(CancellationToken cancellationToken)
    {
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "customer-form-catalog"))
        {
            return;
        }

        var raw = await _client.GetCustomerFormCatalogRawAsync(cancellationToken);
        _store.SaveCustomerFormCatalogSnapshot(raw);
        _store.SetSyncState("customer-form-catalog", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncReceiptConfigAsync(CancellationToken cancellationToken)
    {
        // Pies de comprobante y nombre mostrado que imprime la reimpresión offline.
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "receipt-config"))
        {
            return;
        }

        var config = await _client.GetReceiptConfigAsync(cancellationToken);
        _store.SaveReceiptConfig(config);
        _store.SetSyncState("receipt-config", _clock.GetUtcNow().UtcDateTime, cursor: null);
    }

    private async Task SyncDeviceConfigAsync(CancellationToken cancellationToken)
    {
        // El sync normal obedece la frecuencia; el probe del lease pide una
        // verificación explícita que no la respeta.
        if (!ReadinessCalculator.IsCollectionDue(_store, _options, _clock.GetUtcNow().UtcDateTime, "device-config"))
        {
            return;
        }

        var raw = await _client.GetDeviceConfigRawAsync(cancellationToken);
        // The sync state is updated inside ApplyDeviceConfigAsync, only after the document parses.
        await ApplyDeviceConfigAsync(raw, cancellationToken);
    }

    /// <summary>
    /// Verificación explícita de la política de la caja, sin respetar la
    /// frecuencia del sync. Devuelve <c>true</c> si el documento cambió.
    /// </summary>
    public async Task<bool> ProbeDeviceConfigAsync(CancellationToken cancellationToken = default)
    {
        // Sin política custodiada todavía, la verificación se deja al alta
        // inicial del sync.
        if (_store.GetDeviceConfig() is null)
        {
            return false;
        }

        // This path ignores the configured frequency on purpose; the stored state is still
        // refreshed.
        var raw = await _client.GetDeviceConfigRawAsync(cancellationToken);
        return await ApplyDeviceConfigAsync(raw, cancellationToken);
    }

    private async Task<bool> ApplyDeviceConfigAsync(string raw, CancellationToken cancellationToken)
    {
        // Rechazar respuestas no-JSON (HTML de proxy, cuerpo vacío) igual que las
        // demás colecciones del sync.
        using var _ = JsonDocument.Parse(raw);

        // The previous document is read before saving, since it is the only baseline for detecting
        // a change.
        var previous = _store.GetDeviceConfig();
        _store.SaveDeviceConfig(raw);
        _store.SetSyncState("device-config", _clock.GetUtcNow().UtcDateTime, cursor: null);

        if (previous is null)
        {
            // Alta inicial de la política: no hay nada con qué comparar.
            return false;
        }

        // Se compara la forma canónica (sin serverTime) para no tomar un
        // refresco de reloj como un cambio.
        if (DeviceConfigSnapshot.Fingerprint(previous) == DeviceConfigSnapshot.Fingerprint(raw))
        {
            return false;
        }

        var wasOfflineCapable = DeviceConfigSnapshot.IsOfflineCapable(previous);
        var isOfflineCapable = DeviceConfigSnapshot.IsOfflineCapable(raw);

        // A change to or from null (unknown mode) also counts as a mode change and signals resume.
        if (wasOfflineCapable != isOfflineCapable)
        {
            // Un cambio de modo operativo altera el criterio del lease: se adelanta.
            _logger.LogInformation(
                "offline-sync: la caja cambió de modo operativo ({Previous} → {Current}); se adelanta el lease fiscal.",
                DescribeMode(wasOfflineCapable), DescribeMode(isOfflineCapable));

            _resume?.Signal("cambió el modo operativo de la caja");
        }

        if (_bus is not null)
        {
            await _bus.PublishAsync(
                OfflineSyncStateEvents.CatalogChanged(new[] { "device-config" }),
                cancellationToken);
        }

        return true;
    }

    private static string DescribeMode(bool? offlineCapable) => offlineCapable switch
    {
        true => "offline-capable",
        false => "online-only",
        null => "desconocido"
    };

    /// <summary>
    /// Adapter for critical collections without a count: the value is a dummy true, and only the
    /// failure record matters.
    /// </summary>
    private async Task SyncCriticalAsync(
        string collection,
        Func<CancellationToken, Task> sync,
        List<ExceptionDispatchInfo> failures,
        CancellationToken cancellationToken)
        => await SyncCriticalAsync(
            collection, async ct => { await sync(ct); return true; }, true, failures, cancellationToken);

    /// <summary>
    /// Colección crítica: un fallo aislado se reporta, se guarda en la lista
    /// para relanzarlo al cierre de la corrida y se siguen sincronizando las
    /// demás. Un fallo de canal o una cancelación no se atrapan y cortan la
    /// corrida.
    /// </summary>
    private async Task<T> SyncCriticalAsync<T>(
        string collection,
        Func<CancellationToken, Task<T>> sync,
        T fallback,
        List<ExceptionDispatchInfo> failures,
        CancellationToken cancellationToken)
    {
        try
        {
            return await sync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && !IsChannelFailure(ex))
        {
            _logger.LogWarning(ex, "offline-sync: colección crítica '{Collection}' falló; se siguen sincronizando las demás", collection);
            failures.Add(ExceptionDispatchInfo.Capture(ex));
            return fallback;
        }
    }

    /// <summary>Error que rompe la corrida entera — el próximo ciclo lo reintenta.</summary>
    internal static bool IsChannelFailure(Exception ex) => ex switch
    {
        OperationCanceledException => true,
        HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } => true,
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => true,
        HttpRequestException { Message: var msg } when msg.StartsWith("device-token:", StringComparison.Ordinal) => true,
        _ => false
    };

    /// <summary>
    /// Colección informativa: su falla se reporta y la corrida sigue; lo ya
    /// hidratado no se pierde.
    /// </summary>
    private async Task SyncInformationalAsync(
        string collection,
        Func<CancellationToken, Task> sync,
        CancellationToken cancellationToken)
    {
        try
        {
            await sync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "offline-sync: colección informativa '{Collection}' falló; se degrada sin abortar la corrida", collection);
        }
    }

    private async Task<int> SyncInformationalAsync(
        string collection,
        Func<CancellationToken, Task<int>> sync,
        CancellationToken cancellationToken)
    {
        try
        {
            return await sync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "offline-sync: colección informativa '{Collection}' falló; se degrada sin abortar la corrida", collection);
            return 0;
        }
    }

    /// <summary>
    /// A malformed cursor throws FormatException, which reaches SyncCriticalAsync and is recorded
    /// as a product failure.
    /// </summary>
    private static DateTime? ParseCursor(string? cursor) =>
        cursor is null ? null : DateTime.Parse(cursor, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
