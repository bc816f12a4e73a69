using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Valvatra.Pos.Agent.Data;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// Implementación real del redimidor contra el servidor:
/// <c>POST {Endpoints:Base}/oauth/redeem-enrollment-headless</c> con el vale tal cual. El servidor valida que el vale sea
/// vigente (no vencido, <c>used_at</c> null — la autorización es del porteador), lo consume y devuelve la identidad fija
/// y el secreto. Ver pos::INV-POS-425 / INV-POS-428.
/// </summary>
public sealed class EnrollmentGrantRedeemer : IEnrollmentGrantRedeemer
{
    /// <summary>Acotado: no atar el hilo de asistencia ni a TCP silencioso ni a TCP que no escucha (timeout corto corta).</summary>
    public static readonly TimeSpan RedeemTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly ILogger<EnrollmentGrantRedeemer> _logger;

    public EnrollmentGrantRedeemer(HttpClient http, ILogger<EnrollmentGrantRedeemer> logger)
    {
        _http = http;  // Endpoints:Base ya viene como baseAddress (AgentHttpClient.BaseAddress).
        _logger = logger;
    }

    public async Task<RedeemResult> RedeemAsync(string grant, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try
        {
            // El vale se manda tal cual llego: el token viaja por el body, nunca por la URL.
            response = await _http.PostAsJsonAsync(
                "oauth/redeem-enrollment-headless",
                new { code = grant },
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure while sending maps to Unavailable so the caller retries. This includes
            // the HttpClient timeout and cancellation.
            _logger.LogError(ex, "enrollment-redeem: error contactando al servidor de enrollment");
            return new RedeemResult(RedeemOutcome.Unavailable);
        }

        if (!response.IsSuccessStatusCode)
        {
            // No se loggea el cuerpo: llegaria el secreto. De estado se aprende: 4xx permanente vs 5xx/red transitorio.
            _logger.LogWarning("enrollment-redeem: el servidor respondió {Status}", (int)response.StatusCode);
            // For example, 500, 503, 408 and 429 become Unavailable. Other codes such as 400, 401,
            // 404 or 409 become Failed, because retrying the same voucher cannot change them.
            var code = (int)response.StatusCode;
            var transient = code >= 500 || code is 408 or 429;
            return new RedeemResult(transient ? RedeemOutcome.Unavailable : RedeemOutcome.Failed);
        }

        HeadlessRedeemResponse? body;
        try
        {
            // A body the server did return but that cannot be parsed is Failed, not Unavailable,
            // since the server did answer.
            body = await response.Content.ReadFromJsonAsync<HeadlessRedeemResponse>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "enrollment-redeem: respuesta del servidor ilegible");
            return new RedeemResult(RedeemOutcome.Failed);
        }

        // A JSON null body or a blank secret is Failed, so Ok is never returned without a
        // credential. The identity ids are not checked here; the caller compares them with the
        // stored identity.
        if (body is null || string.IsNullOrWhiteSpace(body.Secret))
        {
            return new RedeemResult(RedeemOutcome.Failed);
        }

        // Argument order follows the AgentIdentity constructor: company, facility, operation
        // point, cash register. Swapping the long ids would compile and silently build a different
        // identity.
        var identity = new AgentIdentity(body.CompanyId, body.FacilityId, body.OperationPointId, body.CashRegisterId);
        return new RedeemResult(RedeemOutcome.Ok, new RedeemedCredential(identity, body.Secret));
    }

    /// <summary>
    /// Forma que devuelve el servidor. Espejo LOCAL del DTO <c>Valvatra.Identity.Contracts.HeadlessRedeemResponse</c>:
    /// el agente no referencia valvatra-identity (POS-A-050 — solo habla por HTTP), asi que se replica la forma, solo el
    /// subconjunto necesario, con los wire names snake_case explicitos (pos::INV-POS-428). pos::INV-POS-425.
    /// </summary>
    private sealed record HeadlessRedeemResponse(
        [property: JsonPropertyName("company_id")] int CompanyId,
        [property: JsonPropertyName("facility_id")] long FacilityId,
        [property: JsonPropertyName("operation_point_id")] long OperationPointId,
        [property: JsonPropertyName("cash_register_id")] long CashRegisterId,
        [property: JsonPropertyName("device_type")] string DeviceType,
        [property: JsonPropertyName("secret")] string Secret,
        [property: JsonPropertyName("expires_at")] DateTime ExpiresAt);
}
