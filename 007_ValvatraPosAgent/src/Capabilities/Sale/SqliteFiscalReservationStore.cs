using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Local fiscal reservations keyed by ClientReference (PosFiscalReservations). Insert is a no-op
/// when the reference already holds a row: the stored reservation is returned unchanged. A
/// Released row taken again gets the new number, key and state Pending, so every number drawn
/// from the block is recorded.
/// </summary>
public sealed class SqliteFiscalReservationStore : IFiscalReservationStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Column order must match the indexes read in Map.
    /// </summary>
    private const string SelectColumns = "SELECT ClientReference, SessionClientReference, Sequential, DocumentNumber, AccessKey, State, CreatedAtUtc, SettledAtUtc FROM PosFiscalReservations";
    private readonly object _writeLock = new();

    public SqliteFiscalReservationStore(string dbPath)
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
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }
        return connection;
    }

    private void EnsureSchema()
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PosFiscalReservations (
                ClientReference        TEXT PRIMARY KEY,
                SessionClientReference TEXT NOT NULL,
                Sequential             INTEGER NOT NULL,
                DocumentNumber         TEXT NOT NULL,
                AccessKey              TEXT NOT NULL,
                State                  TEXT NOT NULL,
                CreatedAtUtc           TEXT NOT NULL,
                SettledAtUtc           TEXT NULL
            );
            """;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads take no lock and use a connection of their own.
    /// </summary>
    public FiscalReservation? Get(string clientReference)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE ClientReference = $ref;";
        cmd.Parameters.AddWithValue("$ref", clientReference);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    public FiscalReservation Insert(string clientReference, string sessionClientReference, int sequential,
        string documentNumber, string accessKey, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // On a duplicate reference, the row is overwritten only when it is Released. A Pending
            // or settled row keeps its first number, key and timestamps, so a retried sale does
            // not get a second number.
            cmd.CommandText = """
            INSERT INTO PosFiscalReservations (ClientReference, SessionClientReference, Sequential, DocumentNumber, AccessKey, State, CreatedAtUtc)
            VALUES ($ref, $sref, $seq, $doc, $key, $state, $now)
            ON CONFLICT (ClientReference) DO UPDATE SET
                SessionClientReference = excluded.SessionClientReference, Sequential = excluded.Sequential,
                DocumentNumber = excluded.DocumentNumber, AccessKey = excluded.AccessKey, State = excluded.State,
                CreatedAtUtc = excluded.CreatedAtUtc, SettledAtUtc = NULL
            WHERE PosFiscalReservations.State = $released;
            """;
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.Parameters.AddWithValue("$sref", sessionClientReference);
            cmd.Parameters.AddWithValue("$seq", sequential);
            cmd.Parameters.AddWithValue("$doc", documentNumber);
            cmd.Parameters.AddWithValue("$key", accessKey);
            cmd.Parameters.AddWithValue("$state", FiscalReservationStates.Pending);
            cmd.Parameters.AddWithValue("$released", FiscalReservationStates.Released);
            // Times are stored as round-trip "O" strings, and Map reads them back with
            // RoundtripKind.
            cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            cmd.ExecuteNonQuery();
            // The row is read back instead of built from the arguments. On a conflict that did not
            // update, it holds the earlier number, so callers must compare Sequential to know
            // whether theirs was recorded.
            return Get(clientReference)!;
        }
    }

    public void Settle(string clientReference, string state, DateTime nowUtc)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Any state is written unconditionally. An unknown reference updates nothing and
            // raises no error.
            cmd.CommandText = "UPDATE PosFiscalReservations SET State = $state, SettledAtUtc = $now WHERE ClientReference = $ref;";
            cmd.Parameters.AddWithValue("$state", state);
            cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$ref", clientReference);
            cmd.ExecuteNonQuery();
        }
    }

    private static FiscalReservation Map(SqliteDataReader reader)
    {
        return new FiscalReservation(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt32(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            DateTime.Parse(reader.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
            reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind));
    }
}
