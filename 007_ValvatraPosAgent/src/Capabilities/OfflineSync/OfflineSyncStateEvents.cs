/*
 * Builds the "state-changed" events that the offline-sync capability publishes. Every factory tags
 * its payload with one of the Reasons strings, and only the credential and catalog variants carry
 * extra data. AgentReceiptConfig is the shape that SalesCatalogClient.GetReceiptConfigAsync
 * deserializes the receipt-config response into.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Email, website and SpecialContributorResolution are nullable, and only the last has a default,
/// so code that constructs it can leave that one out.
/// </summary>
public sealed record AgentReceiptConfig(
    string CompanyName,
    string CompanyTradeName,
    string CompanyTaxId,
    string CompanyAddress,
    string CompanyPhone,
    string? CompanyEmail,
    string? CompanyWebsite,
    string BranchName,
    int PaperWidthMm,
    string? SpecialContributorResolution = null);

public static class OfflineSyncStateEvents
{
    public const string EventName = "state-changed";

    /// <summary>
    /// The payload carries the credential state after IdentityEndpoint.MapCredentialAuthState
    /// converts it, not the raw state value.
    /// </summary>
    public static CapabilityEvent CredentialChanged(DeviceCredentialAuthState state) =>
        new("offline-sync", EventName, new { reason = Reasons.Credential, credential = Valvatra.Pos.Agent.Endpoints.IdentityEndpoint.MapCredentialAuthState(state) });

    /// <summary>
    /// The collection names are passed through unchanged, so listeners learn which catalog
    /// collections changed.
    /// </summary>
    public static CapabilityEvent CatalogChanged(IReadOnlyCollection<string> collections) =>
        new("offline-sync", EventName, new { reason = Reasons.Catalog, collections });

    public static CapabilityEvent ScopeChanged() =>
        new("offline-sync", EventName, new { reason = Reasons.Scope });

    public static CapabilityEvent FiscalLeaseChanged() =>
        new("offline-sync", EventName, new { reason = Reasons.FiscalLease });

    public static CapabilityEvent SessionChanged() =>
        new("offline-sync", EventName, new { reason = Reasons.Session });

    /// <summary>The reasons written by the factories above.</summary>
    public static class Reasons
    {
        public const string Credential = "credential";
        public const string Catalog = "catalog";
        public const string Scope = "scope";
        public const string FiscalLease = "fiscal-lease";
        public const string Session = "session";
    }
}
