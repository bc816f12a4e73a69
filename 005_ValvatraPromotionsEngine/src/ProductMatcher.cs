/*
 * Indexes a ticket's non-reward lines by product and six other ids so that promotion scopes and
 * exclusions can be turned into matching lines. The constructor fills every index in a single
 * pass. GetMatchedLines expands each exclusion and scope through GetLinesByScope, collecting
 * product ids. It then returns, in ticket order, the lines whose product is in scope and not
 * excluded. Exclusions are gathered before any scope is read, so an exclusion always beats a
 * scope.
 */
using Valvatra.Promotions.Engine.Model;

namespace Valvatra.Promotions.Engine;

public class ProductMatcher
{
    /// <summary>
    /// Each index maps an id to the ticket lines carrying that id, and every non-reward line is
    /// present in all seven indexes.
    /// </summary>
    private readonly Dictionary<int, List<TicketLine>> _byProduct;
    private readonly Dictionary<int, List<TicketLine>> _byCategory;
    private readonly Dictionary<int, List<TicketLine>> _byDepartment;
    private readonly Dictionary<int, List<TicketLine>> _byDivision;
    private readonly Dictionary<int, List<TicketLine>> _byMerchandiseGroup;
    private readonly Dictionary<int, List<TicketLine>> _byBrand;
    private readonly Dictionary<int, List<TicketLine>> _bySupplier;
    /// <summary>
    /// Reward lines are dropped at construction, so they never match a scope and never appear in
    /// any result.
    /// </summary>
    private readonly List<TicketLine> _allLines;

    public ProductMatcher(IReadOnlyList<TicketLine> lines)
    {
        _allLines = lines.Where(l => !l.IsRewardLine).ToList();

        _byProduct = new Dictionary<int, List<TicketLine>>();
        _byCategory = new Dictionary<int, List<TicketLine>>();
        _byDepartment = new Dictionary<int, List<TicketLine>>();
        _byDivision = new Dictionary<int, List<TicketLine>>();
        _byMerchandiseGroup = new Dictionary<int, List<TicketLine>>();
        _byBrand = new Dictionary<int, List<TicketLine>>();
        _bySupplier = new Dictionary<int, List<TicketLine>>();

        foreach (var line in _allLines)
        {
            AddToIndex(_byProduct, line.ProductId, line);
            AddToIndex(_byCategory, line.CategoryId, line);
            AddToIndex(_byDepartment, line.DepartmentId, line);
            AddToIndex(_byDivision, line.DivisionId, line);
            AddToIndex(_byMerchandiseGroup, line.MerchandiseGroupId, line);
            AddToIndex(_byBrand, line.BrandId, line);
            AddToIndex(_bySupplier, line.PrimarySupplierId, line);
        }
    }

    /// <summary>
    /// The list is created the first time a key is seen, and lines sharing a key are appended in
    /// ticket order.
    /// </summary>
    private static void AddToIndex(Dictionary<int, List<TicketLine>> index, int key, TicketLine line)
    {
        if (!index.TryGetValue(key, out var list))
        {
            list = new List<TicketLine>();
            index[key] = list;
        }
        list.Add(line);
    }

    /// <summary>
    /// With requireAllowDiscount left at true, lines whose AllowDiscount is false are filtered out.
    /// Passing false keeps them.
    /// </summary>
    public List<TicketLine> GetMatchedLines(Valvatra.Promotions.Engine.Model.Promotion promotion, bool requireAllowDiscount = true)
    {
        var matched = new HashSet<int>();
        // Exclusion works on product id, not on individual lines. Example: a BRAND exclusion
        // covering product 12 removes product 12 even when a PRODUCT scope names it directly.
        var excludedProductIds = new HashSet<int>();

        foreach (var exclusion in promotion.Exclusions)
        {
            var lines = GetLinesByScope(exclusion.ExclusionType, exclusion.ExclusionEntityId);
            foreach (var line in lines)
                excludedProductIds.Add(line.ProductId);
        }

        foreach (var scope in promotion.Scopes)
        {
            var lines = GetLinesByScope(scope.ScopeType, scope.ScopeEntityId);
            foreach (var line in lines)
            {
                if (!excludedProductIds.Contains(line.ProductId))
                    matched.Add(line.ProductId);
            }
        }

        // Filtering _allLines instead of combining the per-scope lists returns each line once and
        // in ticket order when several scopes overlap. Every line of a matched product is
        // included.
        return _allLines
            .Where(l => matched.Contains(l.ProductId))
            .Where(l => !requireAllowDiscount || l.AllowDiscount)
            .ToList();
    }

    /// <summary>
    /// The scope type is compared in upper invariant case. ALL and MIX return every non-reward line
    /// and ignore entityId, so an ALL exclusion removes everything. Other keyed types need a
    /// non-null entityId that exists in their index. A missing id, like an unknown type, yields an
    /// empty list.
    /// </summary>
    private IEnumerable<TicketLine> GetLinesByScope(string scopeType, int? entityId)
    {
        return scopeType.ToUpperInvariant() switch
        {
            "ALL" => _allLines,
            "PRODUCT" when entityId != null && _byProduct.TryGetValue(entityId.Value, out var p) => p,
            "CATEGORY" when entityId != null && _byCategory.TryGetValue(entityId.Value, out var c) => c,
            "DEPARTMENT" when entityId != null && _byDepartment.TryGetValue(entityId.Value, out var d) => d,
            "DIVISION" when entityId != null && _byDivision.TryGetValue(entityId.Value, out var dv) => dv,
            "MERCHANDISE_GROUP" when entityId != null && _byMerchandiseGroup.TryGetValue(entityId.Value, out var mg) => mg,
            "BRAND" when entityId != null && _byBrand.TryGetValue(entityId.Value, out var b) => b,
            "SUPPLIER" when entityId != null && _bySupplier.TryGetValue(entityId.Value, out var s) => s,
            "MIX" => _allLines,
            _ => new List<TicketLine>()
        };
    }
}
