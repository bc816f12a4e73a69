using System.Text.Json;
using Valvatra.Promotions.Engine;
using Valvatra.Promotions.Engine.Contracts;
using Valvatra.Promotions.Engine.Evaluators;
using Valvatra.Promotions.Engine.Model;
using Valvatra.Promotions.Engine.Offline;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Examples;

/// <summary>
/// 005 example. "promotions-per-payment" reads a ticket (a SimulateRequest), the candidate payment
/// methods, the products' prices, the promotions and the customers from the input file, runs
/// BenefitResolutionEngine.SimulatePerPaymentMethodAsync and prints the base discounts and one
/// result per payment method.
/// </summary>
internal static class PromotionsExamples
{
    public const string Command = "promotions-per-payment";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<int> RunAsync(string input)
    {
        var file = JsonSerializer.Deserialize<TicketFile>(File.ReadAllText(input), Json)!;
        // The single input file serves as the price, promotion and customer source all at once.
        var engine = new BenefitResolutionEngine(file, file, file, new CombinationOptimizer(), new NearMissDetector(),
        [
            new PercentDiscountEvaluator(), new QuantityOfferEvaluator(), new ScaleEvaluator(), new ComboEvaluator(),
            new CouponEvaluator(), new CouponRaffleEvaluator(), new AccumulationEvaluator(),
            new PurchaseRewardEvaluator(), new LoyaltyMultiplierEvaluator()
        ]);

        // With no payment method in the request, the candidate list drives per-method eligibility.
        var result = await engine.SimulatePerPaymentMethodAsync(file.CompanyId, file.Request, file.CandidatePaymentMethodIds);

        Console.WriteLine($"base (sin forma de pago): {Discounts(result.BaseDiscountByProduct)}");
        foreach (var method in result.Methods)
            Console.WriteLine($"forma de pago {method.PaymentMethodId}: {Discounts(method.DiscountByProduct)}" +
                              (method.AppliedPromotionName is { } name ? $" — promoción «{name}»" : ""));
        return 0;
    }

    /// <summary>
    /// Products print in id order with two decimals: a discount of 3.5 on product 7 prints
    /// "producto 7 −3.50".
    /// </summary>
    private static string Discounts(Dictionary<int, decimal> byProduct) => byProduct.Count == 0
        ? "sin descuento"
        : string.Join(", ", byProduct.OrderBy(d => d.Key).Select(d => $"producto {d.Key} −{d.Value:0.00}"));

    /// <summary>The input file, handed to the engine as its price, promotion and customer sources.</summary>
    private sealed class TicketFile : IPriceSource, IPromotionSource, ICustomerSource
    {
        /// <summary>
        /// Collections default to empty, so a key missing from the file yields an empty list rather
        /// than null.
        /// </summary>
        public int CompanyId { get; set; }
        public List<int> CandidatePaymentMethodIds { get; set; } = [];
        public SimulateRequest Request { get; set; } = new();
        public List<ResolvedPrice> Prices { get; set; } = [];
        public List<Promotion> Promotions { get; set; } = [];
        public List<FileCustomer> Customers { get; set; } = [];

        /// <summary>
        /// Only the product ids filter here; company, point, customer, date and unit are ignored. A
        /// product listed twice in the file makes ToDictionary throw.
        /// </summary>
        public Task<Dictionary<int, ResolvedPrice>> ResolveAsync(int companyId, int operationPointId, int? customerId,
            int? customerTypeId, DateOnly transactionDate, IReadOnlyList<int> productIds,
            IReadOnlyDictionary<int, int>? uomByProduct = null, CancellationToken ct = default) =>
            Task.FromResult(Prices.Where(p => productIds.Contains(p.ProductId)).ToDictionary(p => p.ProductId));

        // With no payment method in the query, a method-conditioned promotion is eligible when one of
        // the candidate methods would make it so.
        public Task<List<Promotion>> LoadEligibleAsync(int companyId, PromotionEligibilityQuery query, CancellationToken ct = default) =>
            Task.FromResult(Promotions.Where(p => PromotionEligibility.IsEligible(p, query)
                || query.PaymentMethodId is null && (query.CandidatePaymentMethodIds ?? [])
                    .Any(id => PromotionEligibility.IsEligible(p, query with { PaymentMethodId = id }))).ToList());

        /// <summary>
        /// Unknown ids are skipped without an error.
        /// </summary>
        public Task<List<Promotion>> LoadByIdsAsync(int companyId, IReadOnlyCollection<int> promotionIds, CancellationToken ct = default) =>
            Task.FromResult(Promotions.Where(p => promotionIds.Contains(p.PromotionId)).ToList());

        public Task<int?> ResolveCustomerIdAsync(int companyId, string identificationNumber, CancellationToken ct = default) =>
            Task.FromResult(Find(identificationNumber)?.CustomerId);

        public Task<List<CustomerSegmentMatch>> GetSegmentsAsync(int companyId, string identificationNumber, CancellationToken ct = default) =>
            Task.FromResult(Find(identificationNumber)?.Segments ?? []);

        /// <summary>
        /// An unknown customer yields a null CustomerDates rather than an exception.
        /// </summary>
        public Task<CustomerDates> GetDatesAsync(int companyId, string identificationNumber, CancellationToken ct = default) =>
            Task.FromResult(Find(identificationNumber) is { } c ? new CustomerDates(c.BirthDate, c.LoyaltyEnrollDate) : null);

        /// <summary>
        /// The match is exact and case-sensitive; when a number appears twice, the first entry
        /// wins.
        /// </summary>
        private FileCustomer? Find(string identificationNumber) =>
            Customers.FirstOrDefault(c => c.IdentificationNumber == identificationNumber);
    }

    private sealed record FileCustomer(string IdentificationNumber, int CustomerId, List<CustomerSegmentMatch>? Segments,
        DateOnly? BirthDate, DateOnly? LoyaltyEnrollDate);
}
