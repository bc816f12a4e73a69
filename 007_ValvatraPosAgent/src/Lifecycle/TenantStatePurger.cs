using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>
/// Removes what belongs to the tenant: the synced catalog, the stored documents, the fiscal block
/// and its reservations, and the rows of the three outbox queues. The agent's identity, its logs,
/// its printer settings and the provisional customer id sequence (never reused) stay.
/// </summary>
public sealed class TenantStatePurger(
    string dbPath,
    ICatalogStore catalog,
    IDocumentSnapshotStore snapshots,
    IFiscalLeaseStore fiscalLease,
    ILogger<TenantStatePurger> logger) : ITenantStatePurger
{
    /// <summary>Queue tables whose stores have no clear of their own.</summary>
    private static readonly string[] QueueTables = ["PosSales", "PosSessions", "PosCustomerOperations", "PosFiscalReservations"];

    public int PurgeTenantState()
    {
        var purged = catalog.ResetOperationPointScopedState() + snapshots.Clear();
        fiscalLease.ClearBlock();

        using var connection = new SqliteConnection(AgentSqlite.ConnectionString(dbPath));
        connection.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var table in QueueTables)
        {
            using var exists = connection.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
            exists.Parameters.AddWithValue("$name", table);
            if (Convert.ToInt32(exists.ExecuteScalar()) == 0) continue;

            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = $"DELETE FROM {table};";
            purged += delete.ExecuteNonQuery();
        }

        transaction.Commit();
        logger.LogInformation("lifecycle: estado del inquilino borrado ({Rows} filas).", purged);
        return purged;
    }
}
