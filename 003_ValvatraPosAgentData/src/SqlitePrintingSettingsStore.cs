/*
 * Keeps the station's chosen printer and its latest print self-test in a single SQLite row whose
 * Id is 1. Each public method first calls TryEnsureSchema, which keeps trying to create the table
 * until one attempt succeeds. While the table is unavailable, reads return PrintingSettings.Empty,
 * writes do nothing and confirmation returns false. Every call opens and disposes its own
 * connection. RecordSelfTest writes only the test columns. SetPrinter writes the name and kind,
 * and clears the test when the printer name changes. ConfirmSelfTest reads through Get and writes
 * back through RecordSelfTest.
 */
using Microsoft.Data.Sqlite;

namespace Valvatra.Pos.Agent.Data;

/// <summary>
/// Almacén SQLite de la impresora de la estación. Fila única (Id = 1).
/// </summary>
public sealed class SqlitePrintingSettingsStore : IPrintingSettingsStore
{
    private readonly string _connectionString;
    /// <summary>
    /// This is volatile so that a true value set on one thread is seen by the others. Until then,
    /// concurrent calls may each run the CREATE statement, and IF NOT EXISTS makes that repeatable.
    /// </summary>
    private volatile bool _schemaReady;

    public SqlitePrintingSettingsStore(string dbPath)
    {
        // Building the string with SqliteConnectionStringBuilder quotes the path, so characters
        // such as ';' are not parsed as extra keys.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();

        // Un constructor no puede lanzar: si el esquema falla, se reintenta en la siguiente llamada.
        TryEnsureSchema();
    }

