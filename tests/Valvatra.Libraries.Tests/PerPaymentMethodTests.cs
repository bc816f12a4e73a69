using Valvatra.Promotions.Engine;
using Valvatra.Promotions.Engine.Contracts;
using Valvatra.Promotions.Engine.Evaluators;
using Valvatra.Promotions.Engine.Model;
using Valvatra.Promotions.Engine.Offline;
using Valvatra.Promotions.Engine.Ports;
using Xunit;

namespace Valvatra.Libraries.Tests;

/// <summary>005: the per-payment-method simulation.</summary>
public sealed class PerPaymentMethodTests
{
    /// <summary>Prices and promotions held in memory; no customers.</summary>
    private sealed class Sources(List<ResolvedPrice> prices, List<Promotion> promotions) : IPriceSource, IPromotionSource, ICustomerSource
    {
        public Task<Dictionary<int, ResolvedPrice>> ResolveAsync(int companyId, int operationPointId, int? customerId, int? customerTypeId,
            DateOnly transactionDate, IReadOnlyList<int> productIds, IReadOnlyDictionary<int, int>? uomByProduct = null, CancellationToken ct = default) =>
            Task.FromResult(prices.Where(p => productIds.Contains(p.ProductId)).ToDictionary(p => p.ProductId));

        public Task<List<Promotion>> LoadEligibleAsync(int companyId, PromotionEligibilityQuery query, CancellationToken ct = default) =>
            Task.FromResult(promotions.Where(p => query.CandidatePaymentMethodIds is null ? PromotionEligibility.IsEligible(p, query)
                : query.CandidatePaymentMethodIds.Any(id => PromotionEligibility.IsEligible(p, query with { PaymentMethodId = id }))).ToList());

        public Task<List<Promotion>> LoadByIdsAsync(int companyId, IReadOnlyCollection<int> promotionIds, CancellationToken ct = default) => Task.FromResult(new List<Promotion>());
        public Task<int?> ResolveCustomerIdAsync(int companyId, string identificationNumber, CancellationToken ct = default) => Task.FromResult<int?>(null);
        public Task<List<CustomerSegmentMatch>> GetSegmentsAsync(int companyId, string identificationNumber, CancellationToken ct = default) => Task.FromResult(new List<CustomerSegmentMatch>());
        public Task<CustomerDates> GetDatesAsync(int companyId, string identificationNumber, CancellationToken ct = default) => Task.FromResult<CustomerDates>(null!);
    }

    private static Promotion Percent(int id, int productId, decimal pct, params int[] paymentMethods) => new()
    {
        PromotionId = id, PromotionName = $"P{id}", PromotionType = PromotionTypes.PercentDiscount, IsExclusive = false,
        ValidFrom = new DateOnly(2025, 1, 1), IsActive = true, Status = PromotionStatuses.Approved,
        Scopes = [new PromotionScope { ScopeType = "PRODUCT", ScopeEntityId = productId, DiscountValue = pct }],
        PaymentMethods = paymentMethods.Select(m => new PromotionPaymentMethod { PaymentMethodId = m }).ToList(),
    };

    [Fact]
    public async Task Each_candidate_method_gets_one_result_with_the_base_discount_plus_its_own_promotions()
    {
        var sources = new Sources(
            [new ResolvedPrice { ProductId = 1, BasePrice = 10m }, new ResolvedPrice { ProductId = 2, BasePrice = 4m }],
            [Percent(1, 1, 10m), Percent(2, 2, 25m, 3)]);
        var engine = new BenefitResolutionEngine(sources, sources, sources, new CombinationOptimizer(), new NearMissDetector(),
            [new PercentDiscountEvaluator(), new QuantityOfferEvaluator()]);
        var request = new SimulateRequest
        {
            OperationPointId = 10, TransactionDate = new DateOnly(2025, 3, 14), TransactionTime = new TimeOnly(12, 0),
            Lines = [new() { ProductId = 1, UnitOfMeasureId = 1, Quantity = 2 }, new() { ProductId = 2, UnitOfMeasureId = 1, Quantity = 1 }],
        };

        var result = await engine.SimulatePerPaymentMethodAsync(1, request, [1, 3, 3]);

        Assert.Equal(new Dictionary<int, decimal> { [1] = 2m }, result.BaseDiscountByProduct);
        Assert.Equal([1, 3], result.Methods.Select(m => m.PaymentMethodId));
        Assert.Equal(new Dictionary<int, decimal> { [1] = 2m }, result.Methods[0].DiscountByProduct);
        Assert.Null(result.Methods[0].AppliedPromotionName);
        Assert.Equal(new Dictionary<int, decimal> { [1] = 2m, [2] = 1m }, result.Methods[1].DiscountByProduct);
        Assert.Equal("P2", result.Methods[1].AppliedPromotionName);
    }

    [Fact]
    public async Task A_combo_counts_a_product_scanned_on_two_lines()
    {
        var combo = new Promotion
        {
            PromotionId = 1, PromotionName = "Combo", PromotionType = PromotionTypes.Combo, IsExclusive = false,
            ValidFrom = new DateOnly(2025, 1, 1), IsActive = true, Status = PromotionStatuses.Approved,
            Combo = new PromotionCombo { PricingMode = PromotionComboPricingModes.Fixed, FixedPrice = 20m,
                Components = [new PromotionComboDetail { ProductId = 1, Quantity = 2 }, new PromotionComboDetail { ProductId = 2, Quantity = 1 }] },
        };
        var sources = new Sources([new ResolvedPrice { ProductId = 1, BasePrice = 10m }, new ResolvedPrice { ProductId = 2, BasePrice = 6m }], [combo]);
        var engine = new BenefitResolutionEngine(sources, sources, sources, new CombinationOptimizer(), new NearMissDetector(), [new ComboEvaluator()]);
        var request = new SimulateRequest
        {
            OperationPointId = 10, TransactionDate = new DateOnly(2025, 3, 14), TransactionTime = new TimeOnly(12, 0),
            Lines = [new() { ProductId = 1, UnitOfMeasureId = 1, Quantity = 1 }, new() { ProductId = 2, UnitOfMeasureId = 1, Quantity = 1 },
                new() { ProductId = 1, UnitOfMeasureId = 1, Quantity = 1 }],
        };

        var result = await engine.SimulateAsync(1, request);

        Assert.Equal(26m - 20m, result.Totals.TotalDiscount);
    }
}
