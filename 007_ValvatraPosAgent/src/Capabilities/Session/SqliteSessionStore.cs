/*
 * Stores local sessions in one SQLite table and tracks each through a series of stages: pending
 * open, Cloud-confirmed open (drained), registered close, drained close, retry or dead-letter, and
 * superseded. Each stage is a nullable timestamp column. Every method opens its own short-lived
 * connection through Open. Writes take one in-process lock, so the check-then-insert steps in
 * InsertOrGetOpen and AdoptConfirmedOpen cannot interleave within this instance; reads run without
 * it. GetPendingOpens and GetDrainableCloses list what is still owed to Cloud, and the Mark
 * methods record outcomes on the same rows.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Durable <see cref="ISessionStore"/> over a dedicated Valvatra.Pos.Agent SQLite
/// file (D29): <c>PosSessions</c>, one row per local session. The UNIQUE index
/// on <c>OpenClientReference</c> plus an in-code pre-check makes
/// <see cref="InsertOrGetOpen"/> idempotent against repeated <c>appState.open</c>
/// while <c>pending</c>.
/// </summary>
public sealed class SqliteSessionStore : ISessionStore
{
	private readonly string _connectionString;
	/// <summary>
	/// Serialises every write and the schema setup within this instance. Get, GetActive, the Count
	/// methods and the list queries do not take it.
	/// </summary>
	private readonly object _writeLock = new();

	public SqliteSessionStore(string dbPath)
	{
		_connectionString = AgentSqlite.ConnectionString(dbPath);
		// Runs before any other member can be called, so every later query can rely on all
		// fourteen columns existing.
		EnsureSchema();
	}

	/// <summary>
	/// Returns a new open connection that the caller must dispose. busy_timeout makes SQLite wait
	/// up to 5000 ms for a lock held by another connection instead of failing at once with a busy
	/// error.
	/// </summary>
	private SqliteConnection Open()
	{
		SqliteConnection connection = new(_connectionString);
		connection.Open();

		using SqliteCommand pragma = connection.CreateCommand();
		pragma.CommandText = "PRAGMA busy_timeout=5000;";
		pragma.ExecuteNonQuery();
		return connection;
	}

	private void EnsureSchema()
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand schema = connection.CreateCommand();
			schema.CommandText =
				"""
				CREATE TABLE IF NOT EXISTS PosSessions (
					LocalSessionId       TEXT PRIMARY KEY,
					OpenClientReference  TEXT NOT NULL,
					OpenPayloadJson      TEXT NOT NULL,
					CashSessionId        INTEGER NULL,
					ClosePayloadJson     TEXT NULL,
					CloseClientReference TEXT NULL,
					CreatedAtUtc         TEXT NOT NULL,
					OpenDrainedAtUtc     TEXT NULL,
					CloseRegisteredAtUtc TEXT NULL,
					CloseDrainedAtUtc    TEXT NULL,
					AttemptCount         INTEGER NOT NULL DEFAULT 0,
					LastError            TEXT NULL,
					DeadLetteredAtUtc    TEXT NULL
				);
				CREATE UNIQUE INDEX IF NOT EXISTS UX_PosSessions_OpenClientRef
					ON PosSessions (OpenClientReference);
				CREATE INDEX IF NOT EXISTS IX_PosSessions_PendingOpen
					ON PosSessions (OpenDrainedAtUtc);
				""";
			schema.ExecuteNonQuery();

			// CREATE TABLE IF NOT EXISTS is a no-op against a store created by an
			// earlier agent version, so retry/dead-letter/superseded columns are
			// added here additively when missing.
			EnsureColumn(connection, "AttemptCount", "INTEGER NOT NULL DEFAULT 0");
			EnsureColumn(connection, "LastError", "TEXT NULL");
			EnsureColumn(connection, "DeadLetteredAtUtc", "TEXT NULL");
			EnsureColumn(connection, "SupersededAtUtc", "TEXT NULL");
		}
	}

	private static void EnsureColumn(SqliteConnection connection, string columnName, string columnDef)
	{
		using (SqliteCommand probe = connection.CreateCommand())
		{
			probe.CommandText =
				"SELECT COUNT(*) FROM pragma_table_info('PosSessions') WHERE name = $name;";
			probe.Parameters.AddWithValue("$name", columnName);
			if (Convert.ToInt32(probe.ExecuteScalar()) > 0)
			{
				return;
			}
		}

		using SqliteCommand add = connection.CreateCommand();
		// ALTER TABLE cannot take the column name or definition as parameters, so both are
		// interpolated. EnsureSchema passes only string literals.
		add.CommandText = $"ALTER TABLE PosSessions ADD COLUMN {columnName} {columnDef};";
		add.ExecuteNonQuery();
	}

	/// <summary>
	/// Has three outcomes. A row with this open reference is returned as is; otherwise any current
	/// non-terminal row is returned; otherwise a new pending row is inserted. Example: the first
	/// call with reference A inserts S1, and a repeat with A returns S1. A call with a fresh
	/// reference B while S1's close has not drained also returns S1, whose stored reference stays
	/// A.
	/// </summary>
	public LocalSession InsertOrGetOpen(
		string localSessionId,
		Guid openClientReference,
		string openPayloadJson,
		DateTime nowUtc)
	{
		lock (_writeLock)
		{
			LocalSession? existing = GetByOpenClientReference(openClientReference);
			if (existing is not null)
			{
				return existing;
			}

			// A previous session is still current: the UI hasn't learned sessionId
			// yet, so it re-sends appState.open with a fresh reference. Return that
			// current session instead of minting a second one — otherwise two
			// PosSessions rows end up open for the same hardware.
			LocalSession? current = GetCurrentNonTerminal();
			if (current is not null)
			{
				return current;
			}

			using SqliteConnection connection = Open();
			using SqliteCommand insert = connection.CreateCommand();
			insert.CommandText =
				"""
				INSERT INTO PosSessions (LocalSessionId, OpenClientReference, OpenPayloadJson, CreatedAtUtc)
				VALUES ($id, $ref, $payload, $now);
				""";
			insert.Parameters.AddWithValue("$id", localSessionId);
			insert.Parameters.AddWithValue("$ref", openClientReference.ToString());
			insert.Parameters.AddWithValue("$payload", openPayloadJson);
			// "O" writes a round-trip ISO 8601 string. Map parses it back with RoundtripKind, and
			// values of the same DateTimeKind sort by time when ORDER BY compares them as text.
			insert.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			insert.ExecuteNonQuery();

			// Re-reads the row so the caller gets the stored state, including the AttemptCount
			// default of 0.
			return Get(localSessionId)!;
		}
	}

	/// <summary>
	/// Inserts the pending open already confirmed (<c>OpenDrainedAtUtc</c> stamped
	/// with the Cloud-assigned <paramref name="cashSessionId"/>), in one commit.
	/// Same idempotent pre-checks as <see cref="InsertOrGetOpen"/>, but against the
	/// Cloud's OWN reference — the UI then calls <c>appState.open</c> in
	/// <c>sessionOpen</c> and adopts this pending instead of opening a duplicate.
	/// </summary>
	public LocalSession AdoptConfirmedOpen(
		string localSessionId,
		Guid openClientReference,
		long cashSessionId,
		string snapshotJson,
		DateTime nowUtc)
	{
		lock (_writeLock)
		{
			LocalSession? byRef = GetByOpenClientReference(openClientReference);
			if (byRef is not null)
			{
				return byRef;
			}

			LocalSession? current = GetCurrentNonTerminal();
			if (current is not null)
			{
				return current;
			}

			using SqliteConnection connection = Open();
			using SqliteCommand insert = connection.CreateCommand();
			// Both CreatedAtUtc and OpenDrainedAtUtc receive the same $now. The row therefore
			// never appears in GetPendingOpens, and its CashSessionId is set from the start.
			insert.CommandText =
				"""
				INSERT INTO PosSessions
					(LocalSessionId, OpenClientReference, OpenPayloadJson, CashSessionId, CreatedAtUtc, OpenDrainedAtUtc)
				VALUES ($id, $ref, $payload, $cashId, $now, $now);
				""";
			insert.Parameters.AddWithValue("$id", localSessionId);
			insert.Parameters.AddWithValue("$ref", openClientReference.ToString());
			// The snapshot is kept in the OpenPayloadJson column.
			insert.Parameters.AddWithValue("$payload", snapshotJson);
			insert.Parameters.AddWithValue("$cashId", cashSessionId);
			insert.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			insert.ExecuteNonQuery();

			return Get(localSessionId)!;
		}
	}

	/// <summary>
	/// Marks a pending open duplicated by session adoption out of the replay scan,
	/// so <see cref="GetCurrentNonTerminal"/> stays the single source of truth.
	/// </summary>
	public void RetireSuperseded(string localSessionId, DateTime nowUtc)
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			// Changes nothing unless the row's open has drained, no close is registered and it is
			// not already superseded. A repeat call keeps the first stamp, and an unknown id is
			// silently ignored.
			command.CommandText =
				"""
				UPDATE PosSessions SET SupersededAtUtc = $now
				WHERE LocalSessionId = $id
				  AND SupersededAtUtc IS NULL
				  AND OpenDrainedAtUtc IS NOT NULL
				  AND CloseRegisteredAtUtc IS NULL;
				""";
			command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Returns null when no row has this id.
	/// </summary>
	public LocalSession? Get(string localSessionId)
	{
		using SqliteConnection connection = Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = SelectColumns + " WHERE LocalSessionId = $id;";
		command.Parameters.AddWithValue("$id", localSessionId);

		using SqliteDataReader reader = command.ExecuteReader();
		return reader.Read() ? Map(reader) : null;
	}

	public LocalSession? GetActive()
	{
		// Active session: no close registered or drained, not dead-lettered and
		// not superseded; the most recent one wins.
		List<LocalSession> rows = Query(
			SelectColumns +
			" WHERE CloseRegisteredAtUtc IS NULL AND CloseDrainedAtUtc IS NULL" +
			"   AND DeadLetteredAtUtc IS NULL AND SupersededAtUtc IS NULL" +
			" ORDER BY CreatedAtUtc DESC;");

		return rows.Count > 0 ? rows[0] : null;
	}

	/// <summary>
	/// The one current session: non-terminal = no drained Cloud close, not
	/// superseded by an adoption and not dead-lettered. The oldest one wins.
	/// </summary>
	private LocalSession? GetCurrentNonTerminal()
	{
		// Unlike GetActive, this keeps rows whose close is registered but not drained, and it
		// takes the oldest row. Example: while S1's close waits to drain, GetActive skips S1 but
		// this still returns it, so InsertOrGetOpen keeps handing back S1 until MarkCloseDrained
		// runs.
		List<LocalSession> rows = Query(
			SelectColumns +
			" WHERE CloseDrainedAtUtc IS NULL AND SupersededAtUtc IS NULL AND DeadLetteredAtUtc IS NULL" +
			" ORDER BY CreatedAtUtc;");

		return rows.Count > 0 ? rows[0] : null;
	}

	private LocalSession? GetByOpenClientReference(Guid openClientReference)
	{
		using SqliteConnection connection = Open();
		using SqliteCommand command = connection.CreateCommand();
		// The unique index on OpenClientReference allows at most one matching row.
		command.CommandText = SelectColumns + " WHERE OpenClientReference = $ref;";
		command.Parameters.AddWithValue("$ref", openClientReference.ToString());

		using SqliteDataReader reader = command.ExecuteReader();
		return reader.Read() ? Map(reader) : null;
	}

	/// <summary>
	/// Returns null for an unknown id.
	/// </summary>
	public LocalSession? RegisterClose(
		string localSessionId,
		Guid closeClientReference,
		string closePayloadJson,
		DateTime nowUtc)
	{
		lock (_writeLock)
		{
			LocalSession? current = Get(localSessionId);
			if (current is null)
			{
				return null;
			}

			// A session whose close is already registered is returned unchanged, keeping the first
			// close reference and payload.
			if (current.CloseRegistered)
			{
				return current;
			}

			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			command.CommandText =
				"""
				UPDATE PosSessions
				SET ClosePayloadJson = $payload, CloseClientReference = $ref, CloseRegisteredAtUtc = $now
				WHERE LocalSessionId = $id;
				""";
			command.Parameters.AddWithValue("$payload", closePayloadJson);
			command.Parameters.AddWithValue("$ref", closeClientReference.ToString());
			command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();

			// Re-reads the row so the result reflects the update.
			return Get(localSessionId);
		}
	}

	public void MarkOpenDrained(string localSessionId, long cashSessionId, DateTime nowUtc)
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			// The IS NULL guard makes a repeat call a no-op, so a later call cannot replace the
			// first CashSessionId or drain time.
			command.CommandText =
				"""
				UPDATE PosSessions SET CashSessionId = $cashId, OpenDrainedAtUtc = $now
				WHERE LocalSessionId = $id AND OpenDrainedAtUtc IS NULL;
				""";
			command.Parameters.AddWithValue("$cashId", cashSessionId);
			command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();
		}
	}

	public void MarkCloseDrained(string localSessionId, DateTime nowUtc)
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			// Guarded the same way, so the first close-drain time is kept.
			command.CommandText =
				"""
				UPDATE PosSessions SET CloseDrainedAtUtc = $now
				WHERE LocalSessionId = $id AND CloseDrainedAtUtc IS NULL;
				""";
			command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();
		}
	}

	public void MarkAttempt(string localSessionId, string error)
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			// Counts a failed attempt only while the close has not drained; on an already finished
			// row it does nothing. The stored error is cut to 500 characters.
			command.CommandText =
				"UPDATE PosSessions SET AttemptCount = AttemptCount + 1, LastError = $err WHERE LocalSessionId = $id AND CloseDrainedAtUtc IS NULL;";
			command.Parameters.AddWithValue("$err", Truncate(error));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();
		}
	}

	public void MarkDeadLettered(string localSessionId, string error, DateTime nowUtc)
	{
		lock (_writeLock)
		{
			using SqliteConnection connection = Open();
			using SqliteCommand command = connection.CreateCommand();
			// Dead-lettering also counts as one more attempt and stores the error.
			// GetPendingOpens, GetDrainableCloses and CountDrainable exclude the row from then on.
			command.CommandText =
				"""
				UPDATE PosSessions SET DeadLetteredAtUtc = $now, AttemptCount = AttemptCount + 1, LastError = $err
				WHERE LocalSessionId = $id AND CloseDrainedAtUtc IS NULL;
				""";
			command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
			command.Parameters.AddWithValue("$err", Truncate(error));
			command.Parameters.AddWithValue("$id", localSessionId);
			command.ExecuteNonQuery();
		}
	}

	public IReadOnlyList<LocalSession> GetPendingOpens()
	{
		// Lists unconfirmed opens, oldest first, excluding dead-lettered rows.
		return Query(SelectColumns + " WHERE OpenDrainedAtUtc IS NULL AND DeadLetteredAtUtc IS NULL ORDER BY CreatedAtUtc;");
	}

	public IReadOnlyList<LocalSession> GetDrainableCloses()
	{
		// A close is only drainable once its session has drained: Cloud requires a
		// real cashSessionId, which exists only after openCaja.
		return Query(SelectColumns + " WHERE CloseRegisteredAtUtc IS NOT NULL AND CloseDrainedAtUtc IS NULL AND OpenDrainedAtUtc IS NOT NULL AND DeadLetteredAtUtc IS NULL ORDER BY CloseRegisteredAtUtc;");
	}

	/// <summary>
	/// Counts dead-lettered rows whose close has not drained, which is the same set GetDeadLettered
	/// lists.
	/// </summary>
	public int CountDeadLetter()
	{
		using SqliteConnection connection = Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText =
			"SELECT COUNT(*) FROM PosSessions WHERE DeadLetteredAtUtc IS NOT NULL AND CloseDrainedAtUtc IS NULL;";
		return Convert.ToInt32(command.ExecuteScalar());
	}

	/// <summary>
	/// Keeps the first 500 UTF-16 characters; shorter strings are returned as they are.
	/// </summary>
	private static string Truncate(string s) => s.Length <= 500 ? s : s[..500];

	public IReadOnlyList<LocalSession> GetPending()
	{
		// Still-unresolved sessions: a pending open (opened but not yet confirmed
		// by Cloud) OR a close registered but not yet drained.
		return Query(SelectColumns +
			" WHERE OpenDrainedAtUtc IS NULL" +
			" OR (CloseRegisteredAtUtc IS NOT NULL AND CloseDrainedAtUtc IS NULL)" +
			" ORDER BY CreatedAtUtc;");
	}

	public int CountDrainable()
	{
		using SqliteConnection connection = Open();
		using SqliteCommand command = connection.CreateCommand();
		// Counts exactly the union of GetPendingOpens and GetDrainableCloses, two sets that cannot
		// overlap. A row whose open is undrained is counted through the first branch even if it
		// already has a close registered, and so it is counted once.
		command.CommandText =
			"SELECT COUNT(*) FROM PosSessions\n" +
			"WHERE DeadLetteredAtUtc IS NULL\n" +
			"  AND (OpenDrainedAtUtc IS NULL\n" +
			"       OR (CloseRegisteredAtUtc IS NOT NULL AND CloseDrainedAtUtc IS NULL));";
		return Convert.ToInt32(command.ExecuteScalar());
	}

	public IReadOnlyList<LocalSession> GetDeadLettered()
	{
		// Lists dead-lettered rows in the order they were dead-lettered.
		return Query(SelectColumns +
			" WHERE DeadLetteredAtUtc IS NOT NULL AND CloseDrainedAtUtc IS NULL" +
			" ORDER BY DeadLetteredAtUtc;");
	}

	/// <summary>
	/// Reads every row into a list before the connection is disposed, so callers never hold an open
	/// reader.
	/// </summary>
	private List<LocalSession> Query(string sql)
	{
		using SqliteConnection connection = Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = sql;

		using SqliteDataReader reader = command.ExecuteReader();
		List<LocalSession> rows = [];
		while (reader.Read())
		{
			rows.Add(Map(reader));
		}

		return rows;
	}

	/// <summary>
	/// Column order must match the ordinals 0 to 13 used in Map.
	/// </summary>
	private const string SelectColumns =
		"SELECT LocalSessionId, OpenClientReference, OpenPayloadJson, CashSessionId, ClosePayloadJson, CloseClientReference, CreatedAtUtc, OpenDrainedAtUtc, CloseRegisteredAtUtc, CloseDrainedAtUtc, AttemptCount, LastError, DeadLetteredAtUtc, SupersededAtUtc FROM PosSessions";

	/// <summary>
	/// NULL columns become null, except AttemptCount, which becomes 0. Guid.Parse and
	/// DateTime.Parse throw if a stored reference or timestamp is not in the expected format.
	/// </summary>
	private static LocalSession Map(SqliteDataReader reader) => new(
		reader.GetString(0),
		Guid.Parse(reader.GetString(1)),
		reader.GetString(2),
		reader.IsDBNull(3) ? null : reader.GetInt64(3),
		reader.IsDBNull(4) ? null : reader.GetString(4),
		reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
		DateTime.Parse(reader.GetString(6), null, DateTimeStyles.RoundtripKind),
		reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind),
		reader.IsDBNull(8) ? null : DateTime.Parse(reader.GetString(8), null, DateTimeStyles.RoundtripKind),
		reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), null, DateTimeStyles.RoundtripKind),
		reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
		reader.IsDBNull(11) ? null : reader.GetString(11),
		reader.IsDBNull(12) ? null : DateTime.Parse(reader.GetString(12), null, DateTimeStyles.RoundtripKind),
		reader.IsDBNull(13) ? null : DateTime.Parse(reader.GetString(13), null, DateTimeStyles.RoundtripKind));
}
