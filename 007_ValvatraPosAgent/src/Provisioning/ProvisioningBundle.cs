namespace Valvatra.Pos.Agent.Provisioning;

/// <summary>
/// The server addresses a provisioning writes as the agent's settings override: the auth server
/// (<c>Endpoints:Base</c>), the sales-catalog API (<c>Agent:Sync:CatalogBaseUrl</c>) and the
/// management API (<c>Agent:Sync:ManagementBaseUrl</c>).
/// </summary>
public sealed record ProvisioningBundle(string AuthBaseUrl, string CatalogBaseUrl, string ManagementBaseUrl);
