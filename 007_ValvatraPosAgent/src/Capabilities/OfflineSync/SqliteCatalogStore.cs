using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Custodia local del catálogo en <c>agent.db</c>: productos (con sus unidades, como JSON),
/// impuestos, unidades, clientes (del servidor y recordados en la caja), el orden de destacados,
/// los snapshots JSON por <c>CacheKey</c>, el estado de sync por colección y el log de sync.
/// Crea sus tablas con <c>EnsureSchema</c>; una conexión por operación, escrituras serializadas.
/// </summary>
public sealed class SqliteCatalogStore : ICatalogStore
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading. JSON written here must be read
    /// back with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is the only snapshot that goes through the protector. Read it with GetDeviceConfig, not
    /// with a plain snapshot read.
    /// </summary>
    private const string DeviceConfigKey = "device-config";

    private readonly string _connectionString;
    private readonly IDeviceConfigProtector _protector;
    private readonly object _writeLock = new();

    public SqliteCatalogStore(string dbPath, IDeviceConfigProtector protector)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        _protector = protector;
        EnsureSchema();
    }

    public void UpsertProducts(IReadOnlyCollection<CatalogProduct> products)
    {
        // The whole batch runs in one transaction, so a failure rolls back every product in it.
        // The full product is kept as JSON, and the columns only feed searches and filters.
        Write((connection, transaction) =>
        {
            foreach (var product in products)
            {
                Execute(connection, transaction, @"
INSERT INTO CatalogProducts (ProductId, Sku, Description, IsActive, EsPreparadoKit, Json)
VALUES ($id, $sku, $description, $active, $kit, $json)
ON CONFLICT (ProductId) DO UPDATE SET
    Sku = excluded.Sku, Description = excluded.Description, IsActive = excluded.IsActive,
    EsPreparadoKit = excluded.EsPreparadoKit, Json = excluded.Json;",
                    ("$id", product.ProductId), ("$sku", product.Sku ?? ""), ("$description", product.Description ?? ""),
                    ("$active", product.IsActive), ("$kit", product.EsPreparadoKit),
                    ("$json", JsonSerializer.Serialize(product, Json)));
            }
        });
    }

    public void DeactivateProducts(IReadOnlyCollection<int> productIds)
    {
        // Only the IsActive column changes. The JSON keeps its old flag, which ReadProducts
        // overrides. Unknown ids change nothing.
        Write((connection, transaction) =>
        {
            foreach (var id in productIds)
            {
                Execute(connection, transaction,
                    "UPDATE CatalogProducts SET IsActive = 0 WHERE ProductId = $id;", ("$id", id));
            }
        });
    }

    /// <summary>
    /// This is a full replacement: rows missing from the list are gone, and an empty list empties
    /// the table.
    /// </summary>
    public void ReplaceTaxes(IReadOnlyCollection<CatalogTax> taxes) =>
        ReplaceRows("CatalogTaxes", "TaxId", taxes.Select(t => (t.TaxId, JsonSerializer.Serialize(t, Json))));

    public void ReplaceUnits(IReadOnlyCollection<CatalogUnit> units) =>
        ReplaceRows("CatalogUnits", "UnitOfMeasureId", units.Select(u => (u.UnitOfMeasureId, JsonSerializer.Serialize(u, Json))));

    /// <summary>
    /// Replaces the server's customers. Locally remembered ones stay (unless last seen on or
    /// before <paramref name="keepLocalSeenAfterUtc"/>); a server row keeps its local mark.
    /// </summary>
    public void ReplaceCustomers(IReadOnlyCollection<CatalogCustomer> customers, DateTime? keepLocalSeenAfterUtc = null)
    {
        Write((connection, transaction) =>
        {
            // Server rows are removed first. Local rows stay unless the cutoff below drops them.
            Execute(connection, transaction, "DELETE FROM CatalogCustomers WHERE IsLocal = 0;");
            if (keepLocalSeenAfterUtc.HasValue)
            {
                // The test is <=, so a local row seen exactly at the cutoff is dropped. The dates
                // compare as "O" text.
                Execute(connection, transaction, "DELETE FROM CatalogCustomers WHERE IsLocal = 1 AND SeenAtUtc <= $keep;",
                    ("$keep", keepLocalSeenAfterUtc.Value.ToString("O")));
            }

            foreach (var customer in customers)
            {
                // With local: false, IsLocal takes the MAX, so an existing local mark survives and
                // SeenAtUtc keeps its old value.
                UpsertCustomer(connection, transaction, customer, local: false, seenAtUtc: null);
            }
        });
    }

    /// <summary>
    /// Sets the local mark and stamps SeenAtUtc, even on a row that came from the server.
    /// </summary>
    public void UpsertLocalCustomer(CatalogCustomer customer, DateTime seenAtUtc) =>
        Write((connection, transaction) => UpsertCustomer(connection, transaction, customer, local: true, seenAtUtc));

    /// <summary>
    /// Removes only rows that carry the local mark. A row from the server alone stays.
    /// </summary>
    public void RemoveLocalCustomer(int customerId) =>
        Write((connection, transaction) => Execute(connection, transaction,
            "DELETE FROM CatalogCustomers WHERE CustomerId = $id AND IsLocal = 1;", ("$id", customerId)));

    /// <summary>
    /// Discards every business row of the previous company/operation point and the sync state of
    /// every collection but the scope itself, so the next run hydrates from scratch. The sync log
    /// stays.
    /// </summary>
    public int ResetOperationPointScopedState()
    {
        var removed = 0;
        Write((connection, transaction) =>
        {
            // The table names come from this fixed list, not from input.
            foreach (var table in new[] { "CatalogProducts", "CatalogTaxes", "CatalogUnits", "CatalogCustomers", "CatalogFeatured", "CatalogSnapshots" })
            {
                removed += Execute(connection, transaction, $"DELETE FROM {table};");
            }

            // Only catalog-scope keeps its sync state. CatalogSyncLog is not in the list above.
            removed += Execute(connection, transaction, "DELETE FROM CatalogSyncState WHERE Collection <> 'catalog-scope';");
        });
        return removed;
    }

    public int CountCollection(string collection)
    {
        // A known collection counts its table. Any other name counts snapshots under that
        // CacheKey, which is a primary key, so the result is 0 or 1.
        var table = collection switch
        {
            "products" => "CatalogProducts",
            "taxes" => "CatalogTaxes",
            "units" => "CatalogUnits",
            "customers" => "CatalogCustomers",
            "featured" => "CatalogFeatured",
            _ => null,
        };
        using var connection = Open();
        return table is null
            ? Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM CatalogSnapshots WHERE CacheKey = $key;", ("$key", collection)))
            : Convert.ToInt32(Scalar(connection, $"SELECT COUNT(*) FROM {table};"));
    }

    public void SaveReceiptConfig(AgentReceiptConfig config) =>
        SaveSnapshot("receipt-config", JsonSerializer.Serialize(config, Json));

    public AgentReceiptConfig GetReceiptConfig()
    {
        var json = GetSnapshot("receipt-config");
        return json is null ? null : JsonSerializer.Deserialize<AgentReceiptConfig>(json, Json);
    }

    /// <summary>The device config goes through <see cref="IDeviceConfigProtector"/> (DPAPI on Windows).</summary>
    public void SaveDeviceConfig(string json) => SaveSnapshot(DeviceConfigKey, _protector.Protect(json));

    /// <summary>
    /// Reverses SaveDeviceConfig. Returns null when no device config is stored.
    /// </summary>
    public string GetDeviceConfig()
    {
        var stored = GetSnapshot(DeviceConfigKey);
        return stored is null ? null : _protector.Unprotect(stored);
    }

    /// <summary>
    /// Plain snapshots are stored and returned as given. A get returns null when the key is absent.
    /// </summary>
    public void SavePaymentCatalog(string json) => SaveSnapshot("payment-catalog", json);

    public string GetPaymentCatalog() => GetSnapshot("payment-catalog");

    public void SavePromotionsSnapshot(string json) => SaveSnapshot("promotions", json);

    public void SaveCombosSnapshot(string json) => SaveSnapshot("combos", json);

    public void SaveCustomerFormCatalogSnapshot(string json) => SaveSnapshot("customer-form-catalog", json);

    public void SaveSalespersonsSnapshot(string json) => SaveSnapshot("salespersons", json);

    public string GetPromotionsSnapshot() => GetSnapshot("promotions");

    public string GetCombosSnapshot() => GetSnapshot("combos");

    public string GetCustomerFormCatalogSnapshot() => GetSnapshot("customer-form-catalog");

    public string GetSalespersonsSnapshot() => GetSnapshot("salespersons");

    public void SaveAssignmentsSnapshot(string json) => SaveSnapshot("assignments", json);

    public string GetAssignmentsSnapshot() => GetSnapshot("assignments");

    public void SaveCardBinsSnapshot(string json) => SaveSnapshot("card-bins", json);

    public string GetCardBinsSnapshot() => GetSnapshot("card-bins");

    /// <summary>
    /// By code or name (legal or trade), the default (anonymous) customer first, then by legal
    /// name. A blank term lists from the start.
    /// </summary>
    public IReadOnlyList<CatalogCustomer> SearchCustomers(string term, int limit)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT CustomerId, Code, LegalName, TradeName, PersonType, IdTypeCode, TaxId, CustomerTypeId, IsDefault
