using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// <see cref="ICardChargeReportClient"/> por HTTP. Mismas reglas que
/// <see cref="OfflineSaleUploadClient"/>: el token OAuth2 device_credentials y el header
/// de tenant — el endpoint es el de Catalog y se autentica igual que todo
/// <c>/api/v1/*</c>. Mensajes que dicen qué pasó y qué se puede hacer: un 401 no se
/// arregla igual que un 422, y quien lo lee no debería tener que adivinar cuál es.
/// </summary>
public sealed class CardChargeReportClient : ICardChargeReportClient
{
    private const string TenantHeaderName = "X-Tenant";
    /// <summary>
    /// Web defaults write the record's properties in camelCase.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;
    private readonly ILogger<CardChargeReportClient> _logger;

    public CardChargeReportClient(
        IHttpClientFactory httpClientFactory,
        IDeviceTokenService deviceToken,
        IAgentIdentityStore identity,
        IOptions<OfflineSyncOptions> options,
        ILogger<CardChargeReportClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _deviceToken = deviceToken;
        _identity = identity;
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> ReportAsync(CardChargeWithoutSaleReport report, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl))
        {
            return false; // sin endpoint no hay a quién informarle; queda pendiente
        }

        var identity = _identity.GetIdentity();
        if (identity is null)
        {
            return false; // sin identidad la petición se rechaza igual en Catalog
        }

        try
        {
            var accessToken = await _deviceToken.GetAccessTokenAsync(cancellationToken);
            var baseUri = _options.CatalogBaseUrl.EndsWith('/') ? _options.CatalogBaseUrl : _options.CatalogBaseUrl + "/";
            var uri = new Uri(new Uri(baseUri), "../card-charges/without-sale");

            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(report, JsonOptions),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // The tenant is the identity's CompanyId, so a report always goes under the device's
            // own tenant.
            request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

            using var http = _httpClientFactory.CreateClient("sales-catalog");
            using var response = await http.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // Any 2xx status ends the retry, not only 201.
                return true; // created o already-reported: ya quedó donde hacía falta
            }

            var code = (int)response.StatusCode;
            // This classification only changes the log text. Both kinds return false and the
            // report stays pending. 401, 408 and 429 count as transient because a fresh token, a
            // later attempt or waiting can succeed.
            var permanent = code is >= 400 and < 500
                and not (401 or 408 or 429); // un 4xx como tal no se resuelve reintentando igual
            _logger.LogWarning(
                "[POS] El reporte del cobro sin venta {Key} fue rechazado con {Code} ({Tipo}); queda pendiente y se reintenta. Un rechazo permanente no se resuelve solo: requiere revisión.",
                report.AgentChargeKey, code, permanent ? "permanente" : "transitorio");
            return false;
        }
        catch (Exception ex)
        {
            // Token, network and cancellation failures all end here and return false instead of
            // throwing, so the caller keeps the report pending.
            _logger.LogWarning(ex, "[POS] No se pudo reportar el cobro sin venta {Key}; queda pendiente.", report.AgentChargeKey);
            return false;
        }
    }
}
