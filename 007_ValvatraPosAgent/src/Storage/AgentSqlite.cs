using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Storage;

/// <summary>The agent's one SQLite file, opened the way 003's stores open it.</summary>
public static class AgentSqlite
{
    public const string FileName = "agent.db";

    public static string ConnectionString(string dbPath) =>
        new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
}
