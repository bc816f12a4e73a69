using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// The local fiscal block in the agent's SQLite file: one row (Id = 1) with the block's fiscal
/// config, its range and the cursor (NextSequential). No row means no active block. The cursor
/// moves under _writeLock inside one connection, so two sales never get the same sequential.
/// </summary>
public sealed class SqliteFiscalLeaseStore : IFiscalLeaseStore
{
    private readonly string _connectionString;
    private const string SelectColumns = "SELECT TransactionTypeCode, Establishment, EmissionPoint, Ruc, Ambiente, CodigoNumerico, TipoEmision, CodDoc, AccessKeySource, BlockStart, BlockEnd, NextSequential FROM PosFiscalLease WHERE Id = 1";
    /// <summary>
    /// This lock serializes writers of this instance only. PeekNext, GetState and Remaining read
    /// without it.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteFiscalLeaseStore(string dbPath)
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
            // Each operation opens its own connection, so every open sets the wait. A lock held by
            // another connection is waited on for up to 5 s instead of failing at once.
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
            CREATE TABLE IF NOT EXISTS PosFiscalLease (
                Id                  INTEGER PRIMARY KEY CHECK (Id = 1),
                TransactionTypeCode TEXT NOT NULL,
                Establishment       TEXT NOT NULL,
                EmissionPoint       TEXT NOT NULL,
                Ruc                 TEXT NOT NULL,
                Ambiente            TEXT NOT NULL,
                CodigoNumerico      TEXT NOT NULL,
                TipoEmision         TEXT NOT NULL,
                CodDoc              TEXT NOT NULL,
                AccessKeySource     TEXT NULL,
                BlockStart          INTEGER NOT NULL,
                BlockEnd            INTEGER NOT NULL,
                NextSequential      INTEGER NOT NULL,
                UpdatedAtUtc        TEXT NOT NULL
            );
            """;
            cmd.ExecuteNonQuery();
        }
    }

    public (FiscalLeaseConfig Config, int Sequential)? TryReserveNext()
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            var state = Read(conn, tx);
            // A cursor past BlockEnd means the block is used up. For block 1-100 with
            // NextSequential 101, no number is handed out.
            if (state.Config is null || state.NextSequential > state.BlockEnd)
                return null;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The update is conditional on the value just read. If it no longer matches, no row
            // changes and nothing is committed.
            cmd.CommandText = "UPDATE PosFiscalLease SET NextSequential = $next, UpdatedAtUtc = $now WHERE Id = 1 AND NextSequential = $current;";
            cmd.Parameters.AddWithValue("$next", state.NextSequential + 1);
            cmd.Parameters.AddWithValue("$current", state.NextSequential);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            // Returning without Commit rolls the transaction back when it is disposed.
            if (cmd.ExecuteNonQuery() != 1)
                return null;
            tx.Commit();
            // The number returned is the one before the step. A cursor at 5 returns 5 and stores
            // 6.
            return (state.Config, state.NextSequential);
        }
    }

    /// <summary>
    /// This is a read with no lock, so the number shown may already be taken when it is used. Only
    /// TryReserveNext hands numbers out.
    /// </summary>
    public (FiscalLeaseConfig Config, int Sequential)? PeekNext()
    {
        using var conn = Open();
        var state = Read(conn, null);
        return state.Config is null || state.NextSequential > state.BlockEnd
            ? null
            : (state.Config, state.NextSequential);
    }

    /// <summary>
    /// Replaces the active block (whatever was left of the previous one is dropped); the cursor
    /// starts at blockStart.
    /// </summary>
    public void ApplyBlock(FiscalLeaseConfig config, int blockStart, int blockEnd)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            INSERT OR REPLACE INTO PosFiscalLease
                (Id, TransactionTypeCode, Establishment, EmissionPoint, Ruc, Ambiente, CodigoNumerico, TipoEmision, CodDoc, AccessKeySource, BlockStart, BlockEnd, NextSequential, UpdatedAtUtc)
            VALUES (1, $tt, $est, $pto, $ruc, $amb, $cod, $tipo, $codDoc, $src, $start, $end, $start, $now);
            """;
            cmd.Parameters.AddWithValue("$tt", config.TransactionTypeCode);
            cmd.Parameters.AddWithValue("$est", config.Establishment);
            cmd.Parameters.AddWithValue("$pto", config.EmissionPoint);
            cmd.Parameters.AddWithValue("$ruc", config.Ruc);
            cmd.Parameters.AddWithValue("$amb", config.Ambiente);
            cmd.Parameters.AddWithValue("$cod", config.CodigoNumerico);
            cmd.Parameters.AddWithValue("$tipo", config.TipoEmision);
            cmd.Parameters.AddWithValue("$codDoc", config.CodDoc);
            cmd.Parameters.AddWithValue("$src", (object?)config.AccessKeySource ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$start", blockStart);
            cmd.Parameters.AddWithValue("$end", blockEnd);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Extends the active block when the new one continues it (same fiscal config, blockStart right
    /// after the current end); false otherwise, leaving the block as it was.
    /// </summary>
    public bool TryExtendBlock(FiscalLeaseConfig config, int blockStart, int blockEnd)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            var state = Read(conn, null);
            // Block 1-100 followed by 101-200 becomes 1-200 with the cursor unchanged. A new block
            // of 150-250, or one with a different config, returns false.
            if (state.Config is null || state.Config != config || blockStart != state.BlockEnd + 1 || blockEnd < blockStart)
                return false;
            using var cmd = conn.CreateCommand();
            // BlockStart and NextSequential stay as they are, so the numbers left in the current
            // range are kept.
            cmd.CommandText = "UPDATE PosFiscalLease SET BlockEnd = $end, UpdatedAtUtc = $now WHERE Id = 1;";
            cmd.Parameters.AddWithValue("$end", blockEnd);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
            return true;
        }
    }

    /// <summary>
    /// Gives the sequential back only while it is the last one handed out (the cursor sits right
    /// after it); once another number has gone out it stays consumed.
    /// </summary>
    public bool TryReleaseSequential(int sequential)
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // After 7 is handed out, the cursor is 8, and releasing 7 sets it back to 7. Once the
            // cursor is 9, releasing 7 changes nothing. The BlockStart check keeps the cursor
            // inside the range.
            cmd.CommandText = "UPDATE PosFiscalLease SET NextSequential = $seq, UpdatedAtUtc = $now WHERE Id = 1 AND NextSequential = $seq + 1 AND $seq >= BlockStart;";
            cmd.Parameters.AddWithValue("$seq", sequential);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            return cmd.ExecuteNonQuery() == 1;
        }
    }

    public FiscalLeaseState GetState()
    {
        using var conn = Open();
        return Read(conn, null);
    }

    public void ClearBlock()
    {
        lock (_writeLock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // With no row, TryReserveNext and PeekNext return null and Remaining returns 0.
            cmd.CommandText = "DELETE FROM PosFiscalLease;";
            cmd.ExecuteNonQuery();
        }
    }

    public int Remaining()
    {
        var state = GetState();
        // For block 1-100 with cursor 96, 5 remain. Once the cursor reaches 101, the result is 0.
        return state.Config is null ? 0 : Math.Max(0, state.BlockEnd - state.NextSequential + 1);
    }

    private static FiscalLeaseState Read(SqliteConnection conn, SqliteTransaction? tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = SelectColumns + ";";
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return new FiscalLeaseState(null, 0, 0, 0);
        var config = new FiscalLeaseConfig(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8));
        // Column indexes follow the order in SelectColumns.
        return new FiscalLeaseState(config, reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11));
    }
}
