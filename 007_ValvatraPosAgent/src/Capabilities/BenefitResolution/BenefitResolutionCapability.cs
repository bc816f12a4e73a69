/*
 * Exposes a query capability that works out which promotional benefits apply to a ticket, using
 * the agent's synced promotion and card BIN catalogs. The "resolve" operation first requires an
 * enrolled agent identity, then checks the request lines. It then takes card brand and bank from
 * the request or from a BIN lookup, stamps the current local business date and time, and passes a
 * simulation request to the promotions engine. The "status" operation, the health check and the
 * descriptor all use the same status rule: unavailable when not enrolled, degraded when the
 * promotions sync is stale, otherwise ready.
 */
using Microsoft.Extensions.Options;
using Valvatra.Erp.Time;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;
using Valvatra.Promotions.Engine;
using Valvatra.Promotions.Engine.Contracts;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

public sealed class BenefitResolutionCapability : IPosCapabilityModule
{
    public const string CapabilityName = "benefit-resolution";
    private const int Version1 = 1;
    /// <summary>
    /// Upper bound on ticket lines for resolve; larger tickets are rejected before the engine is
    /// called.
    /// </summary>
    private const int MaxLines = 500;

    private readonly BenefitResolutionEngine _engine;
    private readonly IAgentPromotionCatalog _catalog;
    private readonly ICatalogStore _store;
    private readonly IAgentIdentityStore _identity;
    private readonly IOptions<OfflineSyncOptions> _options;
    private readonly TimeProvider _clock;

    public BenefitResolutionCapability(
        BenefitResolutionEngine engine,
        IAgentPromotionCatalog catalog,
        ICatalogStore store,
        IAgentIdentityStore identity,
        IOptions<OfflineSyncOptions> options,
        TimeProvider clock)
    {
        _engine = engine;
        _catalog = catalog;
        _store = store;
        _identity = identity;
        _options = options;
        _clock = clock;
    }

    public string Name => CapabilityName;

    public IReadOnlyList<int> SupportedVersions => [Version1];

    public CapabilityKind Kind => CapabilityKind.Query;

    public CapabilityDescriptor Describe() => new(
        Name,
        SupportedVersions,
        "query",
        ResolveStatus(),
        ["pairing"]);

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CapabilityHealth(ResolveStatus(), null));

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapQuery("resolve", ResolveAsync);
        routes.MapQuery("status", StatusAsync);
    }

    private async Task<object> ResolveAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Enrollment is checked before the body is read, so an unenrolled agent gets not-enrolled
        // even for a malformed ticket.
        var identity = _identity.GetIdentity()
            ?? throw new CapabilityException("benefit-resolution/not-enrolled", "El agente no está enrolado.");
        var request = await context.ReadBodyAsync<ResolveBenefitsRequest>(cancellationToken);
        if (request is null || request.Lines.Count == 0)
        {
            throw new CapabilityException("benefit-resolution/invalid-request", "Ticket inválido (sin líneas).");
        }

        // One bad line rejects the whole ticket: for example 501 lines, or a single line with
        // Quantity 0 or ProductId 0, gives invalid-request. UnitOfMeasureId is not range-checked.
        if (request.Lines.Count > MaxLines || request.Lines.Any(l => l.ProductId <= 0 || l.Quantity <= 0))
        {
            throw new CapabilityException("benefit-resolution/invalid-request", "Ticket inválido (líneas fuera de rango).");
        }

        var (cardBrandId, bankId) = ResolveCardContext(request);
        // The transaction date and time come from the injected clock, converted to business local
        // time. The request carries no timestamp of its own.
        var local = BusinessClock.ToLocal(_clock.GetUtcNow());
        var simulateRequest = new SimulateRequest
        {
            OperationPointId = (int)identity.OperationPointId,
            TransactionDate = DateOnly.FromDateTime(local),
            TransactionTime = TimeOnly.FromDateTime(local),
            PaymentMethodId = request.PaymentMethodId,
            CardBrandId = cardBrandId,
            BankId = bankId,
            DeferredPlanId = request.DeferredPlanId,
            ExcludeComboOverlay = true,
            Lines = request.Lines.Select(l => new SimulateRequestLine
            {
                ProductId = l.ProductId,
                UnitOfMeasureId = l.UnitOfMeasureId,
                Quantity = l.Quantity
            }).ToList()
        };

        return await _engine.SimulateAsync(identity.CompanyId, simulateRequest, cancellationToken);
    }

    private Task<object> StatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Collections that have never synced give a null sync state. The null-conditional reads
        // below then report a null last-sync time instead of throwing.
        var promotionsState = _store.GetSyncState("promotions");
        var cardBinState = _store.GetSyncState("card-bins");
        return Task.FromResult<object>(new BenefitResolutionStatus(
            ResolveStatus(),
            promotionsState?.LastSyncAtUtc,
            PromotionsAreStale(),
            _catalog.GetPromotions().Count,
            cardBinState?.LastSyncAtUtc));
    }

    /// <summary>
    /// An explicit CardBrandId wins: its BankId is returned as sent and the BIN is ignored.
    /// Otherwise the brand comes from the BIN lookup, and a request BankId still overrides the
    /// BIN's bank. For example, a BIN that resolves to brand 3 and bank 7, sent with BankId 9,
    /// yields (3, 9).
    /// </summary>
    private (int? CardBrandId, int? BankId) ResolveCardContext(ResolveBenefitsRequest request)
    {
        if (request.CardBrandId.HasValue)
        {
            return (request.CardBrandId, request.BankId);
        }

        var (binBrandId, binBankId) = CardBinResolution.Resolve(_catalog.GetCardBins(), request.CardBin);
        return (binBrandId, request.BankId ?? binBankId);
    }

    private string ResolveStatus()
    {
        if (!_identity.IsEnrolled)
        {
            return "unavailable";
        }

        return PromotionsAreStale() ? "degraded" : "ready";
    }

    /// <summary>
    /// Staleness is judged for the "promotions" collection alone. The card-bins sync time appears
    /// in status but never affects readiness.
    /// </summary>
    private bool PromotionsAreStale() =>
        ReadinessCalculator.IsCollectionStale(_store, _options.Value, _clock.GetUtcNow().UtcDateTime, "promotions");
}

public sealed class ResolveBenefitsRequest
{
    public int? PaymentMethodId { get; set; }
    public int? CardBrandId { get; set; }
    public int? BankId { get; set; }
    public int? DeferredPlanId { get; set; }
    public string? CardBin { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a body that omits lines reaches the empty-ticket rejection in
    /// resolve.
    /// </summary>
    public List<ResolveBenefitsLine> Lines { get; set; } = [];
}

public sealed class ResolveBenefitsLine
{
    public int ProductId { get; set; }
    public int UnitOfMeasureId { get; set; }
    /// <summary>
    /// Decimal, so fractional quantities are accepted as long as they are above zero.
    /// </summary>
    public decimal Quantity { get; set; }
}
