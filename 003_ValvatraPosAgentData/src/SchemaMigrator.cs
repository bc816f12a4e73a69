using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

/// <summary>
/// Aplica con orden migraciones numeradas sobre el SQLite del agente y usa
/// <c>PRAGMA user_version</c> como marca del esquema aplicado: migrar corta
/// en la primera que falla y es idempotente.
/// Mismo oficio que la inicialización de <see cref="SqliteAgentLogStore"/>,
/// pero versionado — y, como aquí el registrador no corre, un fallo se
/// devuelve al llamador (el arranque) en lugar de tragarlo.
/// </summary>
public sealed class SchemaMigrator
{
    private readonly string _connectionString;
    private readonly IReadOnlyList<SchemaMigration> _migrations;

    /// <param name="migrations">Migraciones en cualquier orden; las versiones deben ser únicas.</param>
    public SchemaMigrator(string dbPath, IEnumerable<SchemaMigration> migrations)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        // Sorting fixes the apply order by ascending version, whatever order the caller passes.
        _migrations = migrations.OrderBy(m => m.Version).ToList();
        // Rejected because user_version stores one number per step, so a second migration with the
        // same version would be skipped once the first one ran.
        if (_migrations.Select(m => m.Version).Distinct().Count() != _migrations.Count)
        {
            throw new ArgumentException("Versiones de migración duplicadas.", nameof(migrations));
        }
    }

    /// <summary>
    /// Aplica las migraciones pendientes. Cada una corre y su versión queda
    /// registrada en la misma transacción. Devuelve los nombres aplicados.
    /// </summary>
    public IReadOnlyList<string> Migrate()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var current = GetUserVersion(connection);
        var applied = new List<string>();
        // Only versions above the stored one run, so a new migration needs a number higher than
        // any already applied.
        foreach (var migration in _migrations.Where(m => m.Version > current))
        {
            // If Apply throws, the transaction is disposed uncommitted and user_version keeps the
            // last good number. The exception also stops the loop.
            using var tx = connection.BeginTransaction();
            migration.Apply(connection);
            SetUserVersion(connection, migration.Version);
            tx.Commit();
            applied.Add(migration.Name);
        }

        return applied;
    }

    /// <summary>Versión del esquema (0 = base virgen).</summary>
    public int CurrentVersion()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return GetUserVersion(connection);
    }

    private static int GetUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void SetUserVersion(SqliteConnection connection, int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version};";
        command.ExecuteNonQuery();
    }
}
