using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Implementation of <see cref="ICustomerDrainClient"/>. POSTs a customer payload verbatim to
/// Management's <c>customers</c> endpoint and classifies the response into a
/// <see cref="CustomerDrainOutcome"/>.
///
/// <para>Auth: the device access token is sent as the Bearer token; tenant identity travels in
/// the always-present <c>X-Tenant</c> header.</para>
///
/// <para>Failure semantics:</para>
/// <list type="bullet">
///   <item>2xx → reply <c>customerId</c> from the envelope.</item>
///   <item>401 / 408 / 429 / 5xx / timeout / network → transient.</item>
///   <item>403 → forbidden.</item>
///   <item>Other 4xx → permanent (never auto-retried), EXCEPT a validation error naming the
///         TaxId property → <see cref="CustomerDrainOutcome.DuplicateDocument"/>.</item>
/// </list>
///
/// <para>Never logs the payload (customer PII). For every rejected response it captures a bounded,
/// secret/PII-free summary of the response error (the HTTP status plus any <c>errors[].message</c>
/// text) so an operator can see WHY the upload was rejected without guessing. The raw response
/// body is never returned — only that extracted, length-capped text.</para>
/// </summary>
public sealed class CustomerDrainClient : ICustomerDrainClient
{
    /// <summary>Named <see cref="IHttpClientFactory"/> client used for Management calls.</summary>
    public const string HttpClientName = "management-customer";

    /// <summary>
    /// This header carries the paired identity's CompanyId on every request.
    /// </summary>
    private const string TenantHeaderName = "X-Tenant";

    /// <summary>
    /// Hard cap on the captured <c>Detail</c>. Bounded so a huge repeated-error response cannot
    /// grow the local offline queue without bound; ~300 chars is plenty for the concatenated
    /// <c>errors[].message</c> text.
    /// </summary>
    internal const int MaxDetailLength = 300;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenService _deviceToken;
    private readonly IAgentIdentityStore _identity;
    private readonly OfflineSyncOptions _options;

    public CustomerDrainClient(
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

    public async Task<CustomerDrainResult> CreateAsync(
        string payloadJson, CancellationToken cancellationToken = default)
    {
        // A missing base URL is transient, so pending items stay queued until it is configured.
        if (string.IsNullOrWhiteSpace(_options.ManagementBaseUrl))
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure);

        var identity = _identity.GetIdentity();
        if (identity is null)
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure); // not yet paired

        // Everything inside ends as TransientFailure rather than throwing, including token
        // retrieval, DNS and timeout errors, and cancellation.
        try
        {
            using var request = await BuildRequestAsync(
                HttpMethod.Post, "customers", identity.CompanyId, cancellationToken);
            request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

            using var http = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await http.SendAsync(request, cancellationToken);
            // The body is read before the status check because both the success parse and the
            // rejection summary need it.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var id = ParseCustomerId(body);
                // A 2xx reply without a positive customerId is reported as transient. The item
                // therefore stays queued instead of being marked done with no server ID.
                return id is null
                    ? new CustomerDrainResult(CustomerDrainOutcome.TransientFailure)
                    : new CustomerDrainResult(CustomerDrainOutcome.Success, CustomerId: id);
            }

