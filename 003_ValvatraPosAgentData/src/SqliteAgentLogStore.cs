/*
 * Stores agent log entries in SQLite and serves them in three ways: newest-first filtered pages
 * for viewing, oldest-first batches after a known Id for shipping, and purges by age and by row
 * budget. The table is created lazily. Each public method first calls TryEnsureSchema, and while
 * that fails, the method does nothing and returns empty results or zero instead of throwing. Both
 * the paging cursor and the shipping position rely on the auto-increment Id as the order of
 * arrival.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

public sealed class SqliteAgentLogStore : IAgentLogStore
{
    private readonly string _connectionString;
    /// <summary>
    /// This is set once the schema exists. It is volatile so that one thread's success is seen by
    /// others without a lock. If two threads race past the check, both run EnsureSchema, and its IF
    /// NOT EXISTS clauses make that harmless.
    /// </summary>
    private volatile bool _schemaReady;

    public SqliteAgentLogStore(string dbPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        // This is only a first attempt; its result is ignored, and a failure here is retried on
        // later calls.
        TryEnsureSchema();
    }

    private bool TryEnsureSchema()
    {
        // After the first success, the file is not opened again just to check the schema.
        if (_schemaReady)
        {
            return true;
        }

        try
        {
            EnsureSchema();
            _schemaReady = true;
            return true;
        }
        catch
        {
            // El agente puede arrancar antes que la unidad o que su profile dir
            // estén listos — o simplemente no tener ese directorio. El registrador
            // no debe tirarle nada al proceso: se reintenta en la próxima escritura.
            return false;
        }
    }

    public void Append(IReadOnlyList<AgentLogEntry> entries)
    {
        // An empty batch returns without touching the file. If the schema check fails, the batch
        // is dropped.
        if (entries.Count == 0 || !TryEnsureSchema())
        {
            return;
        }

        using var connection = Open();
        // The whole batch shares one transaction, so an insert that throws leaves none of the
        // batch stored, and the commit happens once rather than per row.
        using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            INSERT INTO AgentLogs (TimestampUtc, Level, Category, Message, Exception, CorrelationId, Source)
            VALUES ($timestampUtc, $level, $category, $message, $exception, $correlationId, $source);
            """;
        // The parameters are created once; only their values change per entry, and the same
        // command runs for each row.
        var pTimestamp = command.Parameters.Add("$timestampUtc", SqliteType.Text);
        var pLevel = command.Parameters.Add("$level", SqliteType.Integer);
        var pCategory = command.Parameters.Add("$category", SqliteType.Text);
        var pMessage = command.Parameters.Add("$message", SqliteType.Text);
        var pException = command.Parameters.Add("$exception", SqliteType.Text);
        var pCorrelation = command.Parameters.Add("$correlationId", SqliteType.Text);
        var pSource = command.Parameters.Add("$source", SqliteType.Text);

        foreach (var entry in entries)
        {
            // Timestamps are stored as round-trip "O" text so that Query and Purge can compare
            // them as strings and ReadEntry can parse them back.
            pTimestamp.Value = entry.TimestampUtc.ToString("O");
            pLevel.Value = entry.Level;
            pCategory.Value = entry.Category;
            pMessage.Value = entry.Message;
            pException.Value = entry.Exception ?? (object)DBNull.Value;
            pCorrelation.Value = entry.CorrelationId ?? (object)DBNull.Value;
            // This mirrors the column default, because passing any value, even an empty one,
            // bypasses DEFAULT 'agent'.
            pSource.Value = string.IsNullOrEmpty(entry.Source) ? "agent" : entry.Source;
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public AgentLogPage Query(AgentLogQuery query)
    {
        if (!TryEnsureSchema())
        {
            return new AgentLogPage(Array.Empty<AgentLogEntry>(), NextCursor: null);
        }

        // Se pide una fila de más para saber si hay página siguiente sin un count aparte.
        var take = Math.Clamp(query.PageSize, 1, 200);
        using var connection = Open();
        using var command = connection.CreateCommand();

        var filters = new List<string>();
        // Each filter adds both a SQL fragment and its parameter. The fragments are joined with
        // AND below, and with no filters there is no WHERE at all.
        if (query.MinLevel.HasValue)
        {
            filters.Add("Level >= $minLevel");
            command.Parameters.AddWithValue("$minLevel", query.MinLevel.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            // Prefijo: "Dispatch" trae también "Dispatch.Transition".
            filters.Add("Category LIKE $category || '%' COLLATE NOCASE");
            command.Parameters.AddWithValue("$category", query.Category.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.CorrelationId))
        {
            filters.Add("CorrelationId = $correlationId");
            command.Parameters.AddWithValue("$correlationId", query.CorrelationId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // This matches the text anywhere in the message; NOCASE ignores case only for ASCII
            // letters.
            filters.Add("Message LIKE '%' || $search || '%' COLLATE NOCASE");
            command.Parameters.AddWithValue("$search", query.Search.Trim());
        }

        if (query.SinceUtc.HasValue)
        {
            // This compares strings against the stored "O" text, which follows time order when
            // both sides are written in the same UTC round-trip form.
            filters.Add("TimestampUtc >= $sinceUtc");
            command.Parameters.AddWithValue("$sinceUtc", query.SinceUtc.Value.ToString("O"));
        }

        if (!string.IsNullOrWhiteSpace(query.Source))
        {
            filters.Add("Source = $source");
            command.Parameters.AddWithValue("$source", query.Source.Trim());
        }

        if (query.Cursor.HasValue)
        {
            // This is keyset paging. The cursor is the last Id already shown, and since rows come
            // in descending Id order, Id < cursor carries on right after it even if new rows were
            // appended in between.
            filters.Add("Id < $cursor");
            command.Parameters.AddWithValue("$cursor", query.Cursor.Value);
        }

        var where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : string.Empty;
        // Only take, an int clamped in code, is interpolated into the SQL; every value taken from
        // the query goes through parameters.
        command.CommandText = $"""
            SELECT Id, TimestampUtc, Level, Category, Message, Exception, CorrelationId, Source
            FROM AgentLogs
            {where}
            ORDER BY Id DESC
            LIMIT {take + 1};
            """;

        var entries = new List<AgentLogEntry>(take);
        var hasMore = false;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Example: PageSize 50 gives LIMIT 51. If a 51st row arrives, it is not added, hasMore
            // becomes true, and NextCursor is the Id of the 50th row. With 50 rows or fewer,
            // NextCursor is null.
            if (entries.Count == take)
            {
                hasMore = true;
                break;
            }

            entries.Add(ReadEntry(reader));
        }

        // El cursor es el Id de la última fila realmente mostrada.
        return new AgentLogPage(entries, NextCursor: hasMore ? entries[^1].Id : null);
    }

    public IReadOnlyList<AgentLogEntry> ReadForShipping(long afterId, int minLevel, int take)
    {
        if (!TryEnsureSchema())
        {
            return Array.Empty<AgentLogEntry>();
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // Rows come in ascending order after afterId. Passing the last returned Id as the next
        // afterId therefore reads each row once, in arrival order.
        command.CommandText = """
            SELECT Id, TimestampUtc, Level, Category, Message, Exception, CorrelationId, Source
            FROM AgentLogs
            WHERE Id > $afterId AND Level >= $minLevel
            ORDER BY Id ASC
            LIMIT $take;
            """;
        command.Parameters.AddWithValue("$afterId", afterId);
        command.Parameters.AddWithValue("$minLevel", minLevel);
        // take is clamped to the range 1 to 500: 0 still asks for one row, and 10000 returns at
        // most 500.
        command.Parameters.AddWithValue("$take", Math.Clamp(take, 1, 500));

        var entries = new List<AgentLogEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            entries.Add(ReadEntry(reader));
        }

        return entries;
    }

    public int Purge(DateTime cutoffUtc, int maxRows)
    {
        if (!TryEnsureSchema())
        {
            return 0;
        }

        using var connection = Open();
        var purged = 0;

        // The age cut runs first, so the row budget only counts rows that survived it.
        using (var byAge = connection.CreateCommand())
        {
            byAge.CommandText = """
                DELETE FROM AgentLogs WHERE TimestampUtc < $cutoff;
                """;
            byAge.Parameters.AddWithValue("$cutoff", cutoffUtc.ToString("O"));
            purged += byAge.ExecuteNonQuery();
        }

        // A maxRows of zero or less turns the budget off.
        if (maxRows > 0)
        {
            using var byBudget = connection.CreateCommand();
            // This keeps the maxRows highest Ids and deletes the rest. For example, 1200 rows left
            // with maxRows 1000 deletes the 200 oldest.
            byBudget.CommandText = """
                DELETE FROM AgentLogs
                WHERE Id NOT IN (SELECT Id FROM AgentLogs ORDER BY Id DESC LIMIT $maxRows);
                """;
            byBudget.Parameters.AddWithValue("$maxRows", maxRows);
            purged += byBudget.ExecuteNonQuery();
        }

        // The result is the sum of both deletions; the second runs after the first, so no row is
        // counted twice.
        return purged;
    }

    public long Count()
    {
        if (!TryEnsureSchema())
        {
            return 0;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM AgentLogs;";
        // COUNT(*) comes back as a 64-bit integer, so the cast unboxes it directly.
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// The column order must match the SELECT lists in Query and ReadForShipping. RoundtripKind
    /// keeps the DateTimeKind that "O" recorded, so UTC entries come back as UTC.
    /// </summary>
    private static AgentLogEntry ReadEntry(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        DateTime.Parse(reader.GetString(1), null, DateTimeStyles.RoundtripKind),
        reader.GetInt32(2),
        reader.GetString(3),
        reader.GetString(4),
        reader.IsDBNull(5) ? null : reader.GetString(5),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        reader.GetString(7));

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // AUTOINCREMENT stops SQLite from reusing the Ids of purged rows, so a paging cursor or
        // shipping position never lands on a newer row carrying an old Id. The (Level, Id) index
        // serves ReadForShipping's filter and order. The correlation index is partial and covers
        // only rows that have a CorrelationId.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS AgentLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TimestampUtc TEXT NOT NULL,
                Level INTEGER NOT NULL,
                Category TEXT NOT NULL,
                Message TEXT NOT NULL,
                Exception TEXT NULL,
                CorrelationId TEXT NULL,
                Source TEXT NOT NULL DEFAULT 'agent'
            );
            CREATE INDEX IF NOT EXISTS IX_AgentLogs_Timestamp ON AgentLogs (TimestampUtc);
            CREATE INDEX IF NOT EXISTS IX_AgentLogs_Level_Id ON AgentLogs (Level, Id);
            CREATE INDEX IF NOT EXISTS IX_AgentLogs_Correlation ON AgentLogs (CorrelationId)
                WHERE CorrelationId IS NOT NULL;
            """;
        command.ExecuteNonQuery();
    }
}
