using System.Globalization;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Cola durable de operaciones de cliente, clave ClientReference. Una fila es drenable mientras
/// DrainedAtUtc y DeadLetteredAtUtc son null. La secuencia provisional vive en su propia tabla de
/// una fila y sólo baja, así un id provisional nunca se repite. _writeLock serializa las
/// escrituras de esta instancia.
/// </summary>
public sealed class SqliteCustomerStore : ICustomerStore
{
    private const string SelectColumns = "SELECT ClientReference, Operation, ProvisionalCustomerId, PayloadJson, CreatedAtUtc, DrainedAtUtc, AttemptCount, LastError, DeadLetteredAtUtc FROM PosCustomerOperations";
    private const string Drainable = "DrainedAtUtc IS NULL AND DeadLetteredAtUtc IS NULL";
    private readonly string _connectionString;
    private readonly object _writeLock = new();

    public SqliteCustomerStore(string dbPath)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        EnsureSchema();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            // busy_timeout makes a locked database wait up to 5000 ms instead of failing at once.
            // The setting lasts only for one connection, so it is set on every open.
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }
        return connection;
    }

    private void EnsureSchema()
    {
        // Schema creation takes the same lock as every other write.
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The index covers the drainable filter. The sequence table holds a single row (CHECK
            // Id = 1), seeded with 0 by INSERT OR IGNORE so that a rerun keeps the current value.
            cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PosCustomerOperations (
                ClientReference       TEXT PRIMARY KEY,
                Operation             TEXT NOT NULL,
                ProvisionalCustomerId INTEGER NOT NULL,
                PayloadJson           TEXT NOT NULL,
                CreatedAtUtc          TEXT NOT NULL,
                DrainedAtUtc          TEXT NULL,
                AttemptCount          INTEGER NOT NULL DEFAULT 0,
                LastError             TEXT NULL,
                DeadLetteredAtUtc     TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_PosCustomerOperations_Pending ON PosCustomerOperations (DrainedAtUtc, DeadLetteredAtUtc);
            CREATE TABLE IF NOT EXISTS PosCustomerIdSequence (
                Id     INTEGER PRIMARY KEY CHECK (Id = 1),
                LastId INTEGER NOT NULL
            );
            INSERT OR IGNORE INTO PosCustomerIdSequence (Id, LastId) VALUES (1, 0);
            """;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the row in any state, drained and dead-lettered included.
    /// </summary>
    public LocalCustomerOperation? Get(string clientReference) =>
        Query(SelectColumns + " WHERE ClientReference = $ref;", ("$ref", clientReference)).FirstOrDefault();

    public int NextProvisionalCustomerId()
    {
        // The decrement and the read happen in one statement under the lock. The first id is -1,
        // then -2, and so on. Provisional ids are therefore negative and never repeat, even across
        // restarts.
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PosCustomerIdSequence SET LastId = LastId - 1 WHERE Id = 1 RETURNING LastId;";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    public void EnqueueCreate(string clientReference, int provisionalCustomerId, string payloadJson, DateTime nowUtc) =>
        Insert(clientReference, "create", provisionalCustomerId, payloadJson, nowUtc);

    /// <summary>
    /// The update-contact operation stores the real customer id in the ProvisionalCustomerId
    /// column.
    /// </summary>
    public void EnqueueUpdateContact(string clientReference, int customerId, string payloadJson, DateTime nowUtc) =>
        Insert(clientReference, "update-contact", customerId, payloadJson, nowUtc);

    /// <summary>Idempotente por clientReference: una referencia ya guardada no se reescribe.</summary>
    private void Insert(string clientReference, string operation, int customerId, string payloadJson, DateTime nowUtc) =>
        Execute("""
            INSERT OR IGNORE INTO PosCustomerOperations (ClientReference, Operation, ProvisionalCustomerId, PayloadJson, CreatedAtUtc)
            VALUES ($ref, $op, $id, $payload, $now);
            """,
            ("$ref", clientReference), ("$op", operation), ("$id", customerId), ("$payload", payloadJson), ("$now", nowUtc.ToString("O")));

    /// <summary>
    /// Matches only a create that is still drainable. Once it is drained or dead-lettered, this
    /// returns null.
    /// </summary>
    public LocalCustomerOperation? GetPendingCreate(int provisionalCustomerId) =>
        Query(SelectColumns + $" WHERE Operation = 'create' AND ProvisionalCustomerId = $id AND {Drainable};",
            ("$id", provisionalCustomerId)).FirstOrDefault();

    /// <summary>
    /// True when a drainable create was rewritten. False once the create has drained, has
    /// dead-lettered, or was never queued.
    /// </summary>
    public bool TryAmendPendingCreate(int provisionalCustomerId, string payloadJson) =>
        Execute($"UPDATE PosCustomerOperations SET PayloadJson = $payload WHERE Operation = 'create' AND ProvisionalCustomerId = $id AND {Drainable};",
            ("$payload", payloadJson), ("$id", provisionalCustomerId)) > 0;

    /// <summary>
    /// Newest first. CreatedAtUtc is "O" text of UTC times, which sorts in time order, and rowid
    /// breaks ties between equal stamps.
    /// </summary>
    public LocalCustomerOperation? GetLatestPendingForCustomer(int customerId) =>
        Query(SelectColumns + $" WHERE ProvisionalCustomerId = $id AND {Drainable} ORDER BY CreatedAtUtc DESC, rowid DESC LIMIT 1;",
            ("$id", customerId)).FirstOrDefault();

    /// <summary>En orden de encolado, así un alta sale antes que las correcciones que la siguen.</summary>
    public IReadOnlyList<LocalCustomerOperation> GetDrainable() =>
        Query(SelectColumns + $" WHERE {Drainable} ORDER BY CreatedAtUtc, rowid;");

    /// <summary>
    /// Dead letters that were never drained, oldest first. They are left out of GetDrainable.
    /// </summary>
    public IReadOnlyList<LocalCustomerOperation> GetDeadLettered() =>
        Query(SelectColumns + " WHERE DeadLetteredAtUtc IS NOT NULL AND DrainedAtUtc IS NULL ORDER BY DeadLetteredAtUtc;");

    public int CountDrainable() => Count($"SELECT COUNT(*) FROM PosCustomerOperations WHERE {Drainable};");

    public int CountDeadLetter() =>
        Count("SELECT COUNT(*) FROM PosCustomerOperations WHERE DeadLetteredAtUtc IS NOT NULL AND DrainedAtUtc IS NULL;");

    /// <summary>La primera marca gana.</summary>
    public void MarkDrained(string clientReference, DateTime nowUtc) =>
        Execute("UPDATE PosCustomerOperations SET DrainedAtUtc = $now WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;",
            ("$now", nowUtc.ToString("O")), ("$ref", clientReference));

    /// <summary>
    /// Counts a failed try and stores the error, but leaves the row drainable. A row already
    /// drained is not touched.
    /// </summary>
    public void MarkAttempt(string clientReference, string error) =>
        Execute("UPDATE PosCustomerOperations SET AttemptCount = AttemptCount + 1, LastError = $err WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;",
            ("$err", Truncate(error)), ("$ref", clientReference));

    /// <summary>
    /// Takes the row out of the drainable set and counts this last try as an attempt too.
    /// </summary>
    public void MarkDeadLettered(string clientReference, string error, DateTime nowUtc) =>
        Execute("""
            UPDATE PosCustomerOperations SET DeadLetteredAtUtc = $now, AttemptCount = AttemptCount + 1, LastError = $err
            WHERE ClientReference = $ref AND DrainedAtUtc IS NULL;
            """,
            ("$now", nowUtc.ToString("O")), ("$err", Truncate(error)), ("$ref", clientReference));

    /// <summary>
    /// Points a still-drainable operation at another customer id and payload. Once the operation is
    /// drained or dead-lettered, this has no effect.
    /// </summary>
    public void Retarget(string clientReference, int customerId, string payloadJson) =>
        Execute($"UPDATE PosCustomerOperations SET ProvisionalCustomerId = $id, PayloadJson = $payload WHERE ClientReference = $ref AND {Drainable};",
            ("$id", customerId), ("$payload", payloadJson), ("$ref", clientReference));

    /// <summary>
    /// Caps the stored error text at CustomerDrainClient.MaxDetailLength characters.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length > CustomerDrainClient.MaxDetailLength ? s[..CustomerDrainClient.MaxDetailLength] : s;

    private int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        // Each write opens its own connection under _writeLock and returns the number of rows
        // changed. Zero means no row matched.
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads take no lock. While a write holds the database, a read waits through busy_timeout.
    /// </summary>
    private int Count(string sql)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private List<LocalCustomerOperation> Query(string sql, params (string Name, object Value)[] parameters)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        using var reader = cmd.ExecuteReader();
        var result = new List<LocalCustomerOperation>();
        while (reader.Read())
            result.Add(Map(reader));
        return result;
    }

    /// <summary>Los ordinales siguen el orden de SelectColumns.</summary>
    private static LocalCustomerOperation Map(SqliteDataReader reader) =>
        new(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt32(2),
            reader.GetString(3),
            ParseTime(reader.GetString(4)),
            reader.IsDBNull(5) ? null : ParseTime(reader.GetString(5)),
            reader.GetInt32(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : ParseTime(reader.GetString(8)));

    /// <summary>
    /// RoundtripKind keeps the UTC kind of the "O" strings written by this class.
    /// </summary>
    private static DateTime ParseTime(string value) =>
        DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);
}
