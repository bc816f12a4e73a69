/*
 * Reads catalog data from the sales server. Products come one page at a time, filtered by an
 * optional modification time. Taxes, units, the customer subset, featured products and receipt
 * config come back typed, and the remaining collections come back as raw strings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public interface ISalesCatalogClient
{
    /// <summary>
    /// Each call returns one page, and the modification time is nullable.
    /// </summary>
    Task<CatalogDeltaResponse> GetProductsPageAsync(
        DateTime? modifiedSince,
        CancellationToken cancellationToken = default);

    Task<SyncDeltaResponse<CatalogTax>> GetTaxesAsync(CancellationToken cancellationToken = default);

    Task<SyncDeltaResponse<CatalogUnit>> GetUnitsAsync(CancellationToken cancellationToken = default);

    Task<System.Collections.Generic.List<CatalogProduct>> GetFeaturedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Combos, customer forms, salespersons, promotions, card BINs, device config, assignments and
    /// payment catalog all arrive as strings, matching the string-taking Save methods of
    /// ICatalogStore.
    /// </summary>
    Task<string> GetCombosRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetCustomerFormCatalogRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetSalespersonsRawAsync(CancellationToken cancellationToken = default);

    Task<SyncDeltaResponse<CatalogCustomer>> GetCustomerSubsetAsync(
        CancellationToken cancellationToken = default);

    Task<AgentReceiptConfig> GetReceiptConfigAsync(CancellationToken cancellationToken = default);

    Task<string> GetPromotionsRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetCardBinsRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetDeviceConfigRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetAssignmentsRawAsync(CancellationToken cancellationToken = default);

    Task<string> GetPaymentCatalogRawAsync(CancellationToken cancellationToken = default);
}
