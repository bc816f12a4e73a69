/*
 * Reserves a block of fiscal document numbers for this device from the backend and returns the
 * reserved range with the fields needed to build document numbers, or null on any failure.
 * ReserveAsync needs a configured catalog base URL and a stored agent identity. It then gets a
 * device bearer token and posts the requested count as JSON, with the company id in a tenant
 * header. All exceptions are swallowed into null, so callers must treat null as "no block
 * available".
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Deserialized from the reservation response; BlockStart and BlockEnd bound the reserved number
/// range.
/// </summary>
public sealed record FiscalBlockResponse(
    string TransactionTypeCode,
    string Establishment,
    string EmissionPoint,
    int BlockStart,
    int BlockEnd,
    string Ruc,
    string Ambiente,
    string CodigoNumerico,
    string TipoEmision,
    string CodDoc,
    string? AccessKeySource = null);

public sealed class FiscalBlockClient : IFiscalBlockClient
{
    public FiscalBlockClient(
        IHttpClientFactory httpClientFactory,
        IDeviceTokenService deviceToken,
        IAgentIdentityStore identity,
        IOptions<OfflineSyncOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _deviceToken = deviceToken;
        _identity = identity;
        _options = options.Value;
    }

    public async Task<FiscalBlockResponse?> ReserveAsync(int count, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl)) return null;
        var identity = _identity.GetIdentity();
        if (identity is null) return null;

        try
        {
            var token = await _deviceToken.GetAccessTokenAsync(cancellationToken);
            var baseUrl = _options.CatalogBaseUrl.EndsWith('/') ? _options.CatalogBaseUrl : _options.CatalogBaseUrl + "/";
            var payload = JsonSerializer.Serialize(new { count }, JsonOptions);

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), "../device/reserve-fiscal-block"));
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

            using var http = _httpClientFactory.CreateClient("sales-catalog");
            using var response = await http.SendAsync(request, cancellationToken);
            // A non-success status becomes null rather than an exception, matching the catch
            // below.
            if (!response.IsSuccessStatusCode) return null;

            return await response.Content.ReadFromJsonAsync<FiscalBlockResponse>(JsonOptions, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private const string TenantHeaderName = "X-Tenant";
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively, so the body
    /// is {"count": n}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;
}
