/*
 * Holds the error.code strings returned by the offline-sync endpoints, each prefixed with
 * "offline-sync.".
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Códigos de <c>error.code</c> de los endpoints de sync-offline.
/// </summary>
public static class OfflineSyncErrors
{
    public const string InvalidRequest = "offline-sync.invalid_request";
    public const string SyncFailed = "offline-sync.sync_failed";
    public const string JobNotFound = "offline-sync.job_not_found";
    /// <summary>
    /// The NotSynced codes cover device config, payment catalog, combos, customer forms,
    /// salespersons and assignments; there is none for promotions or card BINs.
    /// </summary>
    public const string DeviceConfigNotSynced = "offline-sync.device_config_not_synced";
    public const string PaymentCatalogNotSynced = "offline-sync.payment_catalog_not_synced";
    public const string CombosNotSynced = "offline-sync.combos_not_synced";
    public const string CustomerFormCatalogNotSynced = "offline-sync.customer_form_catalog_not_synced";
    public const string SalespersonsNotSynced = "offline-sync.salespersons_not_synced";
    public const string AssignmentsNotSynced = "offline-sync.assignments_not_synced";
}
