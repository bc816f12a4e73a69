using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Sends cash-session openings and closes to the back office beside the sales endpoint
/// (<c>POST ../cash-sessions/open</c> → {cashSessionId}; <c>POST ../cash-sessions/{ref}/close</c>),
/// with the device token and X-Tenant, like <see cref="Sale.SaleDrainClient"/>. Never throws:
/// network failures, 401/403/408/429 and 5xx are transient, other 4xx permanent.
/// </summary>
public sealed class SessionDrainClient : ISessionDrainClient
{
    private const string TenantHeaderName = "X-Tenant";
    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;

    public SessionDrainClient(IHttpClientFactory httpClientFactory, IDeviceTokenService deviceToken, IAgentIdentityStore identity, IOptions<OfflineSyncOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _deviceToken = deviceToken;
        _identity = identity;
        _options = options.Value;
    }

    public async Task<SessionDrainResult> DrainOpenAsync(string openPayloadJson, CancellationToken cancellationToken = default)
    {
        var (result, body) = await SendAsync("../cash-sessions/open", openPayloadJson, cancellationToken);
        // Failures pass through unchanged. Only a 2xx body is parsed.
        if (result.Outcome != SessionDrainOutcome.Success)
            return result;
        try
        {
            var opened = JsonSerializer.Deserialize<OpenResponse>(body, ResponseJsonOptions);
            // A missing or zero cashSessionId counts as absent, as does a "null" body. An empty or
            // malformed body throws JsonException, which is caught below.
            if (opened is { CashSessionId: > 0 })
                return new SessionDrainResult(SessionDrainOutcome.Success, opened.CashSessionId);
        }
        catch (JsonException)
        {
        }

        // A 2xx without the session id cannot advance the queue: MarkOpenDrained needs it.
        return new SessionDrainResult(SessionDrainOutcome.TransientFailure, null, "Respuesta de apertura sin cashSessionId.");
    }

    public async Task<SessionDrainResult> DrainCloseAsync(Guid sessionClientReference, string closePayloadJson,
        CancellationToken cancellationToken = default)
    {
        // The close is addressed by the opening's client reference, not the close's.
        var (result, _) = await SendAsync($"../cash-sessions/{sessionClientReference}/close", closePayloadJson, cancellationToken);
        return result;
    }

    private async Task<(SessionDrainResult Result, string Body)> SendAsync(string relative, string payloadJson, CancellationToken cancellationToken)
    {
        var identity = _identity.GetIdentity();
        // A missing server URL or identity is transient, so queued items stay queued and are
        // retried later.
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl) || identity is null)
            return (new SessionDrainResult(SessionDrainOutcome.TransientFailure, null, "Sin servidor configurado o sin identidad."), "");

        try
        {
            var accessToken = await _deviceToken.GetAccessTokenAsync(cancellationToken);
            // The trailing slash makes "../" climb one segment from the base itself. For example,
            // base ".../api/sales/" resolves to ".../api/cash-sessions/open". Without the slash,
            // ".../api/sales" would resolve to ".../cash-sessions/open".
            var baseUri = _options.CatalogBaseUrl.EndsWith('/') ? _options.CatalogBaseUrl : _options.CatalogBaseUrl + "/";
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUri), relative))
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

            using var http = _httpClientFactory.CreateClient("sales-catalog");
            using var response = await http.SendAsync(request, cancellationToken);
            // The body is read before the status check so the open call can parse it on success.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
                return (new SessionDrainResult(SessionDrainOutcome.Success), body);

            var status = (int)response.StatusCode;
            // 401 and 403 count as transient, so a rejected credential leaves items queued instead
            // of dead-lettered.
            var transient = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
            var detail = $"HTTP {status}";
            // Only 4xx outside that list is permanent, e.g. 400, 404, 409, 422. 5xx and any other
            // non-2xx status are transient.
            return status is >= 400 and < 500 && !transient
                ? (new SessionDrainResult(SessionDrainOutcome.PermanentFailure, null, detail), body)
                : (new SessionDrainResult(SessionDrainOutcome.TransientFailure, null, detail), body);
        }
        catch (Exception ex)
        {
            return (new SessionDrainResult(SessionDrainOutcome.TransientFailure, null, ex.Message), "");
        }
    }

    private sealed record OpenResponse(long CashSessionId);
}
