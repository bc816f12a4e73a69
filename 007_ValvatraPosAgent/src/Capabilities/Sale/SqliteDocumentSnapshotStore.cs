/*
 * Keeps received document snapshots in a SQLite table with one row per client reference, so they
 * can be read back later, including after a restart. The constructor builds the connection string
 * and creates the table if it is missing. Each operation opens its own short-lived connection with
 * a busy timeout. InsertOrGet and Clear hold an instance lock, so a check-then-insert cannot
 * interleave with another write through the same instance. The first write for a reference wins,
 * and later inserts return the stored row unchanged.
 */
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// A received document snapshot as stored: the tag, the opaque model JSON
/// (not typed here), the extracted paperWidthMm, and the agent-side creation time.
/// </summary>
public sealed record StoredDocumentSnapshot(
    string ClientReference,
    string DocumentType,
    string ModelJson,
    int PaperWidthMm,
    DateTime CreatedAtUtc);

/// <summary>
/// Agent-owned local SQLite store for received documents, so stored snapshots
/// survive an app restart. Owns the DocumentSnapshots table; writes are
/// serialized through a lock.
/// </summary>
public sealed class SqliteDocumentSnapshotStore : IDocumentSnapshotStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Taken by schema creation, InsertOrGet and Clear; Get does not take it, so reads can run
    /// alongside writes.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteDocumentSnapshotStore(string dbPath)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        // Runs at construction so every later call can assume the table exists.
        EnsureSchema();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        // busy_timeout is a per-connection setting, so each new connection sets it; SQLite then
        // waits up to 5000 ms for a lock held elsewhere instead of failing at once with a busy
        // error.
        pragma.CommandText = "PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    private void EnsureSchema()
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                """
                CREATE TABLE IF NOT EXISTS DocumentSnapshots (
                    ClientReference TEXT PRIMARY KEY,
                    DocumentType    TEXT NOT NULL,
                    ModelJson       TEXT NOT NULL,
                    PaperWidthMm    INTEGER NOT NULL,
                    CreatedAtUtc    TEXT NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();
        }
    }

    public StoredDocumentSnapshot InsertOrGet(
        string clientReference, string documentType, string modelJson, int paperWidthMm, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            // Read first, insert only when absent, then read back, so the returned
            // row always carries the FIRST write's values, never a repeat's body.
            if (Get(clientReference) is { } existing) return existing;
            // The connection Get opened for the existence check is already disposed when this one
            // opens.
            using var connection = Open();
            using var insert = connection.CreateCommand();
            insert.CommandText =
                """
                INSERT INTO DocumentSnapshots (ClientReference, DocumentType, ModelJson, PaperWidthMm, CreatedAtUtc)
                VALUES ($ref, $type, $model, $width, $now);
                """;
            insert.Parameters.AddWithValue("$ref", clientReference);
            insert.Parameters.AddWithValue("$type", documentType);
            insert.Parameters.AddWithValue("$model", modelJson);
            insert.Parameters.AddWithValue("$width", paperWidthMm);
            // The round-trip "O" format keeps the UTC kind, which Get restores by parsing with
            // RoundtripKind.
            insert.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            insert.ExecuteNonQuery();
            // The row was just inserted under the lock, so this read-back finds it and returns the
            // values exactly as Get would map them.
            return Get(clientReference)!;
        }
    }

    public int Clear()
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM DocumentSnapshots;";
            // Returns the number of rows deleted, which is 0 on an empty table.
            return cmd.ExecuteNonQuery();
        }
    }

    public StoredDocumentSnapshot? Get(string clientReference)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "SELECT ClientReference, DocumentType, ModelJson, PaperWidthMm, CreatedAtUtc FROM DocumentSnapshots WHERE ClientReference = $ref;";
        cmd.Parameters.AddWithValue("$ref", clientReference);
        using var reader = cmd.ExecuteReader();
        // ClientReference is the primary key, so at most one row matches, and an unknown reference
        // gives null.
        if (!reader.Read()) return null;
        return new StoredDocumentSnapshot(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt32(3),
            DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind));
    }
}
