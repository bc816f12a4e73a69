/*
 * Keeps the telemetry shipping checkpoint, meaning the id of the last log entry sent and the
 * result of the last push attempt, in a single SQLite row whose Id is 1. Each call runs
 * TryEnsureSchema and then opens its own connection. If the table cannot be created, GetState
 * reports id 0 and writes are dropped. SetShippedUpTo and RecordPush update separate columns, so
 * either may run first and neither overwrites the other's values.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

public sealed class SqliteTelemetryStateStore : ITelemetryStateStore
{
    private readonly string _connectionString;
    /// <summary>
    /// This is volatile so that other threads see the flag once it is set. Until then, concurrent
    /// calls may each repeat CREATE TABLE IF NOT EXISTS.
    /// </summary>
    private volatile bool _schemaReady;

    public SqliteTelemetryStateStore(string dbPath)
    {
        // The builder quotes the path, so separators inside it are not read as connection keys.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
        }.ToString();

        // Un constructor no puede lanzar: si el esquema falla, se reintenta en la siguiente llamada.
        TryEnsureSchema();
    }

    /// <summary>
    /// El esquema se valida hasta que una llamada lo logra: si falla, la siguiente reintenta y
    /// el estado se reporta vacío.
    /// </summary>
    private bool TryEnsureSchema()
    {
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
            // The exception is discarded and the flag stays false, so the next call retries the
            // CREATE.
            return false;
        }
    }

    public TelemetryPushState GetState()
    {
        // Un estado vacío hace que el próximo envío empiece desde el principio.
        if (!TryEnsureSchema())
        {
            return new TelemetryPushState(0, null, false, null);
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT LastShippedLogId, LastPushAtUtc, LastPushOk, LastError FROM TelemetryState WHERE Id = 1";

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // There is no row before the first write, which gives the same zero state as an
            // unavailable schema.
            return new TelemetryPushState(0, null, false, null);
        }

        // The column is NOT NULL DEFAULT 0, so it needs no null check.
        var last = reader.GetInt64(0);
        // This parses the "O" text written by RecordPush and keeps its DateTimeKind.
        DateTime? lastAt = reader.IsDBNull(1) ? null : DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind);
        // NULL, the case when only SetShippedUpTo has run, reads as a failed push.
        var ok = !reader.IsDBNull(2) && reader.GetInt64(2) == 1;
        var error = reader.IsDBNull(3) ? null : reader.GetString(3);

        return new TelemetryPushState(last, lastAt, ok, error);
    }

    public void SetShippedUpTo(long lastShippedLogId)
    {
        if (!TryEnsureSchema())
        {
            return;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // Only the checkpoint column is updated, so the push-outcome columns keep their values.
        command.CommandText = @"INSERT INTO TelemetryState (Id, LastShippedLogId)
VALUES (1, $id)
ON CONFLICT(Id) DO UPDATE SET LastShippedLogId = excluded.LastShippedLogId;";
        // The id is stored exactly as given, so passing a lower id moves the checkpoint backwards.
        command.Parameters.AddWithValue("$id", lastShippedLogId);
        command.ExecuteNonQuery();
    }

    public void RecordPush(bool ok, string? error, DateTime atUtc)
    {
        if (!TryEnsureSchema())
        {
            return;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // On the first insert the checkpoint starts at 0. On conflict, LastShippedLogId is not in
        // the update list, so the existing checkpoint stays.
        command.CommandText = @"INSERT INTO TelemetryState (Id, LastShippedLogId, LastPushAtUtc, LastPushOk, LastError)
VALUES (1, 0, $at, $ok, $error)
ON CONFLICT(Id) DO UPDATE SET
    LastPushAtUtc = excluded.LastPushAtUtc,
    LastPushOk = excluded.LastPushOk,
    LastError = excluded.LastError;";
        // Round-trip "O" format, matching the parse in GetState.
        command.Parameters.AddWithValue("$at", atUtc.ToString("O"));
        command.Parameters.AddWithValue("$ok", ok ? 1 : 0);
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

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
        // CHECK (Id = 1) limits the table to one row. The DEFAULT 0 fills the checkpoint whenever
        // an insert omits it.
        command.CommandText = @"CREATE TABLE IF NOT EXISTS TelemetryState (
    Id INTEGER PRIMARY KEY CHECK (Id = 1),
    LastShippedLogId INTEGER NOT NULL DEFAULT 0,
    LastPushAtUtc TEXT NULL,
    LastPushOk INTEGER NULL,
    LastError TEXT NULL
);";
        command.ExecuteNonQuery();
    }
}