            var outcome = Classify(response.StatusCode, body);
            var detail = DescribeRejection(response.StatusCode, body);
            return new CustomerDrainResult(outcome, Detail: detail);
        }
        catch
        {
            // Network / DNS / timeout — treat as transient. Credential never logged.
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure);
        }
    }

    public async Task<CustomerDrainResult> UpdateContactAsync(
        int customerId, string payloadJson, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ManagementBaseUrl))
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure);

        var identity = _identity.GetIdentity();
        if (identity is null)
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure);

        try
        {
            using var request = await BuildRequestAsync(
                HttpMethod.Patch, $"customers/{customerId}/contact", identity.CompanyId, cancellationToken);
            request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

            using var http = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await http.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // The caller's own ID is echoed back, since the success body is never parsed.
                return new CustomerDrainResult(CustomerDrainOutcome.Success, CustomerId: customerId);
            }

            // The body is only read on failure, because a successful contact update needs nothing
            // from the reply.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var outcome = Classify(response.StatusCode, body);
            var detail = DescribeRejection(response.StatusCode, body);
            return new CustomerDrainResult(outcome, Detail: detail);
        }
        catch
        {
            return new CustomerDrainResult(CustomerDrainOutcome.TransientFailure);
        }
    }

    /// <summary>
    /// Case-insensitive binding lets the response's property names match the record's properties
    /// regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed record CustomerLookupItem(
        int CustomerId,
        string Code,
        string LegalName,
        string? TradeName,
        string PersonType,
        string? IdTypeCode,
        string? TaxId,
        int CustomerTypeId,
        bool IsDefault);

    public async Task<CatalogCustomer?> FindByDocumentAsync(
        string taxId, CancellationToken cancellationToken = default)
    {
        // A blank tax ID returns null without a network call.
        if (string.IsNullOrWhiteSpace(_options.CatalogBaseUrl) || string.IsNullOrWhiteSpace(taxId))
            return null;

        var identity = _identity.GetIdentity();
        if (identity is null)
            return null;

        try
        {
            var token = await _deviceToken.GetAccessTokenAsync(cancellationToken);
            var baseUri = EnsureTrailingSlash(_options.CatalogBaseUrl);
            var url = new Uri(new Uri(baseUri), "../customers?q=" + Uri.EscapeDataString(taxId));

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation(TenantHeaderName, identity.CompanyId.ToString());

            // This uses a different named client from HttpClientName, because the lookup goes to
            // the catalog base URL.
            using var http = _httpClientFactory.CreateClient("sales-catalog");
            using var response = await http.SendAsync(request, cancellationToken);

            // Any non-success status, like any exception below, yields null, the same as no match.
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var items = JsonSerializer.Deserialize<List<CustomerLookupItem>>(json, ResponseJsonOptions);
            if (items is null)
                return null;

            // The q search can return several rows, so only a non-default entry with a positive ID
            // and an exact tax ID is accepted. The tax ID comparison trims both sides and ignores
            // case, and the first such entry wins.
            var match = items.FirstOrDefault(c =>
                !c.IsDefault &&
                c.CustomerId > 0 &&
                string.Equals(c.TaxId?.Trim(), taxId.Trim(), StringComparison.OrdinalIgnoreCase));

            // Default entries were excluded above, so IsDefault is always false here. Non-nullable
            // strings can still arrive null from JSON, so null maps to empty.
            return match is null ? null : new CatalogCustomer(
                match.CustomerId,
                match.Code?.Trim() ?? string.Empty,
                match.LegalName?.Trim() ?? string.Empty,
                match.TradeName?.Trim(),
                match.PersonType?.Trim() ?? string.Empty,
                match.IdTypeCode?.Trim(),
                match.TaxId?.Trim(),
                match.CustomerTypeId,
                false);
        }
        catch
        {
            return null;
        }
    }

    private async Task<HttpRequestMessage> BuildRequestAsync(
        HttpMethod method, string relativePath, int companyId, CancellationToken cancellationToken)
    {
        var token = await _deviceToken.GetAccessTokenAsync(cancellationToken);
        var baseUri = EnsureTrailingSlash(_options.ManagementBaseUrl);
        var request = new HttpRequestMessage(method, new Uri(new Uri(baseUri), relativePath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation(TenantHeaderName, companyId.ToString());
        return request;
    }

    private static string EnsureTrailingSlash(string url) => url.EndsWith('/') ? url : url + "/";

    /// <summary>
    /// Pure classification seam (no HTTP), unit-testable. Maps a Management response to
    /// a <see cref="CustomerDrainOutcome"/>:
    /// <list type="bullet">
    ///   <item><c>401 / 408 / 429 / 5xx</c> → <see cref="CustomerDrainOutcome.TransientFailure"/>.</item>
    ///   <item><c>403</c> → <see cref="CustomerDrainOutcome.Forbidden"/>.</item>
    ///   <item>Other <c>4xx</c> → if the body names the TaxId property →
    ///         <see cref="CustomerDrainOutcome.DuplicateDocument"/>; otherwise
    ///         <see cref="CustomerDrainOutcome.PermanentFailure"/>.</item>
    ///   <item>Anything else → <see cref="CustomerDrainOutcome.TransientFailure"/>.</item>
    /// </list>
    /// </summary>
    internal static CustomerDrainOutcome Classify(System.Net.HttpStatusCode statusCode, string body)
    {
        var code = (int)statusCode;

        // This test must come before the generic 4xx branch, or an expired token (401) and
        // throttling (429) would be recorded as permanent and never retried.
        if (statusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.RequestTimeout
            or System.Net.HttpStatusCode.TooManyRequests
            || code >= 500)
            return CustomerDrainOutcome.TransientFailure;

        // This is checked before the 4xx branch so access denial is reported apart from other
        // permanent rejections.
        if (statusCode == System.Net.HttpStatusCode.Forbidden)
            return CustomerDrainOutcome.Forbidden;

        if (code >= 400 && code < 500)
        {
            return MentionsDuplicateTaxId(body)
                ? CustomerDrainOutcome.DuplicateDocument
                : CustomerDrainOutcome.PermanentFailure;
        }

        // Anything else (e.g. 3xx) is treated as transient.
        return CustomerDrainOutcome.TransientFailure;
    }

    /// <summary>
    /// Captures a bounded, secret/PII-free summary of a non-success response so an operator can
    /// see why an upload was rejected instead of guessing. Validation responses are JSON carrying
    /// <c>errors: [{ property, message }]</c>; this concatenates the HTTP status with each trimmed
    /// <c>errors[].message</c> and returns that — never the raw body, which may echo the payload.
    /// The result is hard-capped at <see cref="MaxDetailLength"/> so it is a bounded column. A body
    /// that is not JSON (or has no <c>errors[]</c>) yields just the status-code text.
    /// </summary>
    internal static string DescribeRejection(System.Net.HttpStatusCode statusCode, string body)
    {
        var status = $"HTTP {(int)statusCode}";

        var messages = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                // The ValueKind checks are needed here because TryGetProperty on a non-object
                // throws InvalidOperationException, which the JsonException catch below would not
                // handle.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("errors", out var errors)
                    && errors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var error in errors.EnumerateArray())
                    {
                        if (error.ValueKind == JsonValueKind.Object
                            && error.TryGetProperty("message", out var message)
                            && message.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(message.GetString()))
                        {
                            messages.Add(message.GetString()!.Trim());
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Not a JSON body — fall through to the status-code summary only.
            }
        }

        // For example, a 400 with two messages gives "HTTP 400 — Name is required; Email is
        // invalid", and a non-JSON 502 gives just "HTTP 502".
        var combined = messages.Count == 0 ? status : status + " — " + string.Join("; ", messages);
        // This keeps 299 characters plus the ellipsis, so the result never exceeds MaxDetailLength
        // (300).
        return combined.Length > MaxDetailLength ? combined[..(MaxDetailLength - 1)] + "…" : combined;
    }

    /// <summary>
    /// True when a Management validation error names the Tax ID — an <c>errors[]</c> entry whose
    /// <c>property</c> is <c>TaxId</c>.
    /// </summary>
    private static bool MentionsDuplicateTaxId(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var document = JsonDocument.Parse(body);
            // TryGetProperty throws on a non-object root or entry. The bare catch below turns that
            // into false.
            if (document.RootElement.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var error in errors.EnumerateArray())
                {
                    // Any errors[] entry whose property is TaxId, whatever its message, counts.
                    // The property name is matched case-insensitively.
                    if (error.TryGetProperty("property", out var property)
                        && property.ValueKind == JsonValueKind.String
                        && string.Equals(property.GetString(), "TaxId", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Not a JSON body we recognise — fall through to false.
        }

        return false;
    }

    /// <summary>Extracts a positive <c>customerId</c> from the create response envelope.</summary>
    internal static int? ParseCustomerId(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var document = JsonDocument.Parse(body);
            // TryGetInt32 throws if customerId is not a number, and a non-object root throws too.
            // Both fall to the catch and yield null. Zero and negative values also yield null.
            if (document.RootElement.TryGetProperty("customerId", out var id)
                && id.TryGetInt32(out var value)
                && value > 0)
            {
                return value;
            }
        }
        catch
        {
            // Unparseable — caller treats as transient.
        }

        return null;
    }
}
