/*
 * Declares the local store behind offline sync. Products, taxes, units, customers and featured
 * products are kept as typed rows, along with the receipt config. Device config, payment catalog,
 * promotions, combos, customer forms, salespersons, assignments and card BINs are saved and read
 * back as JSON strings. The store also keeps the sync state of each collection and a paged sync
 * log.
 */
using System;
using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>Almacenamiento local del catálogo y del estado de sincronización.</summary>
public interface ICatalogStore
{
    /// <summary>
    /// Products are upserted and deactivated by id, while taxes and units are replaced as a whole
    /// set.
    /// </summary>
    void UpsertProducts(IReadOnlyCollection<CatalogProduct> products);

    void DeactivateProducts(IReadOnlyCollection<int> productIds);

    void ReplaceTaxes(IReadOnlyCollection<CatalogTax> taxes);

    void ReplaceUnits(IReadOnlyCollection<CatalogUnit> units);

    void ReplaceCustomers(
        IReadOnlyCollection<CatalogCustomer> customers,
        DateTime? keepLocalSeenAfterUtc = null);

    /// <summary>
    /// A single customer is upserted together with the time it was seen; RemoveLocalCustomer drops
    /// one by id.
    /// </summary>
    void UpsertLocalCustomer(CatalogCustomer customer, DateTime seenAtUtc);

    void RemoveLocalCustomer(int customerId);

    int ResetOperationPointScopedState();

    int CountCollection(string collection);

    void SaveReceiptConfig(AgentReceiptConfig config);

    AgentReceiptConfig GetReceiptConfig();

    void SaveDeviceConfig(string json);

    string GetDeviceConfig();

    void SavePaymentCatalog(string json);

    string GetPaymentCatalog();

    void SavePromotionsSnapshot(string json);

    void SaveCombosSnapshot(string json);

    void SaveCustomerFormCatalogSnapshot(string json);

    void SaveSalespersonsSnapshot(string json);

    string GetPromotionsSnapshot();

    string GetCombosSnapshot();

    string GetCustomerFormCatalogSnapshot();

    string GetSalespersonsSnapshot();

    void SaveAssignmentsSnapshot(string json);

    string GetAssignmentsSnapshot();

    void SaveCardBinsSnapshot(string json);

    string GetCardBinsSnapshot();

    IReadOnlyList<CatalogCustomer> SearchCustomers(string term, int limit);

    /// <summary>
    /// Paging uses limit plus an offset that defaults to 0, and onlyPrepared defaults to false.
    /// </summary>
    IReadOnlyList<CatalogProduct> SearchProducts(
        string term,
        int limit,
        int offset = 0,
        bool onlyPrepared = false);

    IReadOnlyList<CatalogProduct> GetProductsByIds(IReadOnlyCollection<int> productIds);

    /// <summary>
    /// Takes an ordered list, so the order of the ids is part of what gets replaced.
    /// </summary>
    void ReplaceFeaturedProducts(IReadOnlyList<int> orderedProductIds);

    IReadOnlyList<CatalogProduct> GetFeaturedProducts();

    CatalogSyncState GetSyncState(string collection);

    void SetSyncState(string collection, DateTime lastSyncAtUtc, string? cursor);

    void AppendSyncLog(
        string jobId,
        DateTime startedAtUtc,
        DateTime? finishedAtUtc,
        string result,
        int productsUpserted,
        int productsDeactivated,
        int taxesUpserted,
        int unitsUpserted,
        string? errorCode,
        string? errorMessage);

    /// <summary>
    /// Pages by limit and an optional long cursor, beforeId.
    /// </summary>
    SyncLogPage GetSyncLogPage(int limit, long? beforeId);
}
