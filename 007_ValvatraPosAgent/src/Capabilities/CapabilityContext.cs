using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Valvatra.Pos.Agent.Capabilities;

public sealed class CapabilityContext
{
    public required HttpContext Http { get; init; }
    public required string Capability { get; init; }
    public required string Operation { get; init; }
    public required int Version { get; init; }
    public required string CorrelationId { get; init; }
    public string? IdempotencyKey { get; init; }

    /// <summary>
    /// This reads the request body stream, so call it once per request. A JSON null body, or no
    /// body at all, yields null; a body that cannot be read as T is the capability's invalid_request.
    /// </summary>
    public async ValueTask<T?> ReadBodyAsync<T>(CancellationToken cancellationToken = default)
    {
        if (Http.Request.ContentLength == 0 || Http.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == false)
        {
            return default;
        }

        try
        {
            return await Http.Request.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new CapabilityException($"{Capability}.invalid_request", "El cuerpo de la solicitud no es un JSON válido para esta operación.");
        }
    }
}
