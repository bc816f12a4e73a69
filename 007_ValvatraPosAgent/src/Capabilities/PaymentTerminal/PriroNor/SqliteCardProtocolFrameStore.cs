using System.Globalization;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Bitácora de tramas en <c>agent.db</c> (tabla <c>CardProtocolFrames</c>, creada aquí como las
/// demás tablas del terminal). La fila se escribe antes de enviar y se cierra por su Id con la
/// respuesta; Seq numera las tramas de cada terminal.
/// </summary>
public sealed class SqliteCardProtocolFrameStore : ICardProtocolFrameStore
{
    private const string SelectColumns =
        "SELECT Id, JobId, Mid, Tid, Seq, OperationType, TransactionType, SentFrame, ReceivedFrame, MessageResponseCode, AuthorizerResponseCode, CreatedAtUtc, RespondedAtUtc FROM CardProtocolFrames";

    private readonly string _connectionString;
    private readonly object _writeLock = new();

    public SqliteCardProtocolFrameStore(string dbPath)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        // Table and indexes are created on construction, so every method can assume they exist.
        EnsureSchema();
    }

    public Task<long> WriteBeforeSendAsync(ProtocolFrameIntent intent, CancellationToken cancellationToken = default)
    {
        // Serializes inserts within this instance, so two frames cannot read the same MAX(Seq).
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Seq is computed inside the insert as MAX(Seq) + 1 for the same Mid/Tid, with null
            // and '' folded into one key. Example: rows with Seq 1, 2 and 3 for a terminal give 4;
            // a terminal's first frame gets 1.
            command.CommandText = """
                INSERT INTO CardProtocolFrames (JobId, Mid, Tid, Seq, OperationType, TransactionType, SentFrame, CreatedAtUtc)
                VALUES ($jobId, $mid, $tid,
                        (SELECT IFNULL(MAX(Seq), 0) + 1 FROM CardProtocolFrames WHERE IFNULL(Mid, '') = IFNULL($mid, '') AND IFNULL(Tid, '') = IFNULL($tid, '')),
                        $operation, $transaction, $sent, $now);
                SELECT last_insert_rowid();
                """;
            command.Parameters.AddWithValue("$jobId", (object?)intent.JobId ?? DBNull.Value);
            command.Parameters.AddWithValue("$mid", (object?)intent.Mid ?? DBNull.Value);
            command.Parameters.AddWithValue("$tid", (object?)intent.Tid ?? DBNull.Value);
            command.Parameters.AddWithValue("$operation", (object?)intent.OperationType ?? DBNull.Value);
            command.Parameters.AddWithValue("$transaction", (object?)intent.TransactionType ?? DBNull.Value);
            command.Parameters.AddWithValue("$sent", intent.SentFrame);
            // Stored as round-trip "O" text; Map parses it back with RoundtripKind so the Utc kind
            // survives.
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // last_insert_rowid on this same connection returns the new Id, which
            // WriteOnResponseAsync later uses to close the row.
            return Task.FromResult(Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
        }
    }

    public Task WriteOnResponseAsync(long frameId, string receivedFrame, string messageResponseCode,
        string authorizerResponseCode, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE CardProtocolFrames
                SET ReceivedFrame = $received, MessageResponseCode = $message, AuthorizerResponseCode = $authorizer, RespondedAtUtc = $now
                WHERE Id = $id;
                """;
            command.Parameters.AddWithValue("$received", (object?)receivedFrame ?? DBNull.Value);
            command.Parameters.AddWithValue("$message", (object?)messageResponseCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$authorizer", (object?)authorizerResponseCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$id", frameId);
            // An unknown Id updates no row and raises no error.
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    public Task<ProtocolFrame?> GetLastForTerminalAsync(string mid, string tid, CancellationToken cancellationToken = default)
    {
        // Reads take no lock; each call opens its own connection.
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Plain equality never matches a null Mid or Tid, unlike the null folding used for Seq.
        // The (Mid, Tid, Id) index serves this lookup.
        command.CommandText = SelectColumns + " WHERE Mid = $mid AND Tid = $tid ORDER BY Id DESC LIMIT 1;";
        command.Parameters.AddWithValue("$mid", mid);
        command.Parameters.AddWithValue("$tid", tid);
        using var reader = command.ExecuteReader();
        return Task.FromResult(reader.Read() ? Map(reader) : null);
    }

    public Task<IReadOnlyList<ProtocolFrame>> GetByJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE JobId = $jobId ORDER BY Id;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        var frames = new List<ProtocolFrame>();
        while (reader.Read())
        {
            frames.Add(Map(reader));
        }

        return Task.FromResult<IReadOnlyList<ProtocolFrame>>(frames);
    }

    /// <summary>
    /// Ordinals follow the column order in SelectColumns; change both together.
    /// </summary>
    private static ProtocolFrame Map(SqliteDataReader reader) => new(
        Id: reader.GetInt64(0),
        JobId: reader.IsDBNull(1) ? null : reader.GetString(1),
        Mid: reader.IsDBNull(2) ? null : reader.GetString(2),
        Tid: reader.IsDBNull(3) ? null : reader.GetString(3),
        Seq: reader.GetInt64(4),
        OperationType: reader.IsDBNull(5) ? null : reader.GetString(5),
        TransactionType: reader.IsDBNull(6) ? null : reader.GetString(6),
        SentFrame: reader.GetString(7),
        ReceivedFrame: reader.IsDBNull(8) ? null : reader.GetString(8),
        MessageResponseCode: reader.IsDBNull(9) ? null : reader.GetString(9),
        AuthorizerResponseCode: reader.IsDBNull(10) ? null : reader.GetString(10),
        CreatedAtUtc: DateTime.Parse(reader.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        RespondedAtUtc: reader.IsDBNull(12)
            ? null
            : DateTime.Parse(reader.GetString(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var busyTimeout = connection.CreateCommand();
        // Waits up to 5000 ms on a locked database instead of failing at once with SQLITE_BUSY.
        busyTimeout.CommandText = "PRAGMA busy_timeout = 5000;";
        busyTimeout.ExecuteNonQuery();
        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS CardProtocolFrames (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                JobId TEXT NULL,
                Mid TEXT NULL,
                Tid TEXT NULL,
                Seq INTEGER NOT NULL,
                OperationType TEXT NULL,
                TransactionType TEXT NULL,
                SentFrame TEXT NOT NULL,
                ReceivedFrame TEXT NULL,
                MessageResponseCode TEXT NULL,
                AuthorizerResponseCode TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                RespondedAtUtc TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_CardProtocolFrames_Terminal ON CardProtocolFrames (Mid, Tid, Id);
            CREATE INDEX IF NOT EXISTS IX_CardProtocolFrames_Job ON CardProtocolFrames (JobId);
            """;
        command.ExecuteNonQuery();
    }
}
