using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>The result of one <see cref="ISaleDrainClient.DrainSaleAsync"/> call — the drain task branches on <see cref="Outcome"/> (drain-then-delete on <see cref="SaleDrainOutcome.Success"/>, quarantine on the two non-transient outcomes, leaving it queued on <see cref="SaleDrainOutcome.TransientFailure"/> to retry) and, on <see cref="SaleDrainOutcome.Success"/> only, renders+prints <see cref="LotDispatch"/> when it's non-null (design.md — "reuse the sales printing paths directly with the lot as the source", "every stock-changing operation prints its determined ticket"). A default <see cref="SaleDrainOutcome.Success"/> with a null <see cref="LotDispatch"/> (a sale with no lot-bearing items, or a legacy back-office response lacking the <c>lotDispatch</c> envelope) still drains+deletes — it just has nothing to print, the same as every forwarded sale before this change (requirement: "no lot-bearing dispatch to print → drain+delete, print nothing").</summary>
/// <param name="Outcome">How the drain attempt ended — the drain task maps this onto its queue transitions ("drain-then-delete on success, quarantine on the two non-transient outcomes, transient leaves a row queued to retry").</param>
/// <param name="LotDispatch">The back-office's report of the single dispatch it determined for the sale's lot-bearing items (grouped by supplier there, reusing option-1's "multiple dispatches → the back-office returns several, the POS prints the one matching the current link target" choice) — null on every non-<see cref="SaleDrainOutcome.Success"/> outcome (nothing was recorded) or when the sale carries no lot-bearing items / a non-lot-capable back-office.</param>
public sealed record SaleDrainResult(SaleDrainOutcome Outcome, LotDispatchDocument? LotDispatch = null);

/// <summary>Drains one queued POS sale body to the back-office over HTTP (design.md — "whenever the POS is online it drains the queue, each drained sale POSTed to the back-office"). Replaces the browser's <c>BackOfficeSaleForwarder</c> (deleted with this change) — the agent's own <see cref="HttpClient"/> call sends no <c>Origin</c> header, eliminating the browser CORS preflight the first pilot store hit on the same endpoint. The device-token Bearer auth (pilot-agent-enrollment's <see cref="IDeviceTokenService"/>) plus explicit <c>X-Tenant</c> header mirror what the POS Blazor UI's <c>TenantHeaderHandler</c> did for the very same <c>POST /api/sales</c> call before this change — the back-office endpoint itself is unchanged.</summary>
public sealed class SaleDrainClient : ISaleDrainClient
{
    private const string TenantHeaderName = "X-Tenant";

