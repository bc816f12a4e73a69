using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary>
/// Writes the agent's own <c>ILogger</c> output into <see cref="IAgentLogStore"/> with source
/// "agent", so <c>diagnostics/logs</c> returns it. The correlation id is the <c>CorrelationId</c>
/// the host puts in the logging scope of each capability request. Entries are queued and appended
/// in batches by one background writer, so a log call never waits on the database.
/// </summary>
[ProviderAlias("AgentLogStore")]
public sealed class AgentLogStoreLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private const string CorrelationScopeKey = "CorrelationId";
    private const int MaxBatch = 200;

    private readonly IAgentLogStore _store;
    private readonly Channel<AgentLogEntry> _queue = Channel.CreateUnbounded<AgentLogEntry>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _writer;
    private IExternalScopeProvider? _scopes;

    public AgentLogStoreLoggerProvider(IAgentLogStore store)
    {
        _store = store;
        _writer = Task.Run(WriteAsync);
    }

    public ILogger CreateLogger(string categoryName) => new StoreLogger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose()
    {
        _queue.Writer.TryComplete();
        // What is still queued at shutdown gets a moment to reach the database.
        _writer.Wait(TimeSpan.FromSeconds(2));
    }

    private async Task WriteAsync()
    {
        var batch = new List<AgentLogEntry>(MaxBatch);
        while (await _queue.Reader.WaitToReadAsync())
        {
            while (batch.Count < MaxBatch && _queue.Reader.TryRead(out var entry)) batch.Add(entry);
            try
            {
                _store.Append(batch);
            }
            catch
            {
                // The log must never bring the agent down; a batch that cannot be written is dropped.
            }

            batch.Clear();
        }
    }

    /// <summary>The innermost CorrelationId in the current logging scope, if any.</summary>
    private string? CorrelationId()
    {
        var id = new StrongBox<string?>();
        _scopes?.ForEachScope(static (scope, box) =>
        {
            if (scope is IEnumerable<KeyValuePair<string, object>> pairs)
            {
                foreach (var pair in pairs)
                {
                    if (pair.Key == CorrelationScopeKey && pair.Value is not null) box.Value = pair.Value.ToString();
                }
            }
        }, id);
        return id.Value;
    }

    private sealed class StoreLogger(AgentLogStoreLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull =>
            provider._scopes?.Push(state);

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            if (string.IsNullOrEmpty(message) && exception is null) return;
            provider._queue.Writer.TryWrite(new AgentLogEntry(
                0, DateTime.UtcNow, (int)logLevel, category, message, exception?.ToString(), provider.CorrelationId(), AgentLogEntry.SourceAgent));
        }
    }
}
