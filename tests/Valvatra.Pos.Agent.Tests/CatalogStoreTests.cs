using Valvatra.Pos.Agent.Capabilities.OfflineSync;

namespace Valvatra.Pos.Agent.Tests;

/// <summary>The catalog store's paging and customer retention, and the readiness rules, on a fresh database.</summary>
public class CatalogStoreTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static SqliteCatalogStore NewStore() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("catalog-test-").FullName, "agent.db"), new DeviceConfigProtector());

    private static CatalogProduct Product(int id, string description, bool kit = false) =>
        new(id, $"SKU-{id}", description, 1, 15, false, true, Now, null, null, null, null, null, null, null, null, null, null,
            [new CatalogProductUnit(1, "UND", "Unidad", 1m, true)], EsPreparadoKit: kit);

    [Fact]
    public void Product_search_pages_by_description_without_deactivated_ones()
    {
        var store = NewStore();
        store.UpsertProducts([Product(1, "Cafe b"), Product(2, "Cafe a"), Product(3, "Cafe c", kit: true), Product(4, "Te")]);
        store.DeactivateProducts([1]);

        Assert.Equal([2, 3], store.SearchProducts("cafe", 5).Select(p => p.ProductId));
        Assert.Equal([3], store.SearchProducts("CAFE", 1, offset: 1).Select(p => p.ProductId));
        Assert.Equal([3], store.SearchProducts("", 5, onlyPrepared: true).Select(p => p.ProductId));
        Assert.False(store.GetProductsByIds([1]).Single().IsActive);
    }

    [Fact]
    public void Search_folds_accented_letters_of_either_case_on_both_sides()
    {
        var store = NewStore();
        store.UpsertProducts([Product(1, "CAFÉ ÑANDÚ ORGÁNICO 500 g"), Product(2, "Cafe molido")]);
        store.ReplaceCustomers([new CatalogCustomer(7, "C7", "JOSÉ MUÑOZ PEÑA", null, "N", "05", "T7", 1, false)]);

        Assert.Equal([1], store.SearchProducts("café", 5).Select(p => p.ProductId));
        Assert.Equal([1], store.SearchProducts("CAFÉ ÑANDÚ ORGÁNICO 500 g", 5).Select(p => p.ProductId));
        Assert.Equal([7], store.SearchCustomers("muñoz", 5).Select(c => c.CustomerId));
    }

    [Fact]
    public void Sync_log_pages_newest_first_with_a_cursor_until_the_last_page()
    {
        var store = NewStore();
        for (var i = 1; i <= 5; i++) store.AppendSyncLog($"job-{i}", Now, Now, SyncLogResults.Succeeded, i, 0, 0, 0, null, null);

        var first = store.GetSyncLogPage(2, null);
        Assert.Equal(["job-5", "job-4"], first.Entries.Select(e => e.JobId));
        var second = store.GetSyncLogPage(2, first.NextCursor);
        Assert.Equal(["job-3", "job-2"], second.Entries.Select(e => e.JobId));
        var last = store.GetSyncLogPage(2, second.NextCursor);
        Assert.Equal(["job-1"], last.Entries.Select(e => e.JobId));
        Assert.Null(last.NextCursor);
    }

    [Fact]
    public void Replacing_customers_keeps_recently_remembered_ones_and_prunes_old_ones()
    {
        var store = NewStore();
        CatalogCustomer Customer(int id, string name) => new(id, $"C{id}", name, null, "N", "05", $"T{id}", 1, false);
        store.UpsertLocalCustomer(Customer(10, "Reciente"), Now.AddDays(-1));
        store.UpsertLocalCustomer(Customer(11, "Antiguo"), Now.AddDays(-100));
        store.ReplaceCustomers([Customer(1, "Servidor")]);
        store.ReplaceCustomers([Customer(2, "Nuevo")], keepLocalSeenAfterUtc: Now.AddDays(-90));

        Assert.Equal([2, 10], store.SearchCustomers("", 10).Select(c => c.CustomerId).Order());
    }

    [Fact]
    public void Scope_reset_clears_the_catalog_and_its_sync_state_but_not_the_scope()
    {
        var store = NewStore();
        store.UpsertProducts([Product(1, "Cafe")]);
        store.SaveCombosSnapshot("[]");
        store.SetSyncState("products", Now, "cursor");
        store.SetSyncState("catalog-scope", Now, "7:701");

        Assert.Equal(3, store.ResetOperationPointScopedState());
        Assert.Empty(store.GetProductsByIds([1]));
        Assert.Null(store.GetCombosSnapshot());
        Assert.Null(store.GetSyncState("products"));
        Assert.Equal("7:701", store.GetSyncState("catalog-scope").Cursor);
    }

    [Fact]
    public void Readiness_needs_every_critical_collection_within_its_block_window_and_a_fiscal_lease()
    {
        var store = NewStore();
        var options = new OfflineSyncOptions();
        Assert.Equal("Provisioning", ReadinessCalculator.Compute(store, options, Now, 5).Level);

        foreach (var name in ReadinessCalculator.CriticalCollections) store.SetSyncState(name, Now.AddHours(-1), null);
        var (collections, lease, level) = ReadinessCalculator.Compute(store, options, Now, 5);
        Assert.Equal("Ready", level);
        Assert.True(collections.Single(c => c.Collection == "products").IsStale);
        Assert.True(collections.Single(c => c.Collection == "promotions").IsStale);
        Assert.False(lease.BlocksReadiness);

        Assert.Equal("Provisioning", ReadinessCalculator.Compute(store, options, Now, 0).Level);
        Assert.Equal("Provisioning", ReadinessCalculator.Compute(store, options, Now.AddHours(48), 5).Level);
        options.Taxes.BlockAfterSeconds = options.Taxes.MaxStaleSeconds;
        Assert.Equal("Provisioning", ReadinessCalculator.Compute(store, options, Now, 5).Level);
    }
}
