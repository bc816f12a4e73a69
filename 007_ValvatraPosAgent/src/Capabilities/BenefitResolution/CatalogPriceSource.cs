using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Promotions.Engine;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Adaptador del puerto <c>IPriceSource</c> sobre los productos del catálogo local: el precio de la
/// unidad pedida en el ticket (o la unidad por defecto, o la primera). Productos que no están en
/// el catálogo, o sin unidades, no entran al resultado (el motor descarta esas líneas).
/// </summary>
public sealed class CatalogPriceSource : IPriceSource
{
    private readonly ICatalogStore _store;

    public CatalogPriceSource(ICatalogStore store)
    {
        _store = store;
    }

    public Task<Dictionary<int, ResolvedPrice>> ResolveAsync(
        int companyId,
        int operationPointId,
        int? customerId,
        int? customerTypeId,
        DateOnly transactionDate,
        IReadOnlyList<int> productIds,
        IReadOnlyDictionary<int, int>? uomByProduct = null,
        CancellationToken ct = default)
    {
        var prices = new Dictionary<int, ResolvedPrice>();
        foreach (var product in _store.GetProductsByIds(productIds))
        {
            int? requestedUom = uomByProduct is not null && uomByProduct.TryGetValue(product.ProductId, out var uom) ? uom : null;
            var unit = product.Units.FirstOrDefault(u => u.UnitId == requestedUom)
                ?? product.Units.FirstOrDefault(u => u.IsDefault)
                ?? product.Units.FirstOrDefault();
            if (unit is null)
            {
                continue;
            }

            prices[product.ProductId] = new ResolvedPrice
            {
                ProductId = product.ProductId,
                ProductCode = product.Sku,
                ProductName = product.Description,
                BasePrice = unit.UnitPrice,
                PriceSource = PriceSources.ProductSalePrice,
                AllowDiscount = product.AllowDiscount,
                CategoryId = product.CategoryId ?? 0,
                DepartmentId = product.DepartmentId ?? 0,
                DivisionId = product.DivisionId ?? 0,
                MerchandiseGroupId = product.MerchandiseGroupId ?? 0,
                BrandId = product.BrandId ?? 0,
                PrimarySupplierId = product.PrimarySupplierId ?? 0,
                SalesUomId = unit.UnitId,
            };
        }

        return Task.FromResult(prices);
    }
}