    /// <summary>Parses the back-office's <c>POST /api/sales</c> JSON response (COMMERCE_PLATFORM_CHANGELOG.md, 2026-08-02 — "the `POST /api/sales` JSON response gains a `lotDispatch` object alongside the existing `sale`") into the <see cref="LotDispatchDocument"/> the drain task's printing call site renders+prints (null when the response has no <c>lotDispatch</c>, or its <c>model</c> is itself null — the same value carried by <see cref="SaleDrainResult.LotDispatch"/> on a non-<see cref="SaleDrainOutcome.Success"/> or element-less response). Internal so a unit test can exercise the envelope contract — the camelCase <c>lotDispatch</c>/<c>contractVersion</c>/<c>documentType</c>/<c>model</c>/<c>options</c> shape the back-office's <c>SaleEndpoints</c> emits, roundtripping into the exact <see cref="LotDispatchDocument"/> value an equality comparison expects (requirement 3.1 — the fourth command, offline-capable like the pull, reusing the already-built lot ticket the same way the sale already returns the shared sale ticket since tenant-runtime-deployment's back-office refactor) — without a back-office-shaped JSON factory.</summary>
    internal static LotDispatchDocument? ParseLotDispatch(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var response = JsonSerializer.Deserialize<DrainSaleResponse>(json, ResponseJsonOptions);
            var envelope = response?.LotDispatch;
            if (envelope?.Model is null)
            {
                return null;
            }

            // A missing options object falls back to default render options, so the ticket still
            // prints when only a model is sent.
            return new LotDispatchDocument(envelope.Model, envelope.Options ?? new ReceiptRenderOptions());
        }
        catch
        {
            // A back-office response whose body isn't the expected JSON shape at all (a plain-text error body off a 200, an HTML page off a proxy error) — never a crash: treated the same as an element-less response, i.e. nothing to print for this drain.
            return null;
        }
    }

    /// <summary>The back-office's <c>POST /api/sales</c> JSON response envelope (COMMERCE_PLATFORM_CHANGELOG.md, 2026-08-02) — only the <c>lotDispatch</c> object is mapped here; the sibling <c>sale</c> object (a <c>SaleTicketModel</c>) is its own print concern for the online (non-drain) <c>POST /api/pos/sales</c> path and continues to flow through that existing route unchanged.</summary>
    internal sealed record DrainSaleResponse(LotDispatchEnvelope? LotDispatch);

    /// <summary>The back-office's <c>LotDispatchDocument</c> JSON envelope (<c>ContractVersion</c>/<c>DocumentType</c>/<c>Model</c>/<c>Options</c>) — a positional record the deserializer binds through its constructor.</summary>
    internal sealed record LotDispatchEnvelope(
        int ContractVersion,
        string DocumentType,
        LotDispatchReceiptModel Model,
        ReceiptRenderOptions Options);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;

    /// <summary>
    /// Case-insensitive matching lets the back-office's camelCase names (lotDispatch, model,
    /// options) bind to the PascalCase record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public SaleDrainClient(IHttpClientFactory httpClientFactory, IDeviceTokenService deviceToken, IAgentIdentityStore identity, IOptions<OfflineSyncOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _deviceToken = deviceToken;
        _identity = identity;
        _options = options.Value;
    }

    /// <summary>
    /// Never throws. Every path, including cancellation, ends in a SaleDrainResult. A cancelled
    /// call is caught below and reported as TransientFailure.
    /// </summary>
    public async Task<SaleDrainResult> DrainSaleAsync(string payloadJson, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl))
        {
            // Defensive only — kept so the client itself can't call a relative/empty URL when no catalog base URL is configured.
            return new SaleDrainResult(SaleDrainOutcome.TransientFailure);
        }

        var identity = _identity.GetIdentity();
        // With no identity there is no company id for the X-Tenant header, so the sale is left
        // queued rather than sent untenanted.
        if (identity is null)
        {
            return new SaleDrainResult(SaleDrainOutcome.TransientFailure);
        }

        try
        {
            var accessToken = await _deviceToken.GetAccessTokenAsync(cancellationToken);
            // The trailing slash makes the last segment count as a directory when "../sales" is
            // resolved. For example, "/api/catalog" becomes "/api/catalog/", and "../sales" then
            // resolves to "/api/sales". Without the slash it would resolve against "/api/" and
            // give "/sales".
            var baseUri = _options.CatalogBaseUrl.EndsWith('/') ? _options.CatalogBaseUrl : _options.CatalogBaseUrl + "/";
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUri), "../sales"))
            {
                Content = new StringContent(payloadJson, System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // Added without validation so the numeric company id is sent exactly as formatted.
            request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

            using var http = _httpClientFactory.CreateClient("sales-catalog");
            using var response = await http.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                // The body is read only on success. ParseLotDispatch returns null instead of
                // throwing, so a malformed body never turns a recorded sale into a failure.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return new SaleDrainResult(SaleDrainOutcome.Success, ParseLotDispatch(body));
            }

            var status = (int)response.StatusCode;
            // 401, 408 and 429 are 4xx codes but are kept transient, so the sale stays queued and
            // retries instead of being quarantined as a permanent failure.
            var transient = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
            // Forbidden is checked before the 4xx range test so it gets its own outcome; otherwise
            // it would fall into PermanentFailure.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new SaleDrainResult(SaleDrainOutcome.Forbidden);
            }

            // Every other 4xx means the back-office rejected this body, so retrying the same
            // payload cannot succeed.
            if (status is >= 400 and < 500 && !transient)
            {
                return new SaleDrainResult(SaleDrainOutcome.PermanentFailure);
            }

            // 5xx and any other non-success status not handled above land here and stay queued.
            return new SaleDrainResult(SaleDrainOutcome.TransientFailure);
        }
        catch
        {
            // Any failure to even reach the back-office (network down, DNS, timeout, device-token failure) — transient by definition, the row stays queued and retries on the next drain tick.
            return new SaleDrainResult(SaleDrainOutcome.TransientFailure);
        }
    }
}
