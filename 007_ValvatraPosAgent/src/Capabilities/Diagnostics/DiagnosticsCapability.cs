/*
 * Exposes a "diagnostics" capability with four operations: paged reads of the agent log store, a
 * status snapshot, an on-demand update check, and ingestion of log batches sent by the web app.
 * The read path turns store rows into DTOs through ToDto. Ingestion normalizes each web entry and
 * appends the batch to the same store, tagged with source "web". Status and check-update share
 * BuildUpdateStatus, which combines update options, the tracker snapshot, the quarantine marker
 * and outbox counts. Best-effort reads (database file size, row count, quarantine marker) swallow
 * exceptions so that status still answers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Lifecycle;
using Valvatra.Pos.Agent.Update;

namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary>Log del Agente, custodia de logs web y diagnóstico/actualización. El Agente
/// es el núcleo comunicado: los logs de la app web son <strong>datos de negocio</strong>
/// para el diagnóstico y no <c>ILogger</c> local (contrato
/// <c>contracts/agent-capabilities.md</c> §15.2).
///
/// <para><c>check-update</c> es un comando síncrono autorizado por autoridad humana del
/// dispositivo (§13.1, §15.2): dispara una comprobación por demanda y devuelve el
/// estado resultante. Depende de las piezas de Agent.Update — la dirección permitida es
/// Capability → Update, nunca al revés.</para></summary>
public sealed class DiagnosticsCapability : IPosCapabilityModule
{
    public const string CapabilityName = "diagnostics";

    private const int Version1 = 1;

    /// <summary>Instante de arranque del proceso, testigo para el uptime.</summary>
    private static readonly DateTime ProcessStartedAtUtc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>
    /// The batch ceiling is checked before any conversion, so a request with 201 entries is
    /// rejected whole rather than truncated.
    /// </summary>
    private const int MaxIngestBatch = 200;
    /// <summary>
    /// Message and stack are each cut to this length on their own; a 5000-character message is
    /// stored as its first 4000 characters.
    /// </summary>
    private const int MaxMessageLength = 4000;

    private readonly IAgentLogStore _logStore;
    private readonly IAgentUpdater _updater;
    private readonly UpdateCheckService _updateCheckService;
    private readonly IUpdateStatusTracker _updateTracker;
    private readonly UpdateRuntimeContext _updateContext;
    private readonly IOptions<AgentUpdateOptions> _updateOptions;
    private readonly IOutboxStatus _outbox;
    private readonly DiagnosticsEnvironment _environment;
    private readonly TimeProvider _clock;

    public DiagnosticsCapability(
        IAgentLogStore logStore,
        IAgentUpdater updater,
        UpdateCheckService updateCheckService,
        IUpdateStatusTracker updateTracker,
        UpdateRuntimeContext updateContext,
        IOptions<AgentUpdateOptions> updateOptions,
        IOutboxStatus outbox,
        DiagnosticsEnvironment environment,
        TimeProvider clock)
    {
        _logStore = logStore;
        _updater = updater;
        _updateCheckService = updateCheckService;
        _updateTracker = updateTracker;
        _updateContext = updateContext;
        _updateOptions = updateOptions;
        _outbox = outbox;
        _environment = environment;
        _clock = clock;
    }

    public string Name => CapabilityName;

    public IReadOnlyList<int> SupportedVersions => [Version1];

    public CapabilityKind Kind => CapabilityKind.Query;

    /// <summary>
    /// The descriptor lists "pairing" as the session the operations require.
    /// </summary>
    public CapabilityDescriptor Describe() => new(Name, SupportedVersions,
        Kind: "query",
        Status: "ready",
        RequiresSession: ["pairing"]);

    /// <summary>
    /// Health is a fixed "ready"; it does not probe the log store, the database file or the
    /// updater.
    /// </summary>
    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken)
        => Task.FromResult(new CapabilityHealth("ready"));

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        // "logs" and "status" are mapped as queries, and "check-update" and "ingest-web-logs" as
        // commands.
        routes.MapQuery("logs", LogsAsync);
        routes.MapQuery("status", StatusAsync);
        routes.MapCommand("check-update", CheckUpdateAsync);
        routes.MapCommand("ingest-web-logs", IngestWebLogsAsync);
    }

    private async Task<object?> LogsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Body opcional: el cuerpo solo se lee en POST; sin él se usan los filtros
        // por defecto.
        LogQueryRequest? request = context.Http.Request.Method == HttpMethods.Post
            ? await context.ReadBodyAsync<LogQueryRequest>(cancellationToken)
            : null;

        // With no body, every filter is null, so the store gets no level, category or source
        // filter and a page size of 50.
        request ??= new LogQueryRequest(null, null, null, null, null, null, null, null);

        // The source is trimmed and lowercased, so " Web " becomes "web". Whitespace-only input
        // becomes "" and acts as no filter. Any other value, such as "db", raises a non-retryable
        // invalid_request.
        var source = request.Source?.Trim().ToLowerInvariant();
        if (source is not null and not "" and not "agent" and not "web")
        {
            throw new CapabilityException(
                "diagnostics.invalid_request",
                "Emisor inválido: use 'agent' o 'web'.",
                retryable: false,
                detail: null);
        }

        // An unknown level name such as "verbose" parses to null and means no level filter rather
        // than an error. PageSize defaults to 50, and no bounds are applied to it here.
        var page = _logStore.Query(new AgentLogQuery
        {
            MinLevel = LogLevelNames.Parse(request.MinLevel),
            Category = request.Category,
            CorrelationId = request.CorrelationId,
            Search = request.Search,
            SinceUtc = request.SinceUtc,
            Source = string.IsNullOrEmpty(source) ? null : source,
            Cursor = request.Cursor,
            PageSize = request.PageSize ?? 50,
        });

        // NextCursor is passed through unchanged, so the caller can send it back as Cursor to
        // fetch the next page.
        return new LogPageDto(
            page.Entries.Select(ToDto).ToList(),
            page.NextCursor);

    }

    private Task<object?> StatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // dbBytes stays 0 when the file is missing or cannot be read, so 0 means either empty or
        // unknown.
        long dbBytes = 0;
        try
        {
            var file = new FileInfo(_environment.DbPath);
            if (file.Exists)
            {
                dbBytes = file.Length;
            }
        }
        catch
        {
            // El tamaño es decorativo.
        }

        // As with the size, a failing count leaves 0.
        long agentLogCount = 0;
        try
        {
            agentLogCount = _logStore.Count();
        }
        catch
        {
            // El conteo de logs es informativo.
        }

        var now = _clock.GetUtcNow().UtcDateTime;
        // The cast truncates to whole seconds; 90.7 seconds since start reports 90.
        long uptimeSeconds = (long)(now - ProcessStartedAtUtc).TotalSeconds;

        var status = new DiagnosticsStatusDto(
            AgentVersion: _updateContext.CurrentVersion.ToString(),
            StartedAtUtc: ProcessStartedAtUtc,
            UptimeSeconds: uptimeSeconds,
            LogDirectory: _environment.LogDirectory,
            LogRowCount: agentLogCount,
            DbSizeBytes: dbBytes,
            Update: BuildUpdateStatus());

        return Task.FromResult<object?>(status);
    }

    private async Task<object?> CheckUpdateAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // The status is built only after the on-demand check has completed.
        await _updateCheckService.RunOnDemandAsync(cancellationToken);
        return BuildUpdateStatus();
    }

    private async Task<object?> IngestWebLogsAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<IngestWebLogsRequest>(cancellationToken);
        var entries = request?.Entries;
        // A null body, missing Entries or an empty list are all rejected as non-retryable
        // invalid_request.
        if (entries is null || entries.Count == 0)
        {
            throw new CapabilityException(
                "diagnostics.invalid_request",
                "Sin entradas de log para custodiar.",
                retryable: false,
                detail: null);
        }

        if (entries.Count > MaxIngestBatch)
        {
            throw new CapabilityException(
                "diagnostics.invalid_request",
                $"Máximo {MaxIngestBatch} entradas por lote.",
                retryable: false,
                detail: null);
        }

        var now = _clock.GetUtcNow().UtcDateTime;
        var converted = new List<AgentLogEntry>(entries.Count);
        foreach (var dto in entries)
        {
            // Blank messages are skipped silently. They still count toward the 200-entry limit,
            // but not toward the count returned.
            if (string.IsNullOrWhiteSpace(dto.Message))
            {
                continue;
            }

            var message = dto.Message.Length > MaxMessageLength
                ? dto.Message[..MaxMessageLength]
                : dto.Message;
            string? stack = dto.Stack is { Length: > MaxMessageLength } stackText
                ? stackText[..MaxMessageLength]
                : dto.Stack;
            // A category "ui" becomes "web.ui", and a blank one becomes "web". The result is
            // capped at 200 characters below.
            var category = string.IsNullOrWhiteSpace(dto.Category)
                ? "web"
                : "web." + dto.Category.Trim();

            // A client timestamp is kept only when it falls after now minus 7 days and no later
            // than now plus 5 minutes. One from 8 days ago, or 10 minutes ahead, is replaced by
            // the server's current time.
            var timestampUtc = dto.TimestampUtc is { } raw
                && raw > now.AddDays(-7) && raw <= now.AddMinutes(5)
                    ? raw
                    : now;

            // A missing or unrecognized level falls back to Information, which is 2.
            var level = LogLevelNames.Parse(dto.Level) ?? (int)Microsoft.Extensions.Logging.LogLevel.Information;
            var boundedCategory = category.Length > 200 ? category[..200] : category;
            var boundedMessage = message;
            var boundedStack = stack;

            // Correlation IDs of 1 to 64 characters are kept. Empty or longer ones become null
            // rather than being truncated.
            var correlationId = dto.CorrelationId is { Length: > 0 and <= 64 } id ? id : null;
            // Every ingested entry is tagged Source "web" whatever the payload says, which is the
            // value the logs source filter matches.
            converted.Add(new AgentLogEntry(0, timestampUtc, level, boundedCategory, boundedMessage, boundedStack, correlationId, Source: "web"));
        }

        // Append is skipped when every entry was blank, and the result then reports 0.
        if (converted.Count > 0)
        {
            _logStore.Append(converted);
        }

        // The count is the number of entries stored, which can be less than the number submitted.
        return new IngestWebLogsResult(converted.Count);
    }

    private UpdateStatusDto BuildUpdateStatus()
    {
        var options = _updateOptions.Value;
        var snapshot = _updateTracker.Snapshot;
        var supported = _updater.IsOperational;
        // The interval is floored at 60 seconds: a configured 10 reports 60, while 300 stays 300.
        var intervalSeconds = Math.Max(60, options.IntervalSeconds);
        string? quarantined = null;
        try
        {
            // A failure reading the marker leaves null, the same as having no quarantined version.
            quarantined = UpdateApplier.ReadQuarantinedVersion(_updateContext.InstallDir);
        }
        catch
        {
            // El marcador es informativo.
        }

        // A not-operational reason is given only for a FeedAgentUpdater; other updaters yield
        // null. NextCheckDueUtc is the last check plus the interval, and is null when not
        // operational or never checked. OutboxPending sums pending and dead-letter counts.
        return new UpdateStatusDto(
            CurrentVersion: _updateContext.CurrentVersion.ToString(),
            Enabled: options.Enabled,
            FeedUrl: options.FeedUrl,
            Operational: supported,
            NotOperationalReason: supported ? null : (_updater as FeedAgentUpdater)?.DescribeNotOperational(),
            IntervalSeconds: intervalSeconds,
            LastCheckAtUtc: snapshot.LastCheckAtUtc,
            NextCheckDueUtc: supported ? snapshot.LastCheckAtUtc?.AddSeconds(intervalSeconds) : null,
            LastOutcome: snapshot.LastOutcome?.ToString(),
            LastDetail: snapshot.LastDetail,
            LastManifestVersion: snapshot.LastManifestVersion,
            LastError: snapshot.LastError,
            LastFeedContactAtUtc: snapshot.LastFeedContactAtUtc,
            QuarantinedVersion: quarantined,
            OutboxPending: _outbox.PendingCount + _outbox.DeadLetterCount,
            ServiceHosted: _updateContext.IsServiceHosted);
    }

    /// <summary>
    /// The numeric level maps back to its canonical name; values outside 0 to 5 yield "none".
    /// </summary>
    private static LogEntryDto ToDto(AgentLogEntry entry) => new(
        entry.Id,
        entry.TimestampUtc,
        LogLevelNames.Name(entry.Level),
        entry.Category,
        entry.Message,
        entry.Exception,
        entry.CorrelationId,
        entry.Source);
}
