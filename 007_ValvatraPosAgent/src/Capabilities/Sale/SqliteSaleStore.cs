/*
 * Keeps a local SQLite outbox of sales in one PosSales table, keyed by client reference, so they
 * can be sent later. Every method opens its own short-lived connection. Writes are serialized by
 * an in-process lock, but reads are not. A row is pending while DrainedAtUtc is null, and
 * drainable while it is also not dead-lettered. Every update filters on DrainedAtUtc IS NULL, so a
 * drained row is never changed again. Timestamps are stored as round-trip "O" strings and parsed
 * back with RoundtripKind.
 */
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

public sealed class SqliteSaleStore : ISaleStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Map reads by ordinal, so the column order here and the indices in Map must change together.
    /// </summary>
    private const string SelectColumns = "SELECT ClientReference, SessionClientReference, PayloadJson, DocumentNumber, AccessKey, CreatedAtUtc, DrainedAtUtc, AttemptCount, LastError, DeadLetteredAtUtc FROM PosSales";
    /// <summary>
    /// Serializes writes within this instance only. Other instances or processes on the same file
    /// rely on SQLite locking and the busy timeout.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteSaleStore(string dbPath)
    {
        // The schema is created at construction, so later calls can assume the table exists.
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        EnsureSchema();
    }

    /// <summary>
    /// The caller owns and disposes the connection. busy_timeout is a per-connection setting, so it
    /// is set on every open: a locked database makes a statement wait up to 5000 ms before failing.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }
        return connection;
    }

    /// <summary>
    /// IF NOT EXISTS makes this repeatable on every start. An existing table is left as it is. The
    /// index on DrainedAtUtc serves the pending and drainable filters.
    /// </summary>
    private void EnsureSchema()
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PosSales (
                ClientReference        TEXT PRIMARY KEY,
                SessionClientReference TEXT NOT NULL,
                PayloadJson            TEXT NOT NULL,
                DocumentNumber         TEXT NOT NULL,
                AccessKey              TEXT NOT NULL,
                CreatedAtUtc           TEXT NOT NULL,
                DrainedAtUtc           TEXT NULL,
                AttemptCount           INTEGER NOT NULL DEFAULT 0,
                LastError              TEXT NULL,
                DeadLetteredAtUtc      TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_PosSales_Pending ON PosSales (DrainedAtUtc);
            """;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Idempotent by client reference: a repeat call returns the stored row unchanged and ignores
    /// the new payload and other arguments. The lock makes the check-then-insert atomic within this
    /// instance. AttemptCount starts at 0 and the other optional columns start as null.
    /// </summary>
    public LocalSale InsertOrGet(string clientReference, string sessionClientReference, string payloadJson, string documentNumber, string accessKey, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            var existing = Get(clientReference);
            if (existing is not null)
                return existing;
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            INSERT INTO PosSales (ClientReference, SessionClientReference, PayloadJson, DocumentNumber, AccessKey, CreatedAtUtc)
            VALUES ($ref, $sref, $payload, $doc, $key, $now);
            """;
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.Parameters.AddWithValue("$sref", sessionClientReference);
            cmd.Parameters.AddWithValue("$payload", payloadJson);
            cmd.Parameters.AddWithValue("$doc", documentNumber);
            cmd.Parameters.AddWithValue("$key", accessKey);
            // "O" gives ISO 8601 text, so ORDER BY on these columns sorts chronologically when all
            // values share the same DateTimeKind.
            cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            cmd.ExecuteNonQuery();
            // Rereading returns the row exactly as stored, including defaults. It is non-null
            // because it was just inserted under the lock.
            return Get(clientReference)!;
        }
    }

    public LocalSale? Get(string clientReference)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE ClientReference = $ref;";
        cmd.Parameters.AddWithValue("$ref", clientReference);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Returns the oldest rows first and excludes drained and dead-lettered rows.
    /// </summary>
    public IReadOnlyList<LocalSale> GetDrainable()
    {
        return Query(SelectColumns + " WHERE DrainedAtUtc IS NULL AND DeadLetteredAtUtc IS NULL ORDER BY CreatedAtUtc;");
    }

    /// <summary>
    /// Does nothing if the sale is missing or already drained, or if WithCustomerId returns null.
    /// The UPDATE repeats the drained guard in case the row changed after the read.
    /// </summary>
    public void RemapCustomerId(string clientReference, int realCustomerId)
    {
        lock (_writeLock)
        {
            var sale = Get(clientReference);
            if (sale is null || sale.Drained)
                return;
            var remapped = SalePayloadCustomer.WithCustomerId(sale.PayloadJson, realCustomerId);
            if (remapped is null)
                return;
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PosSales SET PayloadJson = $payload WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;";
            cmd.Parameters.AddWithValue("$payload", remapped);
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Only the first call sets the timestamp. Later calls match no row, so the original drain time
    /// is kept.
    /// </summary>
    public void MarkDrained(string clientReference, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PosSales SET DrainedAtUtc = $now WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;";
            cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds one to AttemptCount and stores the truncated error. It never dead-letters the row; that
    /// is a separate call.
    /// </summary>
    public void MarkAttempt(string clientReference, string error)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PosSales SET AttemptCount = AttemptCount + 1, LastError = $err WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;";
            cmd.Parameters.AddWithValue("$err", Truncate(error));
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Also counts as an attempt. A dead-lettered row leaves the drainable set but still appears in
    /// GetPending and CountPendingForSession, which check only DrainedAtUtc. Calling this again
    /// overwrites the timestamp.
    /// </summary>
    public void MarkDeadLettered(string clientReference, string error, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            UPDATE PosSales SET DeadLetteredAtUtc = $now, AttemptCount = AttemptCount + 1, LastError = $err
            WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;
            """;
            cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$err", Truncate(error));
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Uses the same filter as GetDrainable.
    /// </summary>
    public int CountDrainable()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM PosSales WHERE DrainedAtUtc IS NULL AND DeadLetteredAtUtc IS NULL;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public IReadOnlyList<LocalSale> GetDeadLettered()
    {
        return Query(SelectColumns + " WHERE DeadLetteredAtUtc IS NOT NULL AND DrainedAtUtc IS NULL ORDER BY DeadLetteredAtUtc;");
    }

    /// <summary>
    /// Counts undrained rows for the session, dead-lettered ones included.
    /// </summary>
    public int CountPendingForSession(string sessionClientReference)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM PosSales WHERE DrainedAtUtc IS NULL AND SessionClientReference = $session;";
        cmd.Parameters.AddWithValue("$session", sessionClientReference);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int CountDeadLetter()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM PosSales WHERE DeadLetteredAtUtc IS NOT NULL AND DrainedAtUtc IS NULL;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public IReadOnlyList<LocalSale> GetPending()
    {
        return Query(SelectColumns + " WHERE DrainedAtUtc IS NULL ORDER BY CreatedAtUtc;");
    }

    /// <summary>
    /// Limits the stored error to 500 UTF-16 chars; an 800-char message keeps its first 500.
    /// </summary>
    private static string Truncate(string s) => s.Length > 500 ? s[..500] : s;

    private List<LocalSale> Query(string sql)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var result = new List<LocalSale>();
        while (reader.Read())
            result.Add(Map(reader));
        return result;
    }

    /// <summary>
    /// Columns 6, 8 and 9 are checked with IsDBNull because they are the nullable ones. Columns
    /// 0–4, 5 and 7 are NOT NULL in the schema.
    /// </summary>
    private static LocalSale Map(SqliteDataReader reader)
    {
        return new LocalSale(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
            reader.IsDBNull(6) ? null : DateTime.Parse(reader.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
            reader.GetInt32(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.RoundtripKind));
    }
}
