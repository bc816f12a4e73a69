/*
 * Fetches the offline catalog from sales-api for the offline-sync capability. Each request goes
 * through SendGetAsync, which resolves the path against CatalogBaseUrl, adds the device bearer
 * token and the enrolled company id, and throws on a non-success status. Typed endpoints
 * deserialize through GetAsync. Raw endpoints return the body text only after checking its shape
 * (a required array property, a root array, or a non-blank body), so callers can store it without
 * parsing it again. The payment catalog merges six section responses into one object, and combos
 * are filtered before they are returned.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public sealed class SalesCatalogClient : ISalesCatalogClient
{
    /// <summary>
    /// This name is passed to IHttpClientFactory.CreateClient, so any configuration registered
    /// under it applies to every request made here.
    /// </summary>
    public const string HttpClientName = "sales-catalog";
    private const string TenantHeaderName = "X-Tenant";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;

    public SalesCatalogClient(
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

    public async Task<CatalogDeltaResponse> GetProductsPageAsync(DateTime? modifiedSince, CancellationToken cancellationToken = default)
    {
        // The round-trip "O" format contains ':' characters, so the timestamp is escaped for the
        // query string. Without a timestamp, the plain "products" path is requested.
        var path = modifiedSince.HasValue
            ? $"products?modifiedSince={Uri.EscapeDataString(modifiedSince.Value.ToString("O"))}"
            : "products";

        return await GetAsync<CatalogDeltaResponse>(path, cancellationToken);
    }

    public Task<SyncDeltaResponse<CatalogTax>> GetTaxesAsync(CancellationToken cancellationToken = default) =>
        GetAsync<SyncDeltaResponse<CatalogTax>>("taxes", cancellationToken);

    public Task<SyncDeltaResponse<CatalogUnit>> GetUnitsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<SyncDeltaResponse<CatalogUnit>>("units", cancellationToken);

    public async Task<string> GetCombosRawAsync(CancellationToken cancellationToken = default)
    {
        var raw = await GetValidatedRawArrayAsync("combos", cancellationToken);
        return ExcludePaymentConditionedCombos(raw);
    }

    // El motor offline no aplica condiciones de pago. Los combos con paymentConditions o
    // hasUsageLimit quedan EXCLUIDOS del catálogo en disco: se activarían sin la condición.
    internal static string ExcludePaymentConditionedCombos(string rawArray)
    {
        // A body that is valid JSON but not an array is returned unchanged. Malformed JSON makes
        // Parse throw.
        if (JsonNode.Parse(rawArray) is not JsonArray array)
        {
            return rawArray;
        }

        // Matches are collected into a list first because removing nodes while enumerating the
        // array would break the enumeration. A hasUsageLimit value that is not a JSON boolean
        // makes GetValue throw.
        var conditioned = array
            .Where(c => (c?["paymentConditions"] as JsonArray)?.Count > 0
                        || c?["hasUsageLimit"]?.GetValue<bool>() == true)
            .ToList();
        if (conditioned.Count == 0)
        {
            // When nothing matches, the original text is returned as-is, keeping its formatting.
            return rawArray;
        }

        foreach (var node in conditioned)
        {
            array.Remove(node);
        }
        // The result is re-serialized in compact form.
        return array.ToJsonString();
    }

    public Task<string> GetCustomerFormCatalogRawAsync(CancellationToken cancellationToken = default) =>
        GetValidatedRawAsync("customer-form", "identificationTypes", cancellationToken);

    public Task<string> GetSalespersonsRawAsync(CancellationToken cancellationToken = default) =>
        GetValidatedRawAsync("salespersons", "upserts", cancellationToken);

    /// <summary>
    /// GET a sales-api que debe ser un array JSON. Una respuesta sin este contrato falla
    /// antes de devolver el body.
    /// </summary>
    private async Task<string> GetValidatedRawArrayAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await SendGetAsync(path, cancellationToken);
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // A malformed body throws JsonException here, not the HttpRequestException used for
        // contract failures.
        using var doc = JsonDocument.Parse(raw);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new HttpRequestException($"Respuesta que no es un array de sales-api para '{path}'.");
        }
        return raw;
    }

    public Task<List<CatalogProduct>> GetFeaturedAsync(CancellationToken cancellationToken = default) =>
        GetAsync<List<CatalogProduct>>("featured", cancellationToken);

    public Task<SyncDeltaResponse<CatalogCustomer>> GetCustomerSubsetAsync(CancellationToken cancellationToken = default) =>
        GetAsync<SyncDeltaResponse<CatalogCustomer>>("../customers/sync", cancellationToken);

    public Task<AgentReceiptConfig> GetReceiptConfigAsync(CancellationToken cancellationToken = default) =>
        GetAsync<AgentReceiptConfig>("receipt-config", cancellationToken);

    public async Task<string> GetPromotionsRawAsync(CancellationToken cancellationToken = default)
    {
        return await GetValidatedRawAsync("promotions", "promotions", cancellationToken);
    }

    public async Task<string> GetCardBinsRawAsync(CancellationToken cancellationToken = default)
    {
        return await GetValidatedRawAsync("card-bins", "cardBins", cancellationToken);
    }

    // GET a sales-api validando el CONTRATO de la respuesta ANTES de devolver el body: el
    // caller lo persiste SIN re-parsear. Una respuesta sin el array obligatorio falla con el
    // mensaje de contrato en el caller.
    private async Task<string> GetValidatedRawAsync(string path, string requiredArrayProperty, CancellationToken cancellationToken)
    {
        using var response = await SendGetAsync(path, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(raw);
        // The property is only probed for presence and kind. The raw text is returned intact.
        if (!doc.RootElement.TryGetProperty(requiredArrayProperty, out var probe) ||
            probe.ValueKind != JsonValueKind.Array)
        {
            throw new HttpRequestException($"Respuesta sin '{requiredArrayProperty}' de sales-api para '{path}'.");
        }
        return raw;
    }

    public async Task<string> GetDeviceConfigRawAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendGetAsync("../device/config", cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // Device config and assignments are checked only for a non-blank body and are never
        // parsed.
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new HttpRequestException("Respuesta vacía de sales-api para '../device/config'.");
        }
        return raw;
    }

    public async Task<string> GetAssignmentsRawAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendGetAsync("../device/assignments", cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new HttpRequestException("Respuesta vacía de sales-api para '../device/assignments'.");
        }
        return raw;
    }

    /// <summary>
    /// Pairs each output property name with its request path. This order sets both the request
    /// order and the property order in the merged object.
    /// </summary>
    private static readonly (string Property, string Path)[] PaymentCatalogSections =
    [
        ("paymentMethods", "payment-methods"),
        ("transactionTypes", "transaction-types"),
        ("transactionTypePaymentMethods", "transaction-type-payment-methods"),
        ("cardBrands", "card-brands"),
        ("banks", "banks"),
        ("deferredPlans", "deferred-plans"),
    ];

    public async Task<string> GetPaymentCatalogRawAsync(CancellationToken cancellationToken = default)
    {
        // Sections are fetched one after another. The first failure throws, and the partly written
        // buffer is discarded.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var (property, path) in PaymentCatalogSections)
            {
                using var response = await SendGetAsync(path, cancellationToken);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("upserts", out var upserts) || upserts.ValueKind != JsonValueKind.Array)
                {
                    throw new HttpRequestException($"Respuesta sin 'upserts' de sales-api para '{path}' (catálogo de pago).");
                }

                writer.WritePropertyName(property);
                // Copies only the upserts array into the merged output, for example
                // {"paymentMethods":[...],"transactionTypes":[...],...}.
                upserts.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // The writer's using block closes before ToArray, so its buffered bytes are flushed into
        // the stream first.
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
    }

    private async Task<T> GetAsync<T>(string relativePath, CancellationToken cancellationToken)
    {
        using var response = await SendGetAsync(relativePath, cancellationToken);
        // A body of JSON null deserializes to null and becomes an HttpRequestException. Malformed
        // JSON throws JsonException instead.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
               ?? throw new HttpRequestException($"Respuesta vacía o ilegible de sales-api para '{relativePath}'.");
    }

    private async Task<HttpResponseMessage> SendGetAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Missing configuration is reported before any token request or network call.
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl))
        {
            throw new InvalidOperationException("Agent:Sync:CatalogBaseUrl no está configurado.");
        }

        // Identidad de ENROLAMIENTO (no la de la sesión): aporta el claim empresa.
        var identity = _identity.GetIdentity()
            ?? throw new InvalidOperationException("sync: el agente no tiene identidad (no enrolado).");

        // A token is requested from the device token service for every single request.
        var token = await _deviceToken.GetAccessTokenAsync(cancellationToken);
        // The trailing slash matters for relative resolution. The base path "/a/catalog" plus
        // "taxes" resolves to "/a/taxes", but "/a/catalog/" gives "/a/catalog/taxes", and
        // "../customers/sync" then resolves to "/a/customers/sync".
        var baseUrl = _options.CatalogBaseUrl.EndsWith('/') ? _options.CatalogBaseUrl : _options.CatalogBaseUrl + "/";
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), relativePath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The company id comes from the enrolment identity, not the session, and is added without
        // header validation.
        request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

        using var http = _httpClientFactory.CreateClient(HttpClientName);
        var response = await http.SendAsync(request, cancellationToken);
        // On failure the response is disposed before rethrowing because no caller will receive it.
        // On success, ownership passes to the caller, which disposes it through its using.
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }
        return response;
    }
}
