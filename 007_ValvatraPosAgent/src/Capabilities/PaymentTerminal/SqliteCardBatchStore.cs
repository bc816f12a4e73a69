/*
 * Keeps one batch (lote) state row per Mid and Tid pair in the agent's SQLite database. The
 * constructor builds the connection string and creates the table and its status index before any
 * read or write can run. Each method opens its own connection through Open, which also sets a busy
 * timeout. UpsertAsync is the only writer and runs under a process-local lock. GetAsync and
 * ListByStatusAsync read without the lock and turn rows into CardBatchState through Map, whose
 * column positions follow the SelectColumns order.
 */
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Persistencia integrada en <c>agent.db</c> (junto a
/// <c>CardTerminalTransactions</c>; sin módulo separado). Es el único repositorio de
/// lote: migra con <c>EnsureSchema</c> y escribe sólo con
/// <c>ON CONFLICT … DO UPDATE</c>, nunca con <c>INSERT OR REPLACE</c>.
/// Misma convención que <c>SqliteCardTransactionStore</c>: un único proceso y una
/// conexión por operación. La UPSERT es <c>INSERT … ON CONFLICT … DO UPDATE</c>, no
/// <c>INSERT OR REPLACE</c>, así ninguna fila se elimina.
/// </summary>
public sealed class SqliteCardBatchStore : ICardBatchStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Map reads columns by position, so the order here must stay in step with its indices 0 to 5.
    /// </summary>
    private const string SelectColumns =
        "SELECT Mid, Tid, CurrentLote, Status, LastSettledAtUtc, UpdatedAtUtc FROM CardTerminalBatches";
    /// <summary>
    /// Serialises writes from threads sharing this instance; it does not coordinate with other
    /// processes, which are left to busy_timeout.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteCardBatchStore(string dbPath)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        EnsureSchema();
    }

    public Task<CardBatchState?> GetAsync(string mid, string tid, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE Mid = $mid AND Tid = $tid LIMIT 1;";
        command.Parameters.AddWithValue("$mid", mid);
        command.Parameters.AddWithValue("$tid", tid);

        using var reader = command.ExecuteReader();
        // The primary key allows at most one row per pair, and a missing pair yields null.
        return Task.FromResult(reader.Read() ? Map(reader) : null);
    }

    public Task UpsertAsync(string mid, string tid, long currentLote, string status,
        DateTime? lastSettledAtUtc, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Every column is overwritten on conflict, so passing a null lastSettledAtUtc clears a
            // previously stored settle time rather than keeping it.
            command.CommandText = @"
INSERT INTO CardTerminalBatches (Mid, Tid, CurrentLote, Status, LastSettledAtUtc, UpdatedAtUtc)
VALUES ($mid, $tid, $lote, $status, $lastSettled, $now)
ON CONFLICT (Mid, Tid) DO UPDATE SET
    CurrentLote = excluded.CurrentLote,
    Status = excluded.Status,
    LastSettledAtUtc = excluded.LastSettledAtUtc,
    UpdatedAtUtc = excluded.UpdatedAtUtc;";
            command.Parameters.AddWithValue("$mid", mid);
            command.Parameters.AddWithValue("$tid", tid);
            command.Parameters.AddWithValue("$lote", currentLote);
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$lastSettled",
                lastSettledAtUtc.HasValue ? lastSettledAtUtc.Value.ToString("O") : DBNull.Value);
            // UpdatedAtUtc comes from this clock, not from the caller. UtcNow in "O" format is
            // fixed-width text ending in Z, so the ORDER BY in ListByStatusAsync sorts rows oldest
            // first.
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CardBatchState>> ListByStatusAsync(string status,
        CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE Status = $status ORDER BY UpdatedAtUtc;";
        command.Parameters.AddWithValue("$status", status);

        using var reader = command.ExecuteReader();
        var states = new List<CardBatchState>();
        while (reader.Read())
        {
            states.Add(Map(reader));
        }

        return Task.FromResult<IReadOnlyList<CardBatchState>>(states);
    }

    /// <summary>
    /// RoundtripKind restores the Kind that "O" wrote, so a stored value ending in Z comes back as
    /// UTC.
    /// </summary>
    private static CardBatchState Map(SqliteDataReader reader)
        => new(
            Mid: reader.GetString(0),
            Tid: reader.GetString(1),
            CurrentLote: reader.GetInt64(2),
            Status: reader.GetString(3),
            LastSettledAtUtc: reader.IsDBNull(4)
                ? null
                : DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
            UpdatedAtUtc: DateTime.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind));

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var busyTimeout = connection.CreateCommand();
        // busy_timeout applies per connection, so it is set on each new one. A locked database is
        // retried for up to 5000 ms before the command fails.
        busyTimeout.CommandText = "PRAGMA busy_timeout = 5000;";
        busyTimeout.ExecuteNonQuery();
        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL mode persists in the database file and lets readers run while a write is in
        // progress. The IF NOT EXISTS clauses make this safe to repeat on every construction, and
        // the Status index serves ListByStatusAsync.
        command.CommandText = @"
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS CardTerminalBatches (
    Mid TEXT NOT NULL,
    Tid TEXT NOT NULL,
    CurrentLote INTEGER NOT NULL,
    Status TEXT NOT NULL,
    LastSettledAtUtc TEXT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    PRIMARY KEY (Mid, Tid)
);

CREATE INDEX IF NOT EXISTS IX_CardTerminalBatches_Status
    ON CardTerminalBatches (Status);";
        command.ExecuteNonQuery();
    }
}
