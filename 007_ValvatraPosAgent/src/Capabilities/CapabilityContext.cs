using System.Threading;
using Microsoft.AspNetCore.Http;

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
    /// This reads the request body stream, so call it once per request. A JSON null body yields
    /// null.
    /// </summary>
    public ValueTask<T?> ReadBodyAsync<T>(CancellationToken cancellationToken = default) =>
        Http.Request.ReadFromJsonAsync<T>(cancellationToken);
}
