using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Canjea la credencial local por un token del dispositivo (offline-sync §5.2). Vive en NAD:
/// llama a iam-auth (<c>oauth/device-token</c>), nunca a iam. Cachea el token hasta casi su
/// vencimiento y expone los claims de ámbito desde la respuesta del propio iam-auth. Sin
/// reintentos ni backoff: transitorio o 429 falla la operación y lo cubre el scheduler del
/// refresh maestro (§5.4/§5.6).
/// </summary>
public sealed class DeviceTokenService : IDeviceTokenService, IDeviceScopeSource, IDisposable
{
    public const string HttpClientName = "device-token-auth";

    // Margen que se le resta al vencimiento para renovar antes de que el token expire.
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(60);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAgentIdentityStore _identity;
    private readonly TimeProvider _clock;
    private readonly IDeviceCredentialStatus _credentialStatus;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceTokenService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _token;
    private DateTimeOffset _expiresAt;
    private DeviceScope? _scope;

    public DeviceTokenService(
        IHttpClientFactory httpClientFactory,
        IAgentIdentityStore identity,
        TimeProvider clock,
        IDeviceCredentialStatus credentialStatus,
        Microsoft.Extensions.Logging.ILogger<DeviceTokenService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _identity = identity;
        _clock = clock;
        _credentialStatus = credentialStatus;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // This fast path reads the cache without the gate, so a valid token is returned without
        // waiting for a redeem that is in progress.
        if (IsCached())
        {
            return _token!;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Dos llamadas concurrentes no redimen dos veces: la segunda reusa el cache.
            if (IsCached())
            {
                return _token!;
            }

            var (token, expiresIn, scope) = await RedeemAsync(cancellationToken);
            _token = token;
            // Expiry is computed from the local clock at receipt. For example, expires_in 300 at
            // 10:00:00 gives 10:05:00, and with the 60 s margin the token is renewed from
            // 10:04:00.
            _expiresAt = _clock.GetUtcNow().AddSeconds(expiresIn);
            // The scope is replaced on every redeem, so a response without company or operation
            // point clears any earlier scope to null.
            _scope = scope;
            return _token;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async System.Threading.Tasks.Task<DeviceScope?> GetCurrentScopeAsync(CancellationToken cancellationToken = default)
    {
        // Asegura token vigente (y ámbito) antes de exponerlos.
        await GetAccessTokenAsync(cancellationToken);
        // This can be null if the last token response carried no valid company and operation
        // point, even though a token was obtained.
        return _scope;
    }

    /// <summary>
    /// A token that expires within ExpiryMargin counts as expired, so callers never receive one
    /// that is about to lapse.
    /// </summary>
    private bool IsCached() => _token is not null && _expiresAt - ExpiryMargin > _clock.GetUtcNow();

    private async System.Threading.Tasks.Task<(string Token, int ExpiresIn, DeviceScope? Scope)> RedeemAsync(CancellationToken cancellationToken)
    {
        // These checks throw before any HTTP call, and they leave the credential status unchanged.
        if (!_identity.IsEnrolled)
        {
            throw new InvalidOperationException("device-token: el agente no está enrolado (sin identidad/credencial).");
        }

        var identity = _identity.GetIdentity()
            ?? throw new InvalidOperationException("device-token: identidad ausente.");
        var credential = _identity.GetCredentialSecret()
            ?? throw new InvalidOperationException("device-token: credencial ausente.");

        using var http = _httpClientFactory.CreateClient(HttpClientName);
        var response = await http.PostAsJsonAsync("oauth/device-token", new
        {
            cash_register_id = identity.CashRegisterId,
            credential,
        }, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("device-token: iam-auth respondió {Status} al canjear la credencial", (int)response.StatusCode);

            // 401 = credencial inválida/revocada/reemplazada/rechazada. Solo esto prende
            // «credencial rechazada»; 429 y 5xx son transitorios y no la tocan.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _credentialStatus.MarkRejected();
            }

            throw new HttpRequestException($"device-token: canje rechazado ({(int)response.StatusCode}).");
        }

        var body = await response.Content.ReadFromJsonAsync<DeviceTokenResponse>(cancellationToken);
        // A 2xx response with an empty token or a non-positive expiry is treated as a failure and
        // does not mark the credential Ok.
        if (body is null || string.IsNullOrWhiteSpace(body.AccessToken) || body.ExpiresIn <= 0)
        {
            throw new HttpRequestException("device-token: respuesta de iam-auth inválida.");
        }

        // El canje de la credencial salió bien: el estado es concluyente, se publica la transición.
        _credentialStatus.MarkOk();
        _logger.LogInformation("device-token: token del dispositivo renovado (vence en {ExpiresIn}s)", body.ExpiresIn);
        // Both ids must be positive; the record defaults to 0 when the fields are absent, which
        // yields no scope.
        var scope = body.CompanyId > 0 && body.OperationPointId > 0
            ? new DeviceScope(body.CompanyId, body.OperationPointId)
            : null;
        return (body.AccessToken, body.ExpiresIn, scope);
    }

    public void Dispose() => _gate.Dispose();

    private sealed record DeviceTokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("company_id")] int CompanyId = 0,
        [property: JsonPropertyName("operation_point_id")] long OperationPointId = 0);
}

public sealed record DeviceScope(int CompanyId, long OperationPointId);
