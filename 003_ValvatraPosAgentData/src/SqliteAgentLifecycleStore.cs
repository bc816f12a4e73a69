/*
 * Persists the agent's lifecycle state as the enum member's name in a one-row SQLite table, which
 * the constructor creates. GetState falls back to Unpaired whenever nothing usable is stored.
 * SetState overwrites the single row with the new name and a UTC timestamp.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

public sealed class SqliteAgentLifecycleStore : IAgentLifecycleStore
{
    private readonly string _connectionString;

    public SqliteAgentLifecycleStore(string dbPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        EnsureSchema();
    }

    public AgentLifecycleState GetState()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT State FROM AgentLifecycle WHERE Id = 1";
        // An absent row and text that does not parse back into a member both fall back to Unpaired
        // instead of throwing.
        return command.ExecuteScalar() is string value &&
               Enum.TryParse<AgentLifecycleState>(value, out var state)
            ? state
            : AgentLifecycleState.Unpaired;
    }

    public void SetState(AgentLifecycleState state)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // This is an upsert on Id 1: the first call inserts and later calls replace the state, so
        // there is never more than one stored state.
        command.CommandText = """
            INSERT INTO AgentLifecycle (Id, State, UpdatedAtUtc)
            VALUES (1, $state, $updatedAtUtc)
            ON CONFLICT(Id) DO UPDATE SET
                State = excluded.State,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """;
        // The state is stored by name, not by number, and GetState's Enum.TryParse reads that name
        // back. If a member is renamed, rows that hold the old name read as Unpaired.
        command.Parameters.AddWithValue("$state", state.ToString());
        command.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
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
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS AgentLifecycle (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                State TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }
}
