using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Contract;

namespace Valvatra.Pos.Agent.Endpoints;

/// <summary>
/// The agent's local contract: the handshake, the health summary and every capability's routes,
/// /v{version}/{capability}/{operation}, mapped once per version a module supports.
/// </summary>
public static class CapabilityEndpoints
{
    public const string CorrelationHeader = "X-Correlation-Id";
    public const string IdempotencyHeader = "Idempotency-Key";

    public static void MapCapabilities(this WebApplication app)
    {
        // Modules are resolved once at startup. Every handler below captures this list.
        var modules = app.Services.GetServices<IPosCapabilityModule>().ToList();

        app.MapGet("/", () => Results.Json(new
        {
            kind = LocalContract.Kind,
            contractVersion = LocalContract.ContractVersion,
            features = LocalContract.Features.All,
            capabilities = modules.Select(m => m.Describe()).ToList(),
        }));

        // Health is served under /v1 regardless of which versions the modules support.
        app.MapGet($"/v1/{LocalContract.HealthCapability}", async (CancellationToken ct) =>
        {
            var capabilities = new Dictionary<string, CapabilityHealth>();
            foreach (var module in modules)
            {
                capabilities[module.Name] = await module.HealthAsync(ct);
            }

            // Any module not "ready" makes the whole agent "degraded". With no modules, All is
            // true and the status is "ready".
            var status = capabilities.Values.All(h => h.Status == "ready") ? "ready" : "degraded";
            return Results.Json(new { status, capabilities });
        });

        foreach (var module in modules)
        {
            foreach (var version in module.SupportedVersions)
            {
                // Each supported version gets its own routes. The builder passes that version
                // through to the handler's context.
                module.MapOperations(new RouteBuilder(app, module.Name, version));
            }
        }
    }

    /// <summary>
    /// The HTTP status of a capability error, read from its code: invalid requests 400, missing
    /// things 404, busy or not yet possible 409, collections not synced 503, other refusals 422.
    /// </summary>
    public static int StatusFor(string code)
    {
        // The first match wins, and Contains matches anywhere in the code. A code containing both
        // "not_found" and "busy" gets 404; one ending "_not_synced" that contains "busy" gets 409.
        if (code.Contains("invalid_request") || code.Contains("invalid-request") || code.Contains("unsupported_contract"))
            return StatusCodes.Status400BadRequest;
        if (code.Contains("not_found") || code.EndsWith("no_reservation") || code.EndsWith("no_document"))
            return StatusCodes.Status404NotFound;
        if (code.Contains("busy") || code.EndsWith("no_fiscal_block") || code.Contains("not_enrolled") || code.Contains("not-enrolled"))
            return StatusCodes.Status409Conflict;
        if (code.EndsWith("_not_synced"))
            return StatusCodes.Status503ServiceUnavailable;
        return StatusCodes.Status422UnprocessableEntity;
    }

    private static async Task InvokeAsync(
        HttpContext http, string capability, string operation, int version, CapabilityHandler handler)
    {
        var correlationId = http.Request.Headers[CorrelationHeader].FirstOrDefault();
        // A blank caller id, or one over 64 characters, is replaced with a 32-hex-digit Guid.
        if (string.IsNullOrWhiteSpace(correlationId) || correlationId.Length > 64)
        {
            correlationId = Guid.NewGuid().ToString("N");
        }

        // The id is echoed before the handler runs, so error responses carry it too.
        http.Response.Headers[CorrelationHeader] = correlationId;
        var logger = http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Valvatra.Pos.Agent.Capabilities");
        using var scope = logger.BeginScope(new Dictionary<string, object> { ["CorrelationId"] = correlationId });

        var context = new CapabilityContext
        {
            Http = http,
            Capability = capability,
            Operation = operation,
            Version = version,
            CorrelationId = correlationId,
            IdempotencyKey = http.Request.Headers[IdempotencyHeader].FirstOrDefault(),
        };

        IResult result;
        try
        {
            // A null return is written as a JSON null body with status 200.
            result = Results.Json(await handler(context, http.RequestAborted));
        }
        catch (CapabilityException ex)
        {
            logger.LogWarning("{Capability}/{Operation}: {Code} {Message}", capability, operation, ex.Code, ex.Message);
            result = Results.Json(
                new { code = ex.Code, message = ex.Message, retryable = ex.Retryable, detail = ex.Detail },
                statusCode: StatusFor(ex.Code));
        }
        catch (Exception ex) when (!http.RequestAborted.IsCancellationRequested)
        {
            logger.LogError(ex, "{Capability}/{Operation} falló", capability, operation);
            result = Results.Json(
                new { code = "agent.internal_error", message = "Error interno del agente.", retryable = false, detail = (object?)null },
                statusCode: StatusCodes.Status500InternalServerError);
        }

        await result.ExecuteAsync(http);
    }

    /// <summary>Server-Sent Events of one capability, optionally of one job (?jobId=).</summary>
    private static async Task StreamAsync(HttpContext http, string capability)
    {
        var bus = http.RequestServices.GetRequiredService<ICapabilityEventBus>();
        var json = http.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        var jobId = http.Request.Query["jobId"].FirstOrDefault();

        http.Response.ContentType = "text/event-stream";
        http.Response.Headers.CacheControl = "no-cache";
        // The flush sends the headers at once, so the client sees the stream open before the first
        // event.
        await http.Response.Body.FlushAsync(http.RequestAborted);

        // Only events published after this subscription are streamed.
        using var subscription = bus.Subscribe();
        try
        {
            await foreach (var evt in subscription.Reader.ReadAllAsync(http.RequestAborted))
            {
                // Without ?jobId, every event of the capability is sent.
                if (evt.Capability != capability || (jobId is not null && evt.JobId != jobId))
                {
                    continue;
                }

                // Each event is framed as an "event:" line, a "data:" line and a blank line that
                // ends it.
                await http.Response.WriteAsync($"event: {evt.Event}\ndata: {JsonSerializer.Serialize(evt, json)}\n\n", http.RequestAborted);
                await http.Response.Body.FlushAsync(http.RequestAborted);
            }
        }
        catch (OperationCanceledException)
        {
            // The browser closed the stream.
        }
    }

    private sealed class RouteBuilder(WebApplication app, string capability, int version) : ICapabilityRouteBuilder
    {
        public int Version => version;

        private string Path(string operation) => $"/v{version}/{capability}/{operation}";

        /// <summary>
        /// Queries accept both GET and POST on the same path.
        /// </summary>
        public void MapQuery(string operation, CapabilityHandler handler) =>
            app.MapMethods(Path(operation), ["GET", "POST"], http => InvokeAsync(http, capability, operation, version, handler));

        public void MapCommand(string operation, CapabilityHandler handler) =>
            app.MapPost(Path(operation), http => InvokeAsync(http, capability, operation, version, handler));

        public void MapJob(string operation, CapabilityHandler handler) =>
            app.MapPost(Path(operation), http => InvokeAsync(http, capability, operation, version, handler));

        public void MapStream(string operation) =>
            app.MapGet(Path(operation), http => StreamAsync(http, capability));
    }
}