FROM CatalogCustomers
WHERE $term = ''
   OR instr(lower(Code), $term) > 0
   OR instr(lower(LegalName), $term) > 0
   OR instr(lower(IFNULL(TradeName, '')), $term) > 0
ORDER BY IsDefault DESC, LegalName, CustomerId
LIMIT $limit;";
        // The term is trimmed and folded with ToLowerInvariant, matching the custom lower() on the
        // columns. A null term searches as blank. The match is a substring test (instr), not a
        // prefix test.
        command.Parameters.AddWithValue("$term", (term ?? "").Trim().ToLowerInvariant());
        command.Parameters.AddWithValue("$limit", limit);

        using var reader = command.ExecuteReader();
        var customers = new List<CatalogCustomer>();
        while (reader.Read())
        {
            // Ordinals follow the column order of the SELECT above.
            customers.Add(new CatalogCustomer(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetInt32(7), reader.GetBoolean(8)));
        }

        return customers;
    }

    /// <summary>Active products whose SKU or description holds the term, by description.</summary>
    public IReadOnlyList<CatalogProduct> SearchProducts(string term, int limit, int offset = 0, bool onlyPrepared = false) =>
        ReadProducts(@"
SELECT Json, IsActive FROM CatalogProducts
WHERE IsActive = 1
  AND ($onlyPrepared = 0 OR EsPreparadoKit = 1)
  AND ($term = '' OR instr(lower(Sku), $term) > 0 OR instr(lower(Description), $term) > 0)
ORDER BY Description, ProductId
LIMIT $limit OFFSET $offset;",
            ("$term", (term ?? "").Trim().ToLowerInvariant()), ("$onlyPrepared", onlyPrepared), ("$limit", limit), ("$offset", offset));

    /// <summary>The stored products among the ids (deactivated ones too, with IsActive false).</summary>
    public IReadOnlyList<CatalogProduct> GetProductsByIds(IReadOnlyCollection<int> productIds) =>
        ReadProducts("SELECT Json, IsActive FROM CatalogProducts WHERE ProductId IN (SELECT value FROM json_each($ids)) ORDER BY ProductId;",
            ("$ids", JsonSerializer.Serialize(productIds)));

    /// <summary>
    /// Position is the list index. INSERT OR IGNORE keeps the first position of a repeated id: [7,
    /// 3, 7] stores 7 at 0 and 3 at 1. Ids with no stored product are kept but dropped on read by
    /// the join.
    /// </summary>
    public void ReplaceFeaturedProducts(IReadOnlyList<int> orderedProductIds)
    {
        Write((connection, transaction) =>
        {
            Execute(connection, transaction, "DELETE FROM CatalogFeatured;");
            for (var i = 0; i < orderedProductIds.Count; i++)
            {
                Execute(connection, transaction, "INSERT OR IGNORE INTO CatalogFeatured (ProductId, Position) VALUES ($id, $position);",
                    ("$id", orderedProductIds[i]), ("$position", i));
            }
        });
    }

    /// <summary>The featured products in their order, only those stored and active.</summary>
    public IReadOnlyList<CatalogProduct> GetFeaturedProducts() =>
        ReadProducts(@"
SELECT p.Json, p.IsActive FROM CatalogFeatured f JOIN CatalogProducts p ON p.ProductId = f.ProductId
WHERE p.IsActive = 1 ORDER BY f.Position;");

    public CatalogSyncState GetSyncState(string collection)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT LastSyncAtUtc, Cursor FROM CatalogSyncState WHERE Collection = $collection;";
        command.Parameters.AddWithValue("$collection", collection);
        using var reader = command.ExecuteReader();
        // Null when the collection has no row, for example after ResetOperationPointScopedState.
        return reader.Read()
            ? new CatalogSyncState(collection, ParseDate(reader, 0), reader.IsDBNull(1) ? null : reader.GetString(1))
            : null;
    }

    /// <summary>
    /// One row per collection. A null cursor overwrites the stored one.
    /// </summary>
    public void SetSyncState(string collection, DateTime lastSyncAtUtc, string? cursor) =>
        Write((connection, transaction) => Execute(connection, transaction, @"
INSERT INTO CatalogSyncState (Collection, LastSyncAtUtc, Cursor) VALUES ($collection, $last, $cursor)
ON CONFLICT (Collection) DO UPDATE SET LastSyncAtUtc = excluded.LastSyncAtUtc, Cursor = excluded.Cursor;",
            ("$collection", collection), ("$last", lastSyncAtUtc.ToString("O")), ("$cursor", cursor)));

    /// <summary>
    /// Each call adds one row, and nothing here trims the log. A null finishedAtUtc is stored as
    /// NULL.
    /// </summary>
    public void AppendSyncLog(
        string jobId,
        DateTime startedAtUtc,
        DateTime? finishedAtUtc,
        string result,
        int productsUpserted,
        int productsDeactivated,
        int taxesUpserted,
        int unitsUpserted,
        string? errorCode,
        string? errorMessage) =>
        Write((connection, transaction) => Execute(connection, transaction, @"
INSERT INTO CatalogSyncLog (JobId, StartedAtUtc, FinishedAtUtc, Result, ProductsUpserted, ProductsDeactivated,
    TaxesUpserted, UnitsUpserted, ErrorCode, ErrorMessage)
VALUES ($jobId, $started, $finished, $result, $productsUpserted, $productsDeactivated, $taxes, $units, $errorCode, $errorMessage);",
            ("$jobId", jobId), ("$started", startedAtUtc.ToString("O")), ("$finished", finishedAtUtc?.ToString("O")),
            ("$result", result), ("$productsUpserted", productsUpserted), ("$productsDeactivated", productsDeactivated),
            ("$taxes", taxesUpserted), ("$units", unitsUpserted), ("$errorCode", errorCode), ("$errorMessage", errorMessage)));

    /// <summary>
    /// Newest first; <c>NextCursor</c> is the id to pass as <paramref name="beforeId"/> for the
    /// next page, null on the last one.
    /// </summary>
    public SyncLogPage GetSyncLogPage(int limit, long? beforeId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT Id, JobId, StartedAtUtc, FinishedAtUtc, Result, ProductsUpserted, ProductsDeactivated, TaxesUpserted, UnitsUpserted,
    ErrorCode, ErrorMessage
FROM CatalogSyncLog WHERE ($before IS NULL OR Id < $before) ORDER BY Id DESC LIMIT $take;";
        // A null beforeId is bound as NULL, so the first page starts from the newest row.
        command.Parameters.AddWithValue("$before", (object?)beforeId ?? DBNull.Value);
        // Reads one row past the limit to learn whether another page exists. For example, limit 20
        // reads up to 21 rows; when 21 come back, the 21st is dropped and the id of the 20th
        // becomes NextCursor.
        command.Parameters.AddWithValue("$take", limit + 1);

        using var reader = command.ExecuteReader();
        var entries = new List<SyncLogEntry>();
        while (reader.Read())
        {
            entries.Add(new SyncLogEntry(
                reader.GetInt64(0), reader.GetString(1), ParseDate(reader, 2)!.Value, ParseDate(reader, 3), reader.GetString(4),
                reader.GetInt32(5), reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8),
                reader.IsDBNull(9) ? null : reader.GetString(9), reader.IsDBNull(10) ? null : reader.GetString(10)));
        }

        if (entries.Count <= limit)
        {
            return new SyncLogPage(entries, null);
        }

        entries.RemoveAt(limit);
        return new SyncLogPage(entries, entries[^1].Id);
    }

    /// <summary>
    /// IsLocal only ever rises (MAX), and a null SeenAtUtc keeps the stored one, so a server
    /// refresh never drops a local mark. Nulls in required text columns are stored as empty text.
    /// </summary>
    private void UpsertCustomer(SqliteConnection connection, SqliteTransaction transaction, CatalogCustomer customer, bool local, DateTime? seenAtUtc) =>
        Execute(connection, transaction, @"
INSERT INTO CatalogCustomers (CustomerId, Code, LegalName, TradeName, PersonType, IdTypeCode, TaxId, CustomerTypeId, IsDefault, IsLocal, SeenAtUtc)
VALUES ($id, $code, $legalName, $tradeName, $personType, $idTypeCode, $taxId, $typeId, $isDefault, $local, $seen)
ON CONFLICT (CustomerId) DO UPDATE SET
    Code = excluded.Code, LegalName = excluded.LegalName, TradeName = excluded.TradeName,
    PersonType = excluded.PersonType, IdTypeCode = excluded.IdTypeCode, TaxId = excluded.TaxId,
    CustomerTypeId = excluded.CustomerTypeId, IsDefault = excluded.IsDefault,
    IsLocal = MAX(CatalogCustomers.IsLocal, excluded.IsLocal),
    SeenAtUtc = IFNULL(excluded.SeenAtUtc, CatalogCustomers.SeenAtUtc);",
            ("$id", customer.CustomerId), ("$code", customer.Code ?? ""), ("$legalName", customer.LegalName ?? ""),
            ("$tradeName", customer.TradeName), ("$personType", customer.PersonType ?? ""), ("$idTypeCode", customer.IdTypeCode),
            ("$taxId", customer.TaxId), ("$typeId", customer.CustomerTypeId), ("$isDefault", customer.IsDefault),
            ("$local", local), ("$seen", seenAtUtc?.ToString("O")));

    /// <summary>
    /// Deletes and reinserts in one transaction, so a reader sees either the old set or the new
    /// one. OR REPLACE lets a repeated id keep its last JSON.
    /// </summary>
    private void ReplaceRows(string table, string idColumn, IEnumerable<(int Id, string Json)> rows)
    {
        Write((connection, transaction) =>
        {
            Execute(connection, transaction, $"DELETE FROM {table};");
            foreach (var (id, json) in rows)
            {
                Execute(connection, transaction, $"INSERT OR REPLACE INTO {table} ({idColumn}, Json) VALUES ($id, $json);",
                    ("$id", id), ("$json", json));
            }
        });
    }

    /// <summary>
    /// UpdatedAtUtc comes from DateTime.UtcNow, not from an injected clock.
    /// </summary>
    private void SaveSnapshot(string key, string json) =>
        Write((connection, transaction) => Execute(connection, transaction, @"
INSERT INTO CatalogSnapshots (CacheKey, Json, UpdatedAtUtc) VALUES ($key, $json, $now)
ON CONFLICT (CacheKey) DO UPDATE SET Json = excluded.Json, UpdatedAtUtc = excluded.UpdatedAtUtc;",
            ("$key", key), ("$json", json), ("$now", DateTime.UtcNow.ToString("O"))));

    private string GetSnapshot(string key)
    {
        using var connection = Open();
        // With no matching row, ExecuteScalar returns null, and the as cast passes that null
        // through.
        return Scalar(connection, "SELECT Json FROM CatalogSnapshots WHERE CacheKey = $key;", ("$key", key)) as string;
    }

    private List<CatalogProduct> ReadProducts(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);
        using var reader = command.ExecuteReader();
        var products = new List<CatalogProduct>();
        while (reader.Read())
        {
            // IsActive lives in its column: a deactivation does not rewrite the product's JSON.
            products.Add(JsonSerializer.Deserialize<CatalogProduct>(reader.GetString(0), Json)! with { IsActive = reader.GetBoolean(1) });
        }

        return products;
    }

    private void Write(Action<SqliteConnection, SqliteTransaction> write)
    {
        // Each write gets its own connection and transaction under _writeLock. If write throws,
        // Commit is skipped and disposing the transaction rolls it back.
        lock (_writeLock)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            write(connection, transaction);
            transaction.Commit();
        }
    }

    /// <summary>
    /// The transaction is null only for schema setup, which runs outside Write.
    /// </summary>
    private static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        AddParameters(command, parameters);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);
        return command.ExecuteScalar();
    }

    private static void AddParameters(SqliteCommand command, (string Name, object? Value)[] parameters)
    {
        foreach (var (name, value) in parameters)
        {
            // A C# null is bound as DBNull.Value so that it reaches SQL as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// A NULL column gives null. The "O" text parses back with its UTC kind.
    /// </summary>
    private static DateTime? ParseDate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite's own lower() folds ASCII only; the searches fold the term with .NET, so the
        // columns are folded the same way (CAFÉ → café).
        connection.CreateFunction("lower", (string? value) => value?.ToLowerInvariant(), isDeterministic: true);
        using var busyTimeout = connection.CreateCommand();
        busyTimeout.CommandText = "PRAGMA busy_timeout = 5000;";
        // A locked database is waited on for up to 5000 ms, for this connection only.
        busyTimeout.ExecuteNonQuery();
        return connection;
    }

    private void EnsureSchema()
    {
        // Runs from the constructor without _writeLock, before the instance is handed out.
        using var connection = Open();
        // WAL lets readers work while a writer commits, and the mode persists in the file. Every
        // CREATE uses IF NOT EXISTS, so this runs on each start without touching data, and it adds
        // no column to a table that already exists.
        Execute(connection, null, @"
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS CatalogProducts (
    ProductId INTEGER PRIMARY KEY,
    Sku TEXT NOT NULL,
    Description TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    EsPreparadoKit INTEGER NOT NULL,
    Json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_CatalogProducts_Active ON CatalogProducts (IsActive, Description);

CREATE TABLE IF NOT EXISTS CatalogTaxes (TaxId INTEGER PRIMARY KEY, Json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS CatalogUnits (UnitOfMeasureId INTEGER PRIMARY KEY, Json TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS CatalogCustomers (
    CustomerId INTEGER PRIMARY KEY,
    Code TEXT NOT NULL,
    LegalName TEXT NOT NULL,
    TradeName TEXT NULL,
    PersonType TEXT NOT NULL,
    IdTypeCode TEXT NULL,
    TaxId TEXT NULL,
    CustomerTypeId INTEGER NOT NULL,
    IsDefault INTEGER NOT NULL,
    IsLocal INTEGER NOT NULL,
    SeenAtUtc TEXT NULL
);

CREATE TABLE IF NOT EXISTS CatalogFeatured (ProductId INTEGER PRIMARY KEY, Position INTEGER NOT NULL);

CREATE TABLE IF NOT EXISTS CatalogSnapshots (CacheKey TEXT PRIMARY KEY, Json TEXT NOT NULL, UpdatedAtUtc TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS CatalogSyncState (Collection TEXT PRIMARY KEY, LastSyncAtUtc TEXT NULL, Cursor TEXT NULL);

CREATE TABLE IF NOT EXISTS CatalogSyncLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    JobId TEXT NOT NULL,
    StartedAtUtc TEXT NOT NULL,
    FinishedAtUtc TEXT NULL,
    Result TEXT NOT NULL,
    ProductsUpserted INTEGER NOT NULL,
    ProductsDeactivated INTEGER NOT NULL,
    TaxesUpserted INTEGER NOT NULL,
    UnitsUpserted INTEGER NOT NULL,
    ErrorCode TEXT NULL,
    ErrorMessage TEXT NULL
);");
    }
}
