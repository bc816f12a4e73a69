/*
 * Numbered schema migrations, each a delegate applied to a SqliteConnection; the list holds only
 * version 1, which creates and stamps a one-row metadata table.
 */
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

public sealed record SchemaMigration(
    int Version,
    string Name,
    Action<SqliteConnection> Apply);

public static class AgentSchemaMigrations
{
    public static IReadOnlyList<SchemaMigration> All { get; } =
    [
        new SchemaMigration(1, "baseline", Baseline),
    ];

    private static void Baseline(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        // CHECK (Id = 1) allows one row; IF NOT EXISTS and DO NOTHING let reruns keep the first
        // timestamp.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS SchemaMeta (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                BaselinedAtUtc TEXT NOT NULL
            );
            INSERT INTO SchemaMeta (Id, BaselinedAtUtc) VALUES (1, strftime('%Y-%m-%dT%H:%M:%fZ','now'))
            ON CONFLICT(Id) DO NOTHING;
            """;
        command.ExecuteNonQuery();
    }
}
