using System.Text.Json;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.Sale;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public sealed class OfflineSyncCapability : IPosCapabilityModule
{
    public const string CapabilityName = "offline-sync";
    private const int Version1 = 1;
    private const int DefaultSearchLimit = 20;
    private const int MaxSearchLimit = 100;

    // Log del dispositivo: página chica/acotada (mismo criterio que la búsqueda de catálogo).
    private const int DefaultLogPageSize = 20;
    private const int MaxLogPageSize = 100;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching when the assignments
    /// snapshot is read.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new(JsonSerializerDefaults.Web);

    private readonly ICatalogStore _store;
    private readonly IJobRegistry _jobs;
    private readonly ICatalogSyncJobExecutor _executor;
    private readonly IFiscalLeaseStore _fiscalLease;
    private readonly OfflineSyncOptions _options;
    private readonly TimeProvider _clock;

    public OfflineSyncCapability(
        ICatalogStore store,
        IJobRegistry jobs,
        ICatalogSyncJobExecutor executor,
        IFiscalLeaseStore fiscalLease,
        IOptions<OfflineSyncOptions> options,
        TimeProvider clock)
    {
        _store = store;
        _jobs = jobs;
        _executor = executor;
        _fiscalLease = fiscalLease;
        _options = options.Value;
        _clock = clock;
    }

    public string Name => CapabilityName;
    /// <summary>
    /// A new array is built on every read.
    /// </summary>
    public IReadOnlyList<int> SupportedVersions => new[] { Version1 };
    public CapabilityKind Kind => CapabilityKind.Query;

    public CapabilityDescriptor Describe()
    {
        // Status y Health calculan el readiness al vuelo con la misma regla del
        // pull-status (lease ∨ fallback DB), así el BO no se engancha antes de NAD
        // y el Describe no expone un estado congelado.
        var status = ComputeCapabilityStatus();
        return new CapabilityDescriptor(
            Name,
            SupportedVersions,
            "query",
            status,
            new[] { "pairing" },
            StatusReason: null,
            Limits: null);
    }

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CapabilityHealth(ComputeCapabilityStatus(), Notes: null));

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapJob("sync", SyncAsync);
        routes.MapQuery("jobStatus", JobStatusAsync);
        routes.MapStream("events");

        routes.MapQuery("search-products", SearchProductsAsync);
        routes.MapQuery("products-by-ids", GetProductsByIdsAsync);
        routes.MapQuery("featured", GetFeaturedAsync);
        routes.MapQuery("combos", GetCombosAsync);
        routes.MapQuery("customer-form-catalog", GetCustomerFormCatalogAsync);
        routes.MapQuery("salespersons", GetSalespersonsAsync);
        routes.MapQuery("search-customers", SearchCustomersAsync);

        // Alta manual de cliente offline (offline-flows §6.9): NAD skinny, read-your-own-write en
        // el agente. Command (mutación, no query); fuera de cola de sincronización.
        routes.MapCommand("remember-customer", RememberCustomerAsync);

        routes.MapQuery("status", GetStatusAsync);
        routes.MapQuery("logs", GetLogsAsync);
        routes.MapQuery("device-config", GetDeviceConfigAsync);
        routes.MapQuery("assignment", GetAssignmentAsync);
        routes.MapQuery("payment-catalog", GetPaymentCatalogAsync);
    }

    // Tanda C offline-flows §1: readiness "espejo" sobre lo sincronizado real. Comparte la regla
    // con pull-status-handler (lease ∨ fallback DB) — se computa al vuelo, así el BO no se engancha
    // antes de NAD y el Describe no expone un estado congelado al boot.
    private string ComputeCapabilityStatus()
    {
        // Only the readiness value is used here; collections and lease are computed but discarded.
        var (_, _, readiness) = ReadinessCalculator.Compute(
            _store, _options, _clock.GetUtcNow().UtcDateTime, SafeFiscalLeaseRemaining());
        // Any readiness other than "Ready" is reported as "initializing".
        return readiness == "Ready" ? "ready" : "initializing";
    }

    /// <summary>
    /// Lease restante de forma defensiva: una falla transitoria del store de lease no debe
    /// tumbar el Describe/Health (la regla del readiness cae al fallback DB).
    /// </summary>
    private int SafeFiscalLeaseRemaining()
    {
        try
        {
            return _fiscalLease.Remaining();
        }
        catch
        {
            // A bare catch maps any failure, including cancellation-like exceptions, to zero
            // remaining lease.
            return 0;
        }
    }

    private async Task<object?> SyncAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Un solo job por key: solo se encola si el job quedó en cola; si ya existía,
        // se le entrega el mismo a esta request (dedupe, contrato 2.3).
        var job = await _jobs.CreateAsync(CapabilityName, "sync", context.IdempotencyKey, null, null, null, cancellationToken);
        // When the key matches an existing job in any non-queued state, this returns that job
        // without enqueueing it again. Enqueueing it a second time would run the same job twice.
        if (job.State is JobState.Pending)
        {
            _executor.EnqueueSync(job.JobId);
        }

        return new SyncJobStartResult(job.JobId, job.State.ToString());
    }

    private async Task<object?> JobStatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // A missing query parameter yields an empty string, which the whitespace check below
        // rejects.
        var jobId = context.Http.Request.Query["jobId"].ToString();
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new CapabilityException("offline-sync.invalid_request", "Falta el parámetro 'jobId'.", false);
        }

        var job = await _jobs.GetAsync(jobId, cancellationToken);
        return job ?? throw new CapabilityException("offline-sync.job_not_found", "Job de sync no encontrado.", false);
    }

    private async Task<object?> SearchProductsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<SearchProductsRequest>(cancellationToken);
        // A missing or out-of-range limit is clamped to 1..100. For example, 0 becomes 1, 500
        // becomes 100, and null becomes 20.
        var limit = Math.Clamp(request?.Limit ?? DefaultSearchLimit, 1, MaxSearchLimit);
        // Negative offsets are treated as 0. A missing body searches with a null term from the
        // start.
        var offset = Math.Max(0, request?.Offset ?? 0);
        return _store.SearchProducts(request?.Term, limit, offset, request?.OnlyPrepared ?? false);
    }

    private async Task<object?> GetProductsByIdsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<ProductsByIdsRequest>(cancellationToken);
        // A missing body or an empty id list returns an empty result without calling the store.
        if (request is null || request.Ids.Count == 0)
        {
            return Array.Empty<CatalogProduct>();
        }

        return _store.GetProductsByIds(request.Ids);
    }

    private Task<object?> GetFeaturedAsync(CapabilityContext context, CancellationToken cancellationToken) =>
        Task.FromResult<object?>(_store.GetFeaturedProducts());

    // Combos vendibles persistidos por el refresh maestro como jsonb opaco
    // (offline-flows §Combos); se devuelve el snapshot tal como llegó de POS-BO.
    private Task<object?> GetCombosAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var snapshot = _store.GetCombosSnapshot();
        if (snapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.combos_not_synced",
                "El agente todavía no sincronizó los combos vendibles.",
                retryable: true);
        }
        // Clone is needed because the document is disposed on return, and the root element would
        // otherwise point at freed memory.
        using var document = JsonDocument.Parse(snapshot);
        // A snapshot that is not valid JSON makes Parse throw here, so it is not reported as
        // not-synced.
        return Task.FromResult<object?>(document.RootElement.Clone());
    }

    // Catálogo de datos del formulario de cliente persistido por el refresh maestro como jsonb
    // opaco (offline-flows); se devuelve el snapshot tal como llegó de POS-BO.
    private Task<object?> GetCustomerFormCatalogAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var snapshot = _store.GetCustomerFormCatalogSnapshot();
        if (snapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.customer_form_catalog_not_synced",
                "El agente todavía no sincronizó los catálogos del formulario de cliente.",
                retryable: true);
        }
        using var document = JsonDocument.Parse(snapshot);
        return Task.FromResult<object?>(document.RootElement.Clone());
    }

    // Catálogo de vendedores persistido por el refresh maestro como jsonb opaco
    // (offline-flows §3.6); se devuelve el snapshot tal como llegó de POS-BO.
    private Task<object?> GetSalespersonsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var snapshot = _store.GetSalespersonsSnapshot();
        if (snapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.salespersons_not_synced",
                "El agente todavía no sincronizó el catálogo de vendedores.",
                retryable: true);
        }
        using var document = JsonDocument.Parse(snapshot);
        return Task.FromResult<object?>(document.RootElement.Clone());
    }

    // Clientes sincronizados desde POS-BO (offline-flows §6.6): local en la caja, sin NAD. El
    // límite se acota acá (1..MaxSearchLimit), igual que la búsqueda de productos;
    // el store ordena, filtra por nombre/código, incluye clientes anónimos y excluye
    // desactivados.
    private async Task<object?> SearchCustomersAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<SearchCustomersRequest>(cancellationToken);
        // Unlike product search, there is no offset, so only the first page is available.
        var limit = Math.Clamp(request?.Limit ?? DefaultSearchLimit, 1, MaxSearchLimit);
        return _store.SearchCustomers(request?.Term, limit);
    }

    // Alta manual de cliente (offline-flows §6.9): upsert local puro (read-your-own-write en la
    // caja), sin NAD ni encolado — la sincronización la hace el refresh maestro. Solo persiste
    // datos que vienen de iam; el agente nunca inventa el Id, ni el payload final de facturación,
    // ni la serie, ni el número (el POS-BO arma el payload fiscal en BE al cobrar).
    private async Task<object?> RememberCustomerAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<RememberCustomerRequest>(cancellationToken);
        // A non-positive id is rejected because the id must come from iam; the agent never
        // generates one.
        if (request is null
            || request.CustomerId <= 0
            || string.IsNullOrWhiteSpace(request.Code)
            || string.IsNullOrWhiteSpace(request.LegalName)
            || string.IsNullOrWhiteSpace(request.PersonType))
        {
            throw new CapabilityException(
                "offline-sync.invalid_request",
                "El cliente no tiene los datos mínimos para guardarse.",
                retryable: false);
        }

        // Required text fields are trimmed before saving. Optional fields stay null when absent,
        // and locally remembered customers are never the default (anonymous) customer.
        _store.UpsertLocalCustomer(
            new CatalogCustomer(
                request.CustomerId,
                request.Code.Trim(),
                request.LegalName.Trim(),
                request.TradeName?.Trim(),
                request.PersonType.Trim(),
                request.IdTypeCode?.Trim(),
                request.TaxId?.Trim(),
                request.CustomerTypeId,
                IsDefault: false),
            _clock.GetUtcNow().UtcDateTime);

        return new { saved = true };
    }

    // Tanda B, offline-flows §1: estado vigente de cada colección + lease restante + readiness.
    private Task<object?> GetStatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var (collections, lease, readiness) = ReadinessCalculator.Compute(
            _store, _options, _clock.GetUtcNow().UtcDateTime, SafeFiscalLeaseRemaining());
        return Task.FromResult<object?>(new CatalogStatusResult(collections, lease, readiness));
    }

    // Tanda C offline-flows §1.7: identidad del dispositivo (CacheKey 'device-config') — snapshot
    // opaco de POS-BO + LastSyncAtUtc. Sin dato sincronizado aún → initializing.
    private Task<object?> GetDeviceConfigAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var snapshot = _store.GetDeviceConfig();
        if (snapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.device_config_not_synced",
                "El agente todavía no sincronizó la identidad del dispositivo.",
                retryable: true);
        }

        // The last sync time may be null when no sync state row exists, even if the snapshot
        // exists.
        var lastSyncAtUtc = _store.GetSyncState("device-config")?.LastSyncAtUtc;
        using var document = JsonDocument.Parse(snapshot);
        return Task.FromResult<object?>(new DeviceConfigSnapshotResult(lastSyncAtUtc, document.RootElement.Clone()));
    }

    // Tanda C offline-flows §1.8: asignación del usuario en el snapshot vigente + permisos resueltos.
    // - Periodo vigente = ValidFrom <= hoy <= ValidTo, con "hoy" como fecha UTC del reloj.
    // - Usuario sin fila en el snapshot → asignación inactiva, sin rol y todos los flags false (no 404).
    private Task<object?> GetAssignmentAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var userName = context.Http.Request.Query["userName"].ToString();
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new CapabilityException("offline-sync.invalid_request", "Falta el parámetro 'userName'.", false);
        }

        var assignmentSnapshot = _store.GetAssignmentsSnapshot();
        if (assignmentSnapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.assignments_not_synced",
                "El agente todavía no sincronizó las asignaciones de la caja.",
                retryable: true);
        }

        // If the snapshot deserializes to null, row is null and the user resolves as having no
        // assignment rather than causing an error.
        var snapshot = JsonSerializer.Deserialize<AgentAssignmentSnapshot>(assignmentSnapshot, SnapshotJson);
        var row = snapshot?.Assignments.FirstOrDefault(
            a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase));

        var lastSyncAtUtc = _store.GetSyncState("assignments")?.LastSyncAtUtc;
        return Task.FromResult<object?>(new AssignmentOverlayResult(
            lastSyncAtUtc,
            ResolveAssignment(row),
            row?.MaxDiscountPercent));
    }

    private AgentResolvedAssignment ResolveAssignment(AgentAssignmentRow? row)
    {
        if (row is null)
        {
            // The first flag is false for "no row". Every permission is false, so an unknown user
            // gets no rights.
            return new AgentResolvedAssignment(
                false, false, null,
                CanViewStoreTransactions: false, CanSuspendTransaction: false, CanApplyPromotion: false,
                CanDoCrossStore: false, CanDeliver: false, CanRegisterLostSale: false, CanSellOnCredit: false, CanOpenDrawer: false,
                CanViewInventory: false, CanViewSales: false, CanViewGoals: false,
                CanViewFeatured: false, CanViewRecipes: false);
        }

        // "Today" is the UTC date, so near midnight it can differ from the shop's local date.
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // Both bounds are inclusive and a null bound is open. For example, ValidTo equal to today
        // is still active.
        var active = (row.ValidFrom is null || today >= row.ValidFrom.Value)
            && (row.ValidTo is null || today <= row.ValidTo.Value);

        return new AgentResolvedAssignment(
            true,
            active,
            row.PosRole,
            CanViewStoreTransactions: row.CanViewStoreTransactions,
            CanSuspendTransaction: row.CanSuspendTransaction,
            CanApplyPromotion: row.CanApplyPromotion,
            CanDoCrossStore: row.CanDoCrossStore,
            CanDeliver: row.CanDeliver,
            CanRegisterLostSale: row.CanRegisterLostSale,
            CanSellOnCredit: row.CanSellOnCredit,
            CanOpenDrawer: row.CanOpenDrawer,
            CanViewInventory: row.CanViewInventory,
            CanViewSales: row.CanViewSales,
            CanViewGoals: row.CanViewGoals,
            CanViewFeatured: row.CanViewFeatured,
            CanViewRecipes: row.CanViewRecipes);
    }

    // Catálogo completo de medios de pago (todas las filas del snapshot); POS-BO es la fuente de verdad.
    private Task<object?> GetPaymentCatalogAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var snapshot = _store.GetPaymentCatalog();
        if (snapshot is null)
        {
            throw new CapabilityException(
                "offline-sync.payment_catalog_not_synced",
                "El agente todavía no sincronizó el catálogo de pago.",
                retryable: true);
        }

        var lastSyncAtUtc = _store.GetSyncState("payment-catalog")?.LastSyncAtUtc;
        using var document = JsonDocument.Parse(snapshot);
        return Task.FromResult<object?>(new PaymentCatalogSnapshotResult(lastSyncAtUtc, document.RootElement.Clone()));
    }

    // Log del dispositivo (offline-flows §1.9): paginado por Id desc; query ?limit (cap) y
    // ?beforeId (cursor).
    private Task<object?> GetLogsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var limitRaw = context.Http.Request.Query["limit"].ToString();
        // A non-numeric or missing limit gives 20. Numeric values are clamped, so -5 becomes 1 and
        // 1000 becomes 100.
        var limit = int.TryParse(limitRaw, out var parsedLimit)
            ? Math.Clamp(parsedLimit, 1, MaxLogPageSize)
            : DefaultLogPageSize;

        long? beforeId = null;
        var beforeIdRaw = context.Http.Request.Query["beforeId"].ToString();
        // An unparsable cursor is ignored and the newest page is returned, not an error.
        if (!string.IsNullOrWhiteSpace(beforeIdRaw) && long.TryParse(beforeIdRaw, out var parsedBeforeId))
        {
            beforeId = parsedBeforeId;
        }

        return Task.FromResult<object?>(_store.GetSyncLogPage(limit, beforeId));
    }
}