    public PrintingSettings Get()
    {
        if (!TryEnsureSchema())
        {
            return PrintingSettings.Empty;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT PrinterName, Kind, LastTestAtUtc, LastTestOutcome, LastTestPrinter,
       LastTestCode, LastTestConfirmed, LastTestDetail
FROM PrintingSettings WHERE Id = 1";

        using var reader = command.ExecuteReader();
        // There is no row until SetPrinter or RecordSelfTest first inserts one. Until then the
        // result is the same as when the schema is unavailable.
        if (!reader.Read())
        {
            return PrintingSettings.Empty;
        }

        // Ordinals 2 to 7 are the test columns. Confirmed is stored as an integer, so 1 reads as
        // true and any other non-null value reads as false.
        var lastTest = new PrintingSelfTestRecord(
            AtUtc: reader.IsDBNull(2) ? null : ParseUtc(reader.GetString(2)),
            Outcome: reader.IsDBNull(3) ? null : reader.GetString(3),
            Printer: reader.IsDBNull(4) ? null : reader.GetString(4),
            Code: reader.IsDBNull(5) ? null : reader.GetString(5),
            Confirmed: reader.IsDBNull(6) ? null : reader.GetInt64(6) == 1,
            Detail: reader.IsDBNull(7) ? null : reader.GetString(7));

        return new PrintingSettings(
            PrinterName: reader.IsDBNull(0) ? null : reader.GetString(0),
            Kind: reader.IsDBNull(1) ? null : reader.GetString(1),
            LastTest: lastTest);
    }

    public void SetPrinter(string? printerName, string? kind)
    {
        if (!TryEnsureSchema())
        {
            return;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // This is an upsert on the single row. If the stored name is "A" and the new name is "A",
        // the six test columns are kept. If the new name is "B", they are all set to NULL. IFNULL
        // makes NULL and '' count as equal, and the comparison is case-sensitive.
        command.CommandText = @"INSERT INTO PrintingSettings (Id, PrinterName, Kind)
VALUES (1, $name, $kind)
ON CONFLICT(Id) DO UPDATE SET
    PrinterName = excluded.PrinterName,
    Kind = excluded.Kind,
    LastTestAtUtc     = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestAtUtc     ELSE NULL END,
    LastTestOutcome   = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestOutcome   ELSE NULL END,
    LastTestPrinter   = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestPrinter   ELSE NULL END,
    LastTestCode      = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestCode      ELSE NULL END,
    LastTestConfirmed = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestConfirmed ELSE NULL END,
    LastTestDetail    = CASE WHEN IFNULL(PrintingSettings.PrinterName, '') = IFNULL(excluded.PrinterName, '') THEN PrintingSettings.LastTestDetail    ELSE NULL END;";
        command.Parameters.AddWithValue("$name", (object?)printerName ?? DBNull.Value);
        command.Parameters.AddWithValue("$kind", (object?)kind ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public void RecordSelfTest(PrintingSelfTestRecord test)
    {
        if (!TryEnsureSchema())
        {
            return;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // With no row yet, this inserts one whose PrinterName and Kind are NULL. On conflict, only
        // the test columns are replaced and the printer choice is left alone.
        command.CommandText = @"INSERT INTO PrintingSettings (Id, LastTestAtUtc, LastTestOutcome, LastTestPrinter, LastTestCode, LastTestConfirmed, LastTestDetail)
VALUES (1, $at, $outcome, $printer, $code, $confirmed, $detail)
ON CONFLICT(Id) DO UPDATE SET
    LastTestAtUtc = excluded.LastTestAtUtc,
    LastTestOutcome = excluded.LastTestOutcome,
    LastTestPrinter = excluded.LastTestPrinter,
    LastTestCode = excluded.LastTestCode,
    LastTestConfirmed = excluded.LastTestConfirmed,
    LastTestDetail = excluded.LastTestDetail;";
        // The "O" round-trip text keeps the DateTimeKind, which ParseUtc restores on read.
        command.Parameters.AddWithValue("$at", (object?)test.AtUtc?.ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue("$outcome", (object?)test.Outcome ?? DBNull.Value);
        command.Parameters.AddWithValue("$printer", (object?)test.Printer ?? DBNull.Value);
        command.Parameters.AddWithValue("$code", (object?)test.Code ?? DBNull.Value);
        // This stores 1, 0 or NULL, which are the three cases Get reads back.
        command.Parameters.AddWithValue("$confirmed", test.Confirmed is null ? DBNull.Value : test.Confirmed.Value ? 1 : 0);
        command.Parameters.AddWithValue("$detail", (object?)test.Detail ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Cierra la última prueba registrada cuando su código coincide con el desafío recibido.</summary>
    public bool ConfirmSelfTest(string challengeCode, bool confirmed, DateTime atUtc)
    {
        if (!TryEnsureSchema())
        {
            return false;
        }

        // The schema flag is already true here, so Get goes straight to the read.
        var current = Get().LastTest;
        // The challenge is trimmed and compared ignoring case, so a stored "AB12" matches " ab12
        // ". A null challenge becomes null and never matches a non-blank code.
        if (string.IsNullOrWhiteSpace(current.Code) || !string.Equals(current.Code, challengeCode?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A rejection records Failed and replaces the detail with a fixed message. A confirmation
        // keeps the earlier detail.
        var outcome = confirmed ? SelfTestOutcomes.Confirmed : SelfTestOutcomes.Failed;
        var detail = confirmed
            ? current.Detail
            : "El operador reportó que la hoja no salió pese a que el trabajo salió de la cola.";

        // The with expression keeps the recorded printer and code. It replaces the timestamp with
        // atUtc, the moment of confirmation.
        RecordSelfTest(current with { Outcome = outcome, Confirmed = confirmed, Detail = detail, AtUtc = atUtc });
        return true;
    }

    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// El esquema se valida hasta que una llamada lo logra: si falla, la siguiente reintenta y
    /// quien llama ve la configuración vacía.
    /// </summary>
    private bool TryEnsureSchema()
    {
        // This is the fast path once any earlier call has created the table.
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
            // Any exception is swallowed and the flag stays false, so the next public call tries
            // again.
            return false;
        }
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
        // CHECK (Id = 1) rejects any other key, so the table holds at most one row.
        command.CommandText = @"CREATE TABLE IF NOT EXISTS PrintingSettings (
    Id INTEGER PRIMARY KEY CHECK (Id = 1),
    PrinterName TEXT NULL,
    Kind TEXT NULL,
    LastTestAtUtc TEXT NULL,
    LastTestOutcome TEXT NULL,
    LastTestPrinter TEXT NULL,
    LastTestCode TEXT NULL,
    LastTestConfirmed INTEGER NULL,
    LastTestDetail TEXT NULL
);";
        command.ExecuteNonQuery();
    }
}
