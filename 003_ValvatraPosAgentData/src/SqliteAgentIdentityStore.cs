/*
 * Keeps the agent's enrolment in a one-row SQLite table. The row holds the identity IDs and a
 * credential secret that goes through the injected IDataProtector on the way in and on the way
 * out, so only its protected form is written to the file. The constructor creates the table, and
 * after that each public call opens its own connection, so the calls share nothing but the file.
 * Save overwrites the row and Clear deletes it. When the row is absent, the readers return null,
 * which is how "not enrolled" is reported.
 */
using System;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

public sealed class SqliteAgentIdentityStore : IAgentIdentityStore
{
    private readonly string _connectionString;
    /// <summary>
    /// GetCredentialSecret can only read back what Save wrote if Unprotect here can reverse what
    /// Protect produced, so the same protector setup has to be supplied each time the store is
    /// built.
    /// </summary>
    private readonly IDataProtector _protector;

    public SqliteAgentIdentityStore(string dbPath, IDataProtector protector)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        _protector = protector;
        // This runs during construction, so a database file that cannot be opened or created
        // throws from the constructor rather than on first use.
        EnsureSchema();
    }

    /// <summary>
    /// This runs a query on every read. It becomes true after the first Save and false again right
    /// after Clear.
    /// </summary>
    public bool IsEnrolled => GetIdentity() is not null;

    public AgentIdentity? GetIdentity()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT CompanyId, FacilityId, OperationPointId, CashRegisterId FROM AgentIdentity WHERE Id = 1
            """;
        using var reader = command.ExecuteReader();
        // An absent row means no Save has happened yet, or Clear removed it.
        if (!reader.Read())
        {
            return null;
        }

        // CompanyId is read with GetInt32, while the other three IDs are read with GetInt64.
        return new AgentIdentity(
            CompanyId: reader.GetInt32(0),
            FacilityId: reader.GetInt64(1),
            OperationPointId: reader.GetInt64(2),
            CashRegisterId: reader.GetInt64(3));
    }

    public string? GetCredentialSecret()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ProtectedSecret FROM AgentIdentity WHERE Id = 1";
        // When the row is missing, ExecuteScalar gives no string, so the pattern fails and null is
        // returned without calling the protector.
        return command.ExecuteScalar() is string protectedSecret ? _protector.Unprotect(protectedSecret) : null;
    }

    public void Save(AgentIdentity identity, string credentialSecret)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialSecret);

        // Protection runs before the connection is opened, so if the protector throws, the stored
        // row stays unchanged.
        var protectedSecret = _protector.Protect(credentialSecret);
        using var connection = Open();
        using var command = connection.CreateCommand();
        // This is an upsert on the fixed Id 1. The first Save inserts, and later calls replace
        // every column, so at most one enrolment exists at a time; the CHECK in the schema rejects
        // any other Id.
        command.CommandText = """
            INSERT INTO AgentIdentity (Id, CompanyId, FacilityId, OperationPointId, CashRegisterId, ProtectedSecret, SavedAtUtc)
            VALUES (1, $companyId, $facilityId, $operationPointId, $cashRegisterId, $protectedSecret, $savedAtUtc)
            ON CONFLICT(Id) DO UPDATE SET
                CompanyId = excluded.CompanyId,
                FacilityId = excluded.FacilityId,
                OperationPointId = excluded.OperationPointId,
                CashRegisterId = excluded.CashRegisterId,
                ProtectedSecret = excluded.ProtectedSecret,
                SavedAtUtc = excluded.SavedAtUtc;
            """;
        command.Parameters.AddWithValue("$companyId", identity.CompanyId);
        command.Parameters.AddWithValue("$facilityId", identity.FacilityId);
        command.Parameters.AddWithValue("$operationPointId", identity.OperationPointId);
        command.Parameters.AddWithValue("$cashRegisterId", identity.CashRegisterId);
        command.Parameters.AddWithValue("$protectedSecret", protectedSecret);
        // The save time is stored as round-trip "O" text; this class writes it but never reads it
        // back.
        command.Parameters.AddWithValue("$savedAtUtc", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    public void Clear()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Deleting a row that is not there is not an error, so Clear can be called any number of
        // times.
        command.CommandText = "DELETE FROM AgentIdentity WHERE Id = 1";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with using.
    /// </summary>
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
        // Id is an INTEGER PRIMARY KEY that the CHECK limits to 1, which is what keeps this table
        // to a single row.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS AgentIdentity (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                CompanyId INTEGER NOT NULL,
                FacilityId INTEGER NOT NULL,
                OperationPointId INTEGER NOT NULL,
                CashRegisterId INTEGER NOT NULL,
                ProtectedSecret TEXT NOT NULL,
                SavedAtUtc TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }
}
