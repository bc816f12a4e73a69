/*
 * Prices a ticket and works out which promotions apply to it. The result is a simulation response
 * with per-line discounts, totals, rewards, generated coupons, accumulation progress, loyalty
 * accruals and near-miss hints. Both public entry points follow the same steps:
 * ResolveContextAsync builds the priced ticket and the customer segments, the promotion source
 * loads candidates, ApplyDateTriggerFilterAsync drops date-triggered promotions that are out of
 * window, and LoadRedeemedPromosAsync fetches coupon promotions, after which RunPipeline does the
 * work. RunPipeline evaluates each promotion with the evaluator registered for its type, sorts
 * applicable results by category, lets the optimizer pick the best combination of direct
 * discounts, and maps everything through AssembleResponse.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Valvatra.Promotions.Engine.Contracts;
using Valvatra.Promotions.Engine.Evaluators;
using Valvatra.Promotions.Engine.Model;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Promotions.Engine;

/// <summary>
/// Holds only the collaborators injected through the constructor; every call builds its own ticket
/// context and result lists.
/// </summary>
public class BenefitResolutionEngine
{
    private readonly IPriceSource _priceSource;
    private readonly IPromotionSource _promotionSource;
    private readonly ICustomerSource _customerSource;
    /// <summary>
    /// Sees direct results only (ordinary discounts plus applicable redeemed coupons); immediate,
    /// deferred and loyalty results never compete in it.
    /// </summary>
    private readonly CombinationOptimizer _optimizer;
    private readonly NearMissDetector _nearMissDetector;
    /// <summary>
    /// RunPipeline turns this sequence into a case-insensitive map by PromotionType on every run,
    /// so two evaluators whose types differ only in case make ToDictionary throw; the raw sequence
    /// also goes to the near-miss detector.
    /// </summary>
    private readonly IEnumerable<IBenefitEvaluator> _evaluators;

    public BenefitResolutionEngine(
        IPriceSource priceSource,
        IPromotionSource promotionSource,
        ICustomerSource customerSource,
        CombinationOptimizer optimizer,
        NearMissDetector nearMissDetector,
        IEnumerable<IBenefitEvaluator> evaluators)
    {
        _priceSource = priceSource;
        _promotionSource = promotionSource;
        _customerSource = customerSource;
        _optimizer = optimizer;
        _nearMissDetector = nearMissDetector;
        _evaluators = evaluators;
    }

    /// <summary>
    /// Standard simulation for the payment method, card brand, bank and deferred plan named in the
    /// request. The stopwatch covers context resolution, promotion loading, the date-trigger filter
    /// and coupon loading, but stops before RunPipeline, so the reported time leaves out evaluation
    /// and optimization.
    /// </summary>
    public async Task<SimulateResponse> SimulateAsync(int companyId, SimulateRequest request,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();

        var ctx = await ResolveContextAsync(companyId, request, ct);

        // The eligibility query is narrowed to the request's payment details and may include draft
        // promotions when the request asks for them.
        var promotions = await _promotionSource.LoadEligibleAsync(companyId, new PromotionEligibilityQuery
        {
            OperationPointId = request.OperationPointId,
            CustomerSegmentIds = ctx.CustomerSegmentIds,
            CustomerId = ctx.Context.CustomerId,
            TransactionDate = request.TransactionDate,
            TransactionTime = request.TransactionTime,
            PaymentMethodId = request.PaymentMethodId,
            CardBrandId = request.CardBrandId,
            BankId = request.BankId,
            DeferredPlanId = request.DeferredPlanId,
            IncludeDraftPromotions = request.IncludeDraftPromotions,
        }, ct);

        // Promotions keyed to a birthday or loyalty anniversary survive only when the customer's
        // date falls inside their window; the matched trigger names go into the response.
        var (filteredPromotions, matchedDateTriggers) = await ApplyDateTriggerFilterAsync(companyId, request, promotions, ct);

        // Coupon promotions are loaded by id rather than through the eligibility query, and
        // RunPipeline evaluates them separately.
        var redeemedPromos = await LoadRedeemedPromosAsync(companyId, request, ct);

        sw.Stop();
        return RunPipeline(request, ctx.Context, ctx.ResolvedPrices, filteredPromotions, redeemedPromos,
            ctx.MatchedSegments, matchedDateTriggers, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Per-método simulation: shows a precalculated promo discount under each payment symbol.
    /// Base run with method-agnostic promotions only; then, per candidate method, a re-run adding that
    /// method's conditioned promotions. A method's effective discount = base discount + the delta that
    /// the conditioned promotions add, so mutually-exclusive optimization can't hide a conditioned
    /// discount and the method-agnostic portion appears under every method.
    /// Returns per-method happy-path discounts only — no evaluation details (keep the payload small).
    /// </summary>
    public async Task<PerPaymentMethodSimulateResponse> SimulatePerPaymentMethodAsync(
        int companyId, SimulateRequest request, IReadOnlyList<int> candidatePaymentMethodIds,
        CancellationToken ct = default)
    {
        var ctx = await ResolveContextAsync(companyId, request, ct);

        // Load WITHOUT the method filter — we need both the agnostic set (base) and the conditioned sets
        // (per method), and the query's single-method filter can't return them together.
        var loaded = await _promotionSource.LoadEligibleAsync(companyId, new PromotionEligibilityQuery
        {
            OperationPointId = request.OperationPointId,
            CustomerSegmentIds = ctx.CustomerSegmentIds,
            CustomerId = ctx.Context.CustomerId,
            TransactionDate = request.TransactionDate,
            TransactionTime = request.TransactionTime,
            PaymentMethodId = null,
            CandidatePaymentMethodIds = candidatePaymentMethodIds,
        }, ct);

        var (filtered, dateTriggers) = await ApplyDateTriggerFilterAsync(companyId, request, loaded, ct);
        var redeemed = await LoadRedeemedPromosAsync(companyId, request, ct);

        // A promotion with no payment-method rows counts as method-agnostic; every other loaded
        // promotion is conditioned on at least one method.
        var agnostic = filtered.Where(p => p.PaymentMethods.Count == 0).ToList();

        // Base = engine run with ONLY method-agnostic promotions (no payment-method filter) — equals the
        // standard simulation when no conditioned promotion lands on the best benefit path.
        var baseResponse = RunPipeline(request, ctx.Context, ctx.ResolvedPrices, agnostic, redeemed,
            ctx.MatchedSegments, dateTriggers, 0L);
        // Products with no positive discount in the base run get no key in this dictionary.
        var baseDiscounts = DiscountByProduct(baseResponse);

        var result = new PerPaymentMethodSimulateResponse { BaseDiscountByProduct = baseDiscounts };

        // Distinct gives a repeated method id a single entry in Methods.
        foreach (var methodId in candidatePaymentMethodIds.Distinct())
        {
            // Only rows that name this method alone count. A promotion whose rows for this method
            // also require a card brand, bank or deferred plan is left out of this method's run.
            var conditioned = filtered
                .Where(p => p.PaymentMethods.Count > 0 && AppliesAtMethodLevel(p, methodId)).ToList();

            if (conditioned.Count == 0)
            {
                // No unique promotions for this method — its discounts are exactly the base discounts.
                result.Methods.Add(new PaymentMethodDiscountDto {
                    PaymentMethodId = methodId, DiscountByProduct = new Dictionary<int, decimal>(baseDiscounts),
                    AppliedPromotionName = null,
                });
                continue;
            }

            // Re-run with agnostic + this method's conditioned set — ONE engine pass per method.
            var methodPromos = agnostic.Concat(conditioned).ToList();
            // The method's discounts come straight from this run's line results. These already
            // include whichever agnostic promotions the optimizer kept alongside the conditioned
            // ones.
            var methodResponse = RunPipeline(request, ctx.Context, ctx.ResolvedPrices, methodPromos, redeemed,
                ctx.MatchedSegments, dateTriggers, 0L);
            var methodDiscounts = DiscountByProduct(methodResponse);

            // Identity: which of this method's conditioned promotions the optimizer actually chose.
            var conditionedIds = conditioned.Select(p => p.PromotionId).ToHashSet();
            // Only the first conditioned benefit found in the best option is named. When
            // BestOption is null, the ?. chain leaves the name null.
            var chosen = methodResponse.BestOption?.Benefits.FirstOrDefault(b => conditionedIds.Contains(b.PromotionId));

            result.Methods.Add(new PaymentMethodDiscountDto {
                PaymentMethodId = methodId,
                DiscountByProduct = methodDiscounts,
                AppliedPromotionName = chosen?.PromotionName,
            });
        }

        return result;
    }

    /// <summary>
    /// Sums TotalDiscountAmount per product across the line results, so repeated lines for one
    /// product fold into one entry. Example: two lines for product 7 with 3.00 and 0.00 give {7:
    /// 3.00}.
    /// </summary>
    private static Dictionary<int, decimal> DiscountByProduct(SimulateResponse response)
    {
        var dict = new Dictionary<int, decimal>();
        foreach (var line in response.LineResults)
        {
            if (line.TotalDiscountAmount <= 0) continue; // skip zero-discount lines to keep the payload small
            dict[line.ProductId] = dict.GetValueOrDefault(line.ProductId) + line.TotalDiscountAmount;
        }
        return dict;
    }

    /// <summary>
    /// True when at least one of the promotion's payment-method rows names this method and leaves
    /// card brand, bank and deferred plan all null; the promotion's other rows don't matter.
    /// </summary>
    private static bool AppliesAtMethodLevel(Promotion promo, int methodId)
    {
        return promo.PaymentMethods.Any(pm =>
            pm.PaymentMethodId == methodId && pm.CardBrandId is null && pm.BankId is null && pm.DeferredPlanId is null);
    }

    /// <summary>
    /// Prices every distinct product, resolves the customer id, builds one ticket line per priced
    /// request line, and looks up customer segments.
    /// </summary>
    private async Task<ResolvedContext> ResolveContextAsync(int companyId, SimulateRequest request, CancellationToken ct)
    {
        var uniqueProductIds = request.Lines.Select(l => l.ProductId).Distinct().ToList();

        // When a product repeats with different units, TryAdd keeps the first line's unit, so only
        // that unit reaches the price source.
        var productUomMap = new Dictionary<int, int>();
        foreach (var line in request.Lines)
            productUomMap.TryAdd(line.ProductId, line.UnitOfMeasureId);

        // Prices are requested with the request's own CustomerId. A customer found only through
        // the identification number below therefore has no effect on price resolution.
        var resolvedPrices = await _priceSource.ResolveAsync(companyId, request.OperationPointId, request.CustomerId,
            request.CustomerTypeId, request.TransactionDate, uniqueProductIds, productUomMap, ct);

        var customerId = request.CustomerId;
        // The identification number is consulted only when no CustomerId was given; an explicit id
        // wins.
        if (customerId is null && !string.IsNullOrWhiteSpace(request.CustomerIdentificationNumber))
        {
            var ident = request.CustomerIdentificationNumber.Trim();
            // If this lookup yields no id, RunPipeline skips promotions that require a customer.
            customerId = await _customerSource.ResolveCustomerIdAsync(companyId, ident, ct);
        }

        var context = new TicketContext
        {
            CompanyId = companyId,
            OperationPointId = request.OperationPointId,
            CustomerId = customerId,
            CustomerTypeId = request.CustomerTypeId,
            TransactionDate = request.TransactionDate,
            TransactionTime = request.TransactionTime,
            PaymentMethodId = request.PaymentMethodId,
        };

        // Lines whose product got no resolved price are dropped. They get no line result and count
        // toward no subtotal.
        foreach (var line in request.Lines)
        {
            if (!resolvedPrices.TryGetValue(line.ProductId, out var resolved))
                continue;

            // Each request line becomes its own ticket line even when a product repeats, and
            // AvailableQuantity starts equal to Quantity.
            context.Lines.Add(new TicketLine
            {
                ProductId = line.ProductId,
                ProductCode = resolved.ProductCode,
                ProductName = resolved.ProductName,
                UnitOfMeasureId = line.UnitOfMeasureId,
                Quantity = line.Quantity,
                BasePrice = resolved.BasePrice,
                PriceSource = resolved.PriceSource,
                PriceListId = resolved.PriceListId,
                PriceListName = resolved.PriceListName,
                AllowDiscount = resolved.AllowDiscount,
                CategoryId = resolved.CategoryId,
                DepartmentId = resolved.DepartmentId,
                DivisionId = resolved.DivisionId,
                MerchandiseGroupId = resolved.MerchandiseGroupId,
                BrandId = resolved.BrandId,
                PrimarySupplierId = resolved.PrimarySupplierId,
                AvailableQuantity = line.Quantity,
            });
        }

        List<int>? customerSegmentIds = null;
        var matchedSegments = new List<MatchedCustomerSegmentDto>();
        // Segments are looked up by identification number only, whatever the source of the
        // CustomerId. With no number or no segments, CustomerSegmentIds stays null and
        // MatchedSegments stays empty.
        if (!string.IsNullOrWhiteSpace(request.CustomerIdentificationNumber))
        {
            var ident = request.CustomerIdentificationNumber.Trim();
            var segments = await _customerSource.GetSegmentsAsync(companyId, ident, ct);
            if (segments.Count > 0)
            {
                customerSegmentIds = segments.Select(s => s.CustomerSegmentId).ToList();
                matchedSegments = segments.Select(s => new MatchedCustomerSegmentDto
                {
                    CustomerSegmentId = s.CustomerSegmentId,
                    Code = s.Code,
                    Name = s.Name,
                }).ToList();
            }
        }

        return new ResolvedContext
        {
            Context = context,
            ResolvedPrices = resolvedPrices,
            MatchedSegments = matchedSegments,
            CustomerSegmentIds = customerSegmentIds,
        };
    }

    /// <summary>
    /// Keeps every promotion without a date trigger. A triggered promotion is kept only if the
    /// customer has the matching date and the transaction date falls in the promotion's window.
    /// </summary>
    private async Task<(List<Promotion>, List<string>)> ApplyDateTriggerFilterAsync(int companyId, SimulateRequest request,
        List<Promotion> promotions, CancellationToken ct)
    {
        var matchedDateTriggers = new List<string>();

        // Customer dates are fetched only when some promotion has a trigger and an identification
        // number is present; otherwise the else branch drops every triggered promotion.
        if (promotions.Any(p => p.CustomerDateTrigger is not null)
            && !string.IsNullOrWhiteSpace(request.CustomerIdentificationNumber))
        {
            var ident = request.CustomerIdentificationNumber.Trim();
            var dates = await _customerSource.GetDatesAsync(companyId, ident, ct);
            // A null result from the source leaves both dates null, which removes every triggered
            // promotion below.
            var customerBirthDate = dates?.BirthDate;
            var customerLoyaltyEnrollDate = dates?.LoyaltyEnrollDate;

            promotions = promotions.Where(p =>
            {
                if (p.CustomerDateTrigger is null) return true;
                // The string match is case-sensitive, and any value other than BIRTHDAY or
                // ANNIVERSARY maps to null, so such a promotion is removed.
                var eventDate = p.CustomerDateTrigger switch
                {
                    "BIRTHDAY" => customerBirthDate,
                    "ANNIVERSARY" => customerLoyaltyEnrollDate,
                    _ => null,
                };
                if (eventDate is null) return false;
                return IsWithinDateWindow(request.TransactionDate, eventDate.Value, p);
            }).ToList();

            // Trigger names come from the promotions that survived the filter, before evaluation.
            // A trigger can therefore be listed even when its promotion ends up giving no benefit.
            if (promotions.Any(p => p.CustomerDateTrigger == "BIRTHDAY")) matchedDateTriggers.Add("BIRTHDAY");
            if (promotions.Any(p => p.CustomerDateTrigger == "ANNIVERSARY")) matchedDateTriggers.Add("ANNIVERSARY");
        }
        else
        {
            promotions = promotions.Where(p => p.CustomerDateTrigger is null).ToList();
        }

        return (promotions, matchedDateTriggers);
    }

    /// <summary>
    /// Several coupon codes for the same promotion load it only once. With no redeemed coupons, the
    /// result is an empty list and the source is not called.
    /// </summary>
    private async Task<List<Promotion>> LoadRedeemedPromosAsync(int companyId, SimulateRequest request, CancellationToken ct)
    {
        var couponPromoIds = request.RedeemedCoupons.Select(c => c.PromotionId).Distinct().ToList();
        if (couponPromoIds.Count == 0)
            return [];
        return await _promotionSource.LoadByIdsAsync(companyId, couponPromoIds, request.CustomerId, ct);
    }

    /// <summary>
    /// Evaluates the given promotions and redeemed-coupon promotions against the ticket and builds
    /// the full response. processingTimeMs passes straight through to the metadata, and the
    /// per-method path passes 0.
    /// </summary>
    private SimulateResponse RunPipeline(
        SimulateRequest request,
        TicketContext context,
        Dictionary<int, ResolvedPrice> resolvedPrices,
        List<Promotion> promotions,
        List<Promotion> redeemedPromos,
        List<MatchedCustomerSegmentDto> matchedSegments,
        List<string> matchedDateTriggers,
        long processingTimeMs)
    {
        var matcher = new ProductMatcher(context.Lines);
        // Evaluator lookup ignores case, but IsDirectType and ClassifyType compare exactly. A type
        // written in other casing still finds its evaluator, is treated as non-direct by the
        // matcher, and falls into the Direct category by default.
        var evaluatorMap = _evaluators.ToDictionary(e => e.PromotionType, e => e, StringComparer.OrdinalIgnoreCase);

        // Minimum-purchase checks use the base-price subtotal of non-reward lines, before any
        // discount. Example: 2 × 10.00 plus 1 × 5.00 gives 25.00, so a promotion with
        // MinPurchaseAmount 30 is skipped.
        var ticketSubtotal = context.Lines.Where(l => !l.IsRewardLine).Sum(l => l.BasePrice * l.Quantity);

        var directEvalResults = new List<BenefitResult>();
        var immediateResults = new List<BenefitResult>();
        var deferredResults = new List<BenefitResult>();
        var loyaltyResults = new List<BenefitResult>();

        foreach (var promo in promotions)
        {
            // A promotion whose type has no registered evaluator is skipped here without any trace
            // in the response.
            if (!evaluatorMap.TryGetValue(promo.PromotionType, out var evaluator))
                continue;

            // ExcludeComboOverlay removes COMBO promotions, in any casing, before they are
            // evaluated.
            if (request.ExcludeComboOverlay
                && string.Equals(promo.PromotionType, "COMBO", StringComparison.OrdinalIgnoreCase))
                continue;

            if (promo.RequiresCustomer && context.CustomerId is null)
                continue;

            // The pattern only matches a non-null positive value, so a null or zero minimum never
            // blocks.
            if (promo.MinPurchaseAmount is > 0 && ticketSubtotal < promo.MinPurchaseAmount.Value)
                continue;

            var isDirectType = IsDirectType(promo.PromotionType);
            // The matcher is told whether the type is one of the four direct types, decided by
            // exact string match.
            var matchedLines = matcher.GetMatchedLines(promo, isDirectType);
            var result = evaluator.Evaluate(promo, context, matchedLines);

            if (!result.IsApplicable) continue;

            // The category decides what happens to a result. Direct results go to the optimizer;
            // Immediate and Deferred results are reported as rewards, coupons or accumulation
            // without competing; LoyaltyAccrual results only feed the loyalty resolver.
            var category = ClassifyType(promo.PromotionType);
            switch (category)
            {
                case BenefitCategory.Direct:
                    directEvalResults.Add(result);
                    break;
                case BenefitCategory.Immediate:
                    immediateResults.Add(result);
                    break;
                case BenefitCategory.Deferred:
                    deferredResults.Add(result);
                    break;
                case BenefitCategory.LoyaltyAccrual:
                    loyaltyResults.Add(result);
                    break;
            }
        }

        // ── Coupon-linked promotions: proactive redemption evaluation ──
        if (redeemedPromos.Count > 0)
        {
            // Redeemed coupon promotions bypass the evaluator map, the customer check and the
            // minimum-purchase check above; CouponRedemptionEvaluator handles them all.
            var couponEval = new CouponRedemptionEvaluator();
            foreach (var promo in redeemedPromos)
            {
                // An empty OperationPoints list accepts any point; otherwise the request's point
                // must be listed.
                if (promo.OperationPoints.Count > 0 &&
                    promo.OperationPoints.All(op => op.OperationPointId != request.OperationPointId))
                    continue;

                var result = couponEval.Evaluate(promo, context);
                // Applicable coupon results join the direct pool, where they compete in the
                // optimizer with ordinary discounts.
                if (result.IsApplicable)
                    directEvalResults.Add(result);
            }
        }

        // Only direct results are optimized.
        var (bestOption, alternatives) = _optimizer.Optimize(directEvalResults, context);

        var nearMisses = new List<NearMissHint>();
        // Near-miss detection treats the chosen direct benefits plus every immediate and deferred
        // result as applied; loyalty results and alternative options are not included.
        if (request.IncludeNearMisses)
        {
            var allApplied = new List<BenefitResult>();
            allApplied.AddRange(bestOption.Benefits);
            allApplied.AddRange(immediateResults);
            allApplied.AddRange(deferredResults);
            nearMisses = _nearMissDetector.Detect(_evaluators, promotions, allApplied, context, matcher);
        }

        var response = AssembleResponse(context, resolvedPrices, bestOption, alternatives,
            immediateResults, deferredResults, nearMisses, matchedSegments, matchedDateTriggers, promotions.Count, processingTimeMs);

        // ── Loyalty accrual multipliers + bonus points (never stacking, never discounts) ──
        var loyaltyAccruals = LoyaltyAccrualResolver.Resolve(loyaltyResults
            .Where(r => r.Loyalty is not null).Select(r => r.Loyalty!));
        foreach (var accrualLine in loyaltyAccruals.Lines)
            response.LoyaltyAccrualLines.Add(new LoyaltyAccrualLineDto
            {
                ProductId = accrualLine.ProductId,
                LoyaltyProgramId = accrualLine.LoyaltyProgramId,
                PromotionId = accrualLine.PromotionId,
                Multiplier = accrualLine.Multiplier,
            });
        foreach (var accrualBonus in loyaltyAccruals.Bonuses)
            response.LoyaltyAccrualBonuses.Add(new LoyaltyAccrualBonusDto
            {
                PromotionId = accrualBonus.PromotionId,
                LoyaltyProgramId = accrualBonus.LoyaltyProgramId,
                BonusPoints = accrualBonus.BonusPoints,
            });

        // ── Per-coupon-code redemption result ──
        foreach (var redeemedCoupon in request.RedeemedCoupons)
        {
            // A coupon counts as applied only if its promotion is in the best option; one that
            // lost to another combination reports Applied false and a zero discount. Several codes
            // for the same promotion each get an entry with the same discount.
            var applied = bestOption.Benefits.FirstOrDefault(b => b.PromotionId == redeemedCoupon.PromotionId);
            response.RedeemedCoupons.Add(new RedeemedCouponResultDto
            {
                CouponCode = redeemedCoupon.CouponCode,
                PromotionId = redeemedCoupon.PromotionId,
                PromotionName = redeemedPromos.FirstOrDefault(p => p.PromotionId == redeemedCoupon.PromotionId)?.PromotionName,
                Applied = applied is not null,
                DiscountAmount = applied?.TotalDiscount ?? 0m,
            });
        }

        return response;
    }

    /// <summary>
    /// Maps the optimizer's choice and the side results into response DTOs. Line results and totals
    /// are derived from the best option alone.
    /// </summary>
    private static SimulateResponse AssembleResponse(
        TicketContext context,
        Dictionary<int, ResolvedPrice> resolvedPrices,
        OptimizedOption bestOption,
        List<OptimizedOption> alternatives,
        List<BenefitResult> immediateResults,
        List<BenefitResult> deferredResults,
        List<NearMissHint> nearMisses,
        List<MatchedCustomerSegmentDto> matchedSegments,
        List<string> matchedDateTriggers,
        int promotionsEvaluated,
        long processingTimeMs)
    {
        var response = new SimulateResponse();
        // Unlike the subtotal in RunPipeline, this one does not exclude reward lines. It is the
        // base for option and benefit percentages.
        var ticketSubtotal = context.Lines.Sum(l => l.BasePrice * l.Quantity);

        // Base prices
        foreach (var rp in resolvedPrices.Values)
        {
            response.BasePrices.Add(new BasePriceDto
            {
                ProductId = rp.ProductId,
                ProductCode = rp.ProductCode,
                ProductName = rp.ProductName,
                BasePrice = rp.BasePrice,
                PriceSource = rp.PriceSource,
                PriceListId = rp.PriceListId,
                PriceListName = rp.PriceListName,
            });
        }

        // Best option
        if (bestOption.Benefits.Count > 0)
        {
            // Left unset when no direct benefit applied; alternatives without benefits are skipped
            // the same way below.
            response.BestOption = MapOption(bestOption, ticketSubtotal);
        }

        // Alternatives
        foreach (var alt in alternatives.Where(a => a.Benefits.Count > 0))
        {
            response.Alternatives.Add(MapOption(alt, ticketSubtotal));
        }

        // Near misses
        foreach (var nm in nearMisses)
        {
            response.NearMisses.Add(new NearMissHintDto
            {
                PromotionId = nm.PromotionId,
                PromotionCode = nm.PromotionCode,
                PromotionName = nm.PromotionName,
                PromotionType = nm.PromotionType,
                Message = nm.Message,
                MissingProducts = nm.MissingProducts?.Select(p => new ProductRefDto
                {
                    ProductId = p.ProductId,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                }).ToList(),
                MissingQuantity = nm.MissingQuantity,
                MissingAmount = nm.MissingAmount,
                PotentialSaving = nm.PotentialSaving,
                Effort = nm.Effort,
                ComboBarcode = nm.ComboBarcode,
                ComboDisplayName = nm.ComboDisplayName,
            });
        }

        // Immediate + deferred rewards
        foreach (var r in immediateResults.Concat(deferredResults))
        {
            foreach (var rw in r.RewardLines)
            {
                response.Rewards.Add(new RewardLineDto
                {
                    PromotionId = rw.PromotionId,
                    PromotionName = rw.PromotionName,
                    ProductId = rw.ProductId,
                    ProductCode = rw.ProductCode,
                    ProductName = rw.ProductName,
                    Quantity = rw.Quantity,
                    UnitPrice = rw.UnitPrice,
                    DiscountPercent = rw.DiscountPercent,
                    FinalPrice = rw.FinalPrice,
                    ChoiceMode = rw.ChoiceMode,
                });
            }
        }

        // Coupons
        foreach (var r in deferredResults.Where(r => r.CouponGenerated is not null))
        {
            var c = r.CouponGenerated!;
            response.Coupons.Add(new CouponGeneratedDto
            {
                PromotionId = c.PromotionId,
                PromotionCode = c.PromotionCode,
                PromotionName = c.PromotionName,
                Description = c.Description,
                CouponType = c.CouponType,
                CouponCount = c.CouponCount,
                CouponPrefix = c.CouponPrefix,
                ExpirationDays = c.ExpirationDays,
                BenefitDetails = c.BenefitDetails.Select(bd => new CouponBenefitDetailDto
                {
                    BenefitScopeType = bd.BenefitScopeType,
                    EntityName = bd.EntityName,
                    DiscountType = bd.DiscountType,
                    DiscountValue = bd.DiscountValue,
                }).ToList(),
            });
        }

        // Accumulation
        foreach (var r in deferredResults.Where(r => r.AccumulationProgress is not null))
        {
            var a = r.AccumulationProgress!;
            // Progress is contribution over goal, rounded to two places and capped at 100.
            // Example: 30 of 40 gives 75.00, 50 of 40 gives 100, and a goal of zero or less gives
            // 0 instead of dividing.
            response.Accumulations.Add(new AccumulationProgressDto
            {
                PromotionId = a.PromotionId,
                PromotionName = a.PromotionName,
                TrackingMetric = a.TrackingMetric,
                GoalValue = a.GoalValue,
                TicketContribution = a.TicketContribution,
                WindowDays = a.WindowDays,
                ProgressPct = a.GoalValue > 0
                    ? Math.Min(100, Math.Round(a.TicketContribution / a.GoalValue * 100, 2, MidpointRounding.AwayFromZero))
                    : 0,
            });
        }

        // Line results — aggregate discounts per product, deduplicating shared lines
        var productDiscounts = new Dictionary<int, List<(BenefitResult Benefit, LineDiscount Discount)>>();
        // Groups every line discount of the best option by product id, across all its benefits.
        foreach (var benefit in bestOption.Benefits)
        {
            foreach (var ld in benefit.AffectedLines)
            {
                if (!productDiscounts.ContainsKey(ld.ProductId))
                    productDiscounts[ld.ProductId] = [];
                productDiscounts[ld.ProductId].Add((benefit, ld));
            }
        }

        // When a product appears on several ticket lines, all of its discounts land on the first
        // such line. Later lines for that product show a zero discount and no contributions.
        var processedProducts = new HashSet<int>();

        foreach (var line in context.Lines)
        {
            var lineTotal = line.BasePrice * line.Quantity;
            var totalDiscount = 0m;
            var contributions = new List<LinePromotionContributionDto>();

            if (!processedProducts.Contains(line.ProductId) && productDiscounts.TryGetValue(line.ProductId, out var discounts))
            {
                processedProducts.Add(line.ProductId);
                foreach (var (benefit, ld) in discounts)
                {
                    totalDiscount += ld.TotalDiscount;
                    // Each contribution's percentage uses this line's total, which for a repeated
                    // product is only the first line's share.
                    contributions.Add(new LinePromotionContributionDto
                    {
                        PromotionId = benefit.PromotionId,
                        PromotionName = benefit.PromotionName,
                        PromotionType = benefit.PromotionType,
                        DiscountAmount = ld.TotalDiscount,
                        DiscountPct = Pct(ld.TotalDiscount, lineTotal),
                        Description = $"{benefit.PromotionName}: -{ld.TotalDiscount:N2}",
                    });
                }
            }

            // The cap applies after summing, while contributions keep their uncapped amounts and
            // can add up to more than TotalDiscountAmount. Example: a 10.00 line with
            // contributions of 6.00 and 7.00 reports a 10.00 discount and a final price of 0.
            totalDiscount = Math.Min(totalDiscount, lineTotal); // cap at line total

            response.LineResults.Add(new LineResultDto
            {
                ProductId = line.ProductId,
                ProductCode = line.ProductCode,
                ProductName = line.ProductName,
                Quantity = line.Quantity,
                BasePrice = line.BasePrice,
                TotalDiscountAmount = totalDiscount,
                FinalPrice = lineTotal - totalDiscount,
                DiscountPct = Pct(totalDiscount, lineTotal),
                Contributions = contributions,
            });
        }

        // Totals
        var subtotal = context.Lines.Sum(l => l.BasePrice * l.Quantity);
        // The ticket discount is the sum of the capped line discounts, so it can differ from the
        // TotalDiscount reported in BestOption.
        var totalDiscounts = response.LineResults.Sum(lr => lr.TotalDiscountAmount);
        response.Totals = new SimulationTotalsDto
        {
            Subtotal = subtotal,
            TotalDiscount = totalDiscounts,
            Total = subtotal - totalDiscounts,
            DiscountPct = Pct(totalDiscounts, subtotal),
        };

        // Metadata
        response.Metadata = new SimulationMetadataDto
        {
            PromotionsEvaluated = promotionsEvaluated,
            PromotionsApplied = bestOption.Benefits.Count,
            ProcessingTimeMs = processingTimeMs,
        };

        response.MatchedCustomerSegments = matchedSegments;
        response.MatchedDateTriggers = matchedDateTriggers;

        return response;
    }

    /// <summary>
    /// Percentage rounded half away from zero to two places; a base of zero or less gives 0.
    /// Example: 1 of 3 gives 33.33, and 1 of 800 gives 0.125, which rounds to 0.13.
    /// </summary>
    private static decimal Pct(decimal amount, decimal baseValue) =>
        baseValue > 0 ? Math.Round(amount / baseValue * 100, 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// The option's percentage and each benefit's are taken against the ticket subtotal, not
    /// against the affected lines. ComboTotal is set only when both unit count and unit price are
    /// present.
    /// </summary>
    private static BenefitOptionDto MapOption(OptimizedOption option, decimal ticketSubtotal) => new()
    {
        OptionType = option.OptionType,
        TotalDiscount = option.TotalDiscount,
        DiscountPct = Pct(option.TotalDiscount, ticketSubtotal),
        Benefits = option.Benefits.Select(b => new AppliedBenefitDto
        {
            PromotionId = b.PromotionId,
            PromotionCode = b.PromotionCode,
            PromotionName = b.PromotionName,
            PromotionType = b.PromotionType,
            Priority = b.Priority,
            IsExclusive = b.IsExclusive,
            TotalDiscount = b.TotalDiscount,
            DiscountPct = Pct(b.TotalDiscount, ticketSubtotal),
            ComboBarcode = b.ComboBarcode,
            ComboDisplayName = b.ComboDisplayName,
            ComboFixedPrice = b.ComboFixedPrice,
            ComboComponents = b.ComboComponents?.Select(c => new ComboComponentDto
            {
                ProductId = c.ProductId,
                RequiredQuantity = c.RequiredQuantity,
            }).ToList(),
            ComboUnitCount = b.ComboUnitCount,
            ComboUnitPrice = b.ComboUnitPrice,
            ComboTotal = b.ComboUnitCount.HasValue && b.ComboUnitPrice.HasValue
                ? b.ComboUnitCount.Value * b.ComboUnitPrice.Value : null,
            ComboConsolidatedProductIds = b.ComboComponents?.Select(c => c.ProductId).Distinct().ToList(),
            LineDiscounts = b.AffectedLines.Select(ld => new LineDiscountDto
            {
                ProductId = ld.ProductId,
                OriginalQuantity = ld.OriginalQuantity,
                AffectedQuantity = ld.AffectedQuantity,
                DiscountPerUnit = ld.DiscountPerUnit,
                TotalDiscount = ld.TotalDiscount,
                DiscountType = ld.DiscountType,
            }).ToList(),
        }).ToList(),
    };

    /// <summary>
    /// Exact, case-sensitive match on the four direct types; ClassifyType maps the same four to
    /// Direct.
    /// </summary>
    private static bool IsDirectType(string type) => type is
        "PERCENT_DISCOUNT" or "QUANTITY_OFFER" or "SCALE" or "COMBO";

    private enum BenefitCategory { Direct, Immediate, Deferred, LoyaltyAccrual }

    /// <summary>
    /// Case-sensitive like IsDirectType. Unknown types fall back to Direct and so go to the
    /// optimizer.
    /// </summary>
    private static BenefitCategory ClassifyType(string type) => type switch
    {
        "PERCENT_DISCOUNT" or "QUANTITY_OFFER" or "SCALE" or "COMBO" => BenefitCategory.Direct,
        "PURCHASE_REWARD" => BenefitCategory.Immediate,
        "COUPON_DISCOUNT" or "COUPON_RAFFLE" or "ACCUMULATION" => BenefitCategory.Deferred,
        "LOYALTY_MULTIPLIER" => BenefitCategory.LoyaltyAccrual,
        _ => BenefitCategory.Direct,
    };

    /// <summary>
    /// Checks against the event's occurrence in the transaction's year. DAY needs that exact date;
    /// WEEK allows three days either side; MONTH compares only month numbers; RANGE uses the
    /// promotion's days before and after, with a missing value counting as 0. Any other window type
    /// rejects.
    /// </summary>
    private static bool IsWithinDateWindow(DateOnly transactionDate, DateOnly eventDate, Promotion promo)
    {
        var eventThisYear = BuildEventThisYear(transactionDate.Year, eventDate);

        return promo.DateWindowType switch
        {
            "DAY" => transactionDate == eventThisYear,
            "WEEK" => IsWithinDayRange(transactionDate, eventThisYear, 3, 3),
            "MONTH" => transactionDate.Month == eventDate.Month,
            "RANGE" => IsWithinDayRange(transactionDate, eventThisYear,
                promo.DateWindowDaysBefore ?? 0,
                promo.DateWindowDaysAfter ?? 0),
            _ => false,
        };
    }

    /// <summary>
    /// Moves a 29 February event to 28 February in non-leap years so the DateOnly constructor does
    /// not throw. Example: an event on 2000-02-29 gives 2023-02-28 for 2023 and 2024-02-29 for
    /// 2024.
    /// </summary>
    private static DateOnly BuildEventThisYear(int year, DateOnly eventDate)
    {
        var day = eventDate.Day;
        if (eventDate.Month == 2 && day == 29 && !DateTime.IsLeapYear(year))
            day = 28;
        return new DateOnly(year, eventDate.Month, day);
    }

    /// <summary>
    /// Also tries the previous and next year's occurrence so that windows crossing New Year match.
    /// Example: event 30 December, transaction 2025-01-02, 3 days after: 2025-12-30 is far off, but
    /// 2024-12-30 gives diff 3, which matches.
    /// </summary>
    private static bool IsWithinDayRange(DateOnly tx, DateOnly eventThisYear, int daysBefore, int daysAfter)
    {
        foreach (var el in new[] { eventThisYear,
            BuildEventThisYear(eventThisYear.Year - 1, eventThisYear),
            BuildEventThisYear(eventThisYear.Year + 1, eventThisYear) })
        {
            var diff = tx.DayNumber - el.DayNumber;
            if (diff >= -daysBefore && diff <= daysAfter)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Carries what ResolveContextAsync gathered for both entry points. CustomerSegmentIds is null
    /// when no segments matched, and MatchedSegments is then empty.
    /// </summary>
    private sealed class ResolvedContext
    {
        public required TicketContext Context { get; init; }
        public required Dictionary<int, ResolvedPrice> ResolvedPrices { get; init; }
        public required List<MatchedCustomerSegmentDto> MatchedSegments { get; init; }
        public List<int>? CustomerSegmentIds { get; init; }
    }
}
