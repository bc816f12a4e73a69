/*
 * Keeps a durable SQLite table of capability jobs and their lifecycle. CreateAsync inserts each
 * job as Pending with a global sequence number, or returns the existing row for a repeated
 * idempotency key. TryClaimRunningAsync, UpdateAsync and TouchRunningAsync then move the job to
 * Running, record its outcome and refresh its heartbeat. Successful charges go through a second
 * consume phase: MarkConsumingAsync, then MarkConsumedAsync or MarkCompensatedAsync. Startup
 * recovery and age-based sweeps close interrupted or stalled jobs, and query methods list charges
 * that still need consuming, compensating or reporting. Every write runs under one in-process
 * lock, and each call opens its own connection.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities;

// Registro de jobs de capacidades respaldado por SQLite, con idempotencia por llave.
public sealed class SqliteJobRegistry : IJobRegistry
{
    // Codigos estables del agente para los jobs que la recuperacion cierra tras una caida.
    private const string InterruptedCode = "payment-terminal.interrupted";
    /// <summary>
    /// Error code that RecoverOrphansAsync writes on Running non-charge jobs. Unlike
    /// InterruptedCode, it is not among the codes that the orphan and pending-report queries
    /// select.
    /// </summary>
    private const string AgentInterruptedCode = "agent.interrupted";
    /// <summary>
    /// Error code written by ReclaimStaleRunningAsync when a non-charge job stops sending
    /// heartbeats.
    /// </summary>
    private const string StalledCode = "agent.stalled";

    /// <summary>
    /// Operation name that marks a job as a charge. Recovery, the stale sweep and every charge
    /// query split their WHERE clauses on this value.
    /// </summary>
    private const string ChargeOperation = "startCharge";

    private readonly string _connectionString;

    // Reloj inyectable: todos los timestamps que escribe esta clase salen de aqui.
    private readonly TimeProvider _clock;

    /// <summary>
    /// Map reads the columns by ordinal in exactly this order. The charge queries that repeat the
    /// list inline must keep the same order, and the orphan queries use a different column list
    /// read by ReadOrphanRows.
    /// </summary>
    private const string SelectColumns = "SELECT JobId, Capability, Operation, State, ResultJson, ErrorJson, Mid, Tid, Seq, ConsumeState, ClientReference, Lote, CreatedAtUtc, ReportedAtUtc FROM CapabilityJobs";

    /// <summary>
    /// Serializes every write made through this instance, which covers the Seq computation, the
    /// idempotency check-then-insert and the read-back in MarkConsumingAsync. Reads do not take it.
    /// The lock is per instance, so two registries over the same file do not share it.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteJobRegistry(
        string dbPath, TimeProvider? clock = null)
    {
        _connectionString = AgentSqlite.ConnectionString(dbPath);
        _clock = clock ?? TimeProvider.System;
        // The schema and column migration run before any other method, so later queries can assume
        // that every column they name exists.
        EnsureSchema();
    }

    /// <summary>
    /// Round-trip "O" text of a UTC instant has fixed width, for example
    /// 2024-01-02T03:04:05.0000000Z. The age filters compare this text against the threshold as
    /// strings, and that ordering matches time order only when the threshold is also a UTC value
    /// formatted the same way.
    /// </summary>
    private string Now() => _clock.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the job for an idempotency key if one exists, in whatever state it is in. In that
    /// case the new mid, tid and request are ignored. A null key always creates a new row, because
    /// the unique index only covers non-null keys.
    /// </summary>
    public Task<CapabilityJob> CreateAsync(
        string capability,
        string operation,
        string? idempotencyKey,
        string? mid = null,
        string? tid = null,
        string? requestJson = null,
        CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            // The lookup and the INSERT below both sit inside the write lock, so within this
            // instance no second caller can slip between them.
            if (idempotencyKey is not null)
            {
                var existing = FindByIdempotency(capability, operation, idempotencyKey);
                if (existing is not null)
                {
                    return Task.FromResult<CapabilityJob>(existing);
                }
            }

            // The id is a 32-character hex GUID without hyphens, created here and not by the
            // database.
            var jobId = Guid.NewGuid().ToString("n");
            var now = Now();
            using var connection = Open();
            using var insert = connection.CreateCommand();

            // Seq comes from a subquery over the whole table, not per terminal. Rows with Seq 1..7
            // give the new row 8, and an empty table gives 1. CreatedAtUtc and UpdatedAtUtc start
            // equal.
            insert.CommandText = """
                INSERT INTO CapabilityJobs
                    (JobId, Capability, Operation, IdempotencyKey, Mid, Tid, Seq, State,
                     RequestJson, ResultJson, ErrorJson, CreatedAtUtc, UpdatedAtUtc)
                VALUES
                    -- Seq = MAX global + 1. Atómico bajo el _writeLock in-process; ASUME un único proceso
                    -- escritor (un agente por dispositivo, modelo monoproceso). No es seguro si dos procesos
                    -- compartieran el .db — escenario no soportado.
                    ($jobId, $capability, $operation, $idem, $mid, $tid,
                     (SELECT COALESCE(MAX(Seq), 0) + 1 FROM CapabilityJobs), $state,
                     $requestJson, NULL, NULL, $now, $now);
                """;

            insert.Parameters.AddWithValue("$jobId", jobId);
            insert.Parameters.AddWithValue("$capability", capability);
            insert.Parameters.AddWithValue("$operation", operation);
            // Absent optional values are bound as DBNull, because a null parameter value is not
            // accepted by the provider.
            insert.Parameters.AddWithValue("$idem", (object?)idempotencyKey ?? DBNull.Value);
            insert.Parameters.AddWithValue("$mid", (object?)mid ?? DBNull.Value);
            insert.Parameters.AddWithValue("$tid", (object?)tid ?? DBNull.Value);
            insert.Parameters.AddWithValue("$state", JobState.Pending.ToString());
            insert.Parameters.AddWithValue("$requestJson", (object?)requestJson ?? DBNull.Value);
            insert.Parameters.AddWithValue("$now", now);

            try
            {
                // SQLite reports any constraint violation with code 19. The filter handles it only
                // when a key was given, and only a row found again by that key is returned.
                insert.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19 && idempotencyKey is not null)
            {
                // Violacion de la llave unica: otra escritura inserto la misma llave entre la
                // lectura inicial y este INSERT. Se devuelve la fila existente.
                var winner = FindByIdempotency(capability, operation, idempotencyKey);
                if (winner is not null)
                {
                    return Task.FromResult<CapabilityJob>(winner);
                }

                // If no row with the key exists, the violation came from some other constraint and
                // is rethrown unchanged.
                throw;
            }

            // The row is read back instead of built in memory so that the caller sees the Seq the
            // database assigned.
            return Task.FromResult(ReadByJobId(jobId)!);
        }
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it maps the full row through Map.
    /// </summary>
    private CapabilityJob? ReadByJobId(string jobId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE JobId = $jobId";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Takes no lock, so it can run while a write is in progress. WAL mode lets it read the last
    /// committed state.
    /// </summary>
    public Task<CapabilityJob?> GetAsync(string jobId, CancellationToken cancellationToken = default)
        => Task.FromResult(ReadByJobId(jobId));

    /// <summary>
    /// Overwrites State, ResultJson and ErrorJson together: passing null for result or error clears
    /// the stored column. There is no guard on the current state, and an unknown jobId changes
    /// nothing without raising an error. The result is serialized with web defaults, so its
    /// property names are camelCase.
    /// </summary>
    public Task UpdateAsync(
        string jobId,
        JobState state,
        object? result = null,
        CapabilityError? error = null,
        CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE CapabilityJobs
                SET State = $state, ResultJson = $resultJson, ErrorJson = $errorJson, UpdatedAtUtc = $now
                WHERE JobId = $jobId;
                """;
            command.Parameters.AddWithValue("$state", state.ToString());
            command.Parameters.AddWithValue(
                "$resultJson", result is null ? DBNull.Value : JsonSerializer.Serialize(result, JsonOptions));
            command.Parameters.AddWithValue(
                "$errorJson", error is null ? DBNull.Value : JsonSerializer.Serialize(error, JsonOptions));
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    // Reclama un job Pending pasandolo a Running. Solo un llamador gana (rowsAffected > 0).
    public Task<bool> TryClaimRunningAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // The State = Pending condition makes the claim first-come. Once one caller moves the row
        // to Running, a second call matches zero rows and returns false. A missing job also
        // returns false.
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE CapabilityJobs
                SET State = $running, UpdatedAtUtc = $now
                WHERE JobId = $jobId AND State = $pending;
                """;
            command.Parameters.AddWithValue("$running", JobState.Running.ToString());
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$pending", JobState.Pending.ToString());
            return Task.FromResult(command.ExecuteNonQuery() > 0);
        }
    }

    public Task<CapabilityJob?> GetLastForTerminalAsync(string mid, string tid, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();

        // Ultimo job no pendiente de ese Mid+Tid. Los fallos por terminal ocupado o inalcanzable
        // se saltan: el filtro va en el SQL para que el LIMIT 1 devuelva el job relevante.
        command.CommandText = """
            SELECT JobId, Capability, Operation, State, ResultJson, ErrorJson, Mid, Tid, Seq, ConsumeState, ClientReference, Lote, CreatedAtUtc, ReportedAtUtc FROM CapabilityJobs
            WHERE Mid = $mid AND Tid = $tid AND State <> $pending
              AND NOT (State = $failed AND IFNULL(json_extract(ErrorJson, '$.code'), '') IN ($busy, $unreachable))
            ORDER BY Seq DESC LIMIT 1
            """;
        // The IFNULL keeps Failed rows that have no error code. Without it, json_extract yields
        // NULL, the NOT (...) becomes NULL and the row drops out. Among the rows left, the highest
        // Seq wins, so a later busy failure cannot hide the earlier real outcome.
        command.Parameters.AddWithValue("$mid", mid);
        command.Parameters.AddWithValue("$tid", tid);
        command.Parameters.AddWithValue("$pending", JobState.Pending.ToString());
        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$busy", "payment-terminal.terminal_busy");
        command.Parameters.AddWithValue("$unreachable", "payment-terminal.unreachable");
        using var reader = command.ExecuteReader();
        return Task.FromResult(reader.Read() ? Map(reader) : null);
    }

    // Indica si hay otro cobro activo (Pending o Running) en el mismo terminal, excluyendo el job propio.
    public Task<bool> HasOtherActiveChargeAsync(string? mid, string? tid, string excludeJobId, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();

        // Sin identidad de terminal cualquier cobro activo cuenta como concurrente.
        var anyTerminalIdentity = string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(tid);

        // A row counts on either side when terminal identity is missing. For example, a caller
        // with mid "A" and tid "1" still sees a Running startCharge whose Mid is NULL or empty. A
        // caller with no mid sees every active charge. The caller's own job is always left out
        // through excludeJobId.
        command.CommandText = """
            SELECT EXISTS(
                SELECT 1 FROM CapabilityJobs
                WHERE ($anyTerminal = 1 OR (Mid = $mid AND Tid = $tid)
                       OR IFNULL(Mid, '') = '' OR IFNULL(Tid, '') = '')
                  AND Operation = $charge
                  AND State IN ($pending, $running) AND JobId <> $exclude)
            """;
        command.Parameters.AddWithValue("$anyTerminal", anyTerminalIdentity ? 1 : 0);
        command.Parameters.AddWithValue("$mid", (object?)mid ?? DBNull.Value);
        command.Parameters.AddWithValue("$tid", (object?)tid ?? DBNull.Value);
        command.Parameters.AddWithValue("$charge", ChargeOperation);
        command.Parameters.AddWithValue("$pending", JobState.Pending.ToString());
        command.Parameters.AddWithValue("$running", JobState.Running.ToString());
        command.Parameters.AddWithValue("$exclude", excludeJobId);

        // EXISTS returns 0 or 1, which SQLite hands back as an integer, so only 1 means another
        // active charge was found.
        return Task.FromResult(Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1);
    }

    /// <summary>
    /// Works in two steps under the lock: a guarded update, then a re-read that decides the answer.
    /// It returns true when the job is Succeeded and its ConsumeState is CONSUMING or CONSUMED. A
    /// job already CONSUMED therefore answers true although the update left it alone. A missing
    /// job, a job that is not Succeeded, or an ORPHAN_* or other state answers false.
    /// </summary>
    public Task<bool> MarkConsumingAsync(
        string jobId,
        string clientReference,
        CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using (var command = connection.CreateCommand())
            {
                // `OR ConsumeState = 'CONSUMING'` hace la transición idempotente: un retry que vuelve
                // a marcar un job que ya está en CONSUMING no falla.
                command.CommandText = """
                    UPDATE CapabilityJobs
                    SET ConsumeState = $consuming, ClientReference = $cr, UpdatedAtUtc = $now
                    WHERE JobId = $jobId AND State = $succeeded AND (ConsumeState IS NULL OR ConsumeState = $consuming);
                    """;
                // On a retry the ClientReference is overwritten with the latest value given.
                command.Parameters.AddWithValue("$consuming", "CONSUMING");
                command.Parameters.AddWithValue("$succeeded", JobState.Succeeded.ToString());
                command.Parameters.AddWithValue("$cr", clientReference);
                command.Parameters.AddWithValue("$now", Now());
                command.Parameters.AddWithValue("$jobId", jobId);
                command.ExecuteNonQuery();
            }

            // ¿Está marcado para consumir?
            using var select = connection.CreateCommand();
            // The answer comes from the row itself, not from the update count. A row already
            // CONSUMING, rewritten with the same values, and a row already CONSUMED, not touched
            // at all, are both judged on what is stored.
            select.CommandText = "SELECT State, ConsumeState FROM CapabilityJobs WHERE JobId = $jobId;";
            select.Parameters.AddWithValue("$jobId", jobId);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
            {
                return Task.FromResult(false);
            }

            var state = reader.GetString(0);
            var consumeState = reader.IsDBNull(1) ? null : reader.GetString(1);
            return Task.FromResult(state == JobState.Succeeded.ToString()
                && (consumeState == "CONSUMING" || consumeState == "CONSUMED"));
        }
    }

    // Sella SÓLO el Lote de un cobro que aún no lo tiene: el lote queda donde se selló la primera vez.
    public Task SealChargeBatchAsync(string jobId, long lote, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();

            // UpdatedAtUtc is not touched here, so sealing a batch does not reset the age used by
            // GetUnconsumedSucceededAsync or the stale sweep. A second call with a different lote
            // changes nothing.
            command.CommandText = """
                UPDATE CapabilityJobs
                SET Lote = $lote
                WHERE JobId = $jobId AND Lote IS NULL;
                """;
            command.Parameters.AddWithValue("$lote", lote);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stamps the first report time only. Later calls keep the original stamp, and once it is set
    /// the job leaves the GetChargesPendingReportAsync results.
    /// </summary>
    public Task MarkChargeReportedAsync(string jobId, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE CapabilityJobs
                SET ReportedAtUtc = $now
                WHERE JobId = $jobId AND ReportedAtUtc IS NULL;
                """;
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves ConsumeState from NULL or CONSUMING to CONSUMED and records ConsumedAtUtc. State is
    /// not checked. A row already in CONSUMED, ORPHAN_* or any other consume state keeps it, and
    /// the call still completes normally.
    /// </summary>
    public Task MarkConsumedAsync(string jobId, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            var now = Now();
            command.CommandText = """
                UPDATE CapabilityJobs
                SET ConsumeState = $consumed, ConsumedAtUtc = $now, UpdatedAtUtc = $now
                WHERE JobId = $jobId AND (ConsumeState IS NULL OR ConsumeState = $consuming);
                """;
            command.Parameters.AddWithValue("$consumed", "CONSUMED");
            command.Parameters.AddWithValue("$consuming", "CONSUMING");
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes whatever consumeState text the caller passes, but only over NULL, CONSUMING,
    /// ORPHAN_NEEDS_VOID or ORPHAN_ACKNOWLEDGED. A row whose consume state is CONSUMED or any other
    /// value is left as it is, so a closed consume cannot be reopened here.
    /// </summary>
    public Task MarkCompensatedAsync(string jobId, string consumeState, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE CapabilityJobs
                SET ConsumeState = $state, UpdatedAtUtc = $now
                WHERE JobId = $jobId
                  AND (ConsumeState IS NULL
                       OR ConsumeState IN ($consuming, $needsVoid, $acknowledged));
                """;
            command.Parameters.AddWithValue("$state", consumeState);
            command.Parameters.AddWithValue("$consuming", "CONSUMING");
            command.Parameters.AddWithValue("$needsVoid", "ORPHAN_NEEDS_VOID");
            command.Parameters.AddWithValue("$acknowledged", "ORPHAN_ACKNOWLEDGED");
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists Succeeded jobs, of any operation, whose consume has not finished, oldest Seq first.
    /// Age is measured from UpdatedAtUtc, so any status or consume write resets the clock. For
    /// example, a job marked CONSUMING one minute ago stays out of a five-minute threshold.
    /// </summary>
    public Task<IReadOnlyList<CapabilityJob>> GetUnconsumedSucceededAsync(
        DateTime thresholdUtc, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT JobId, Capability, Operation, State, ResultJson, ErrorJson, Mid, Tid, Seq, ConsumeState, ClientReference, Lote, CreatedAtUtc, ReportedAtUtc FROM CapabilityJobs
            WHERE State = $succeeded
              AND (ConsumeState IS NULL OR ConsumeState = $consuming)
              AND UpdatedAtUtc < $threshold
            ORDER BY Seq;
            """;
        command.Parameters.AddWithValue("$succeeded", JobState.Succeeded.ToString());
        command.Parameters.AddWithValue("$consuming", "CONSUMING");

        // The threshold is formatted the same way as Now(), so the comparison is between strings.
        command.Parameters.AddWithValue("$threshold", thresholdUtc.ToString("O", CultureInfo.InvariantCulture));

        using var reader = command.ExecuteReader();
        var rows = new List<CapabilityJob>();
        while (reader.Read())
        {
            rows.Add(Map(reader));
        }

        return Task.FromResult<IReadOnlyList<CapabilityJob>>(rows);
    }

    /// <summary>
    /// Has no age filter and no error-code filter: every Failed startCharge without a ConsumeState
    /// is returned in Seq order, including those closed as unreachable by recovery.
    /// </summary>
    public Task<IReadOnlyList<CapabilityJob>> GetUncompensatedFailedChargesAsync(CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT JobId, Capability, Operation, State, ResultJson, ErrorJson, Mid, Tid, Seq, ConsumeState, ClientReference, Lote, CreatedAtUtc, ReportedAtUtc FROM CapabilityJobs
            WHERE State = $failed
              AND Operation = $startCharge
              AND ConsumeState IS NULL
            ORDER BY Seq;
            """;
        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$startCharge", ChargeOperation);
        using var reader = command.ExecuteReader();
        var rows = new List<CapabilityJob>();
        while (reader.Read())
        {
            rows.Add(Map(reader));
        }

        return Task.FromResult<IReadOnlyList<CapabilityJob>>(rows);
    }

    /// <summary>Whether the charge was asked simulated: its stored request says Simulate true.</summary>
    public Task<bool> IsSimulatedChargeAsync(string jobId, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // json_extract returns integer 1 for a JSON true and matches the key "Simulate" exactly. A
        // missing row, a missing key or a false value gives null or 0, and the method answers
        // false.
        command.CommandText = "SELECT json_extract(RequestJson, '$.Simulate') FROM CapabilityJobs WHERE JobId = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        return Task.FromResult(command.ExecuteScalar() is long simulate && simulate == 1);
    }

    // Cierra como fallidos los jobs que quedaron en curso o pendientes cuando el agente se detuvo.
    public Task<int> RecoverOrphansAsync(CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            // Three updates on one connection inside the lock. Running charges get
            // InterruptedCode, other Running jobs get AgentInterruptedCode, and Pending charges
            // get the unreachable code. Pending non-charge jobs stay as they are. The sum of the
            // affected rows is returned, and each step takes its own Now(), so the timestamps can
            // differ slightly.
            var closedAsNotApproved = FailRunning(
                connection, Now(), isCharge: true,
                error: new CapabilityError(InterruptedCode, "El proceso del agente se interrumpió durante el cobro.", Retryable: true)) +
                FailRunning(
                    connection, Now(), isCharge: false,
                    error: new CapabilityError(AgentInterruptedCode, "El proceso del agente se interrumpió durante la operación.", Retryable: true)) +
                FailUnclaimedCharges(connection, Now());
            return Task.FromResult(closedAsNotApproved);
        }
    }

    // Un cobro todavía Pending nunca llegó al PinPad: se cierra como fallido para que se cobre de nuevo.
    private static int FailUnclaimedCharges(SqliteConnection connection, string nowUtc)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE CapabilityJobs
            SET State = $failed, ErrorJson = $errorJson, UpdatedAtUtc = $now
            WHERE State = $pending AND Operation = $charge;
            """;

        // The unreachable code keeps these rows out of GetLastForTerminalAsync,
        // GetOrphanChargesAsync and GetChargesPendingReportAsync, because each of those queries
        // filters on its error code. They still appear in GetUncompensatedFailedChargesAsync.
        var error = new CapabilityError(
            "payment-terminal.unreachable",
            "El agente se reinició antes de enviar el cobro al PinPad. Cobre de nuevo.",
            Retryable: true);

        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$errorJson", JsonSerializer.Serialize(error, JsonOptions));
        command.Parameters.AddWithValue("$now", nowUtc);
        command.Parameters.AddWithValue("$pending", JobState.Pending.ToString());
        command.Parameters.AddWithValue("$charge", ChargeOperation);

        return command.ExecuteNonQuery();
    }

    // Marca como fallidos los jobs Running sin progreso desde el umbral. Los cobros quedan fuera del barrido.
    public Task<int> ReclaimStaleRunningAsync(DateTime thresholdUtc, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Only non-charge Running jobs with a heartbeat older than the threshold fail. A job
            // touched two minutes ago survives a threshold of five minutes ago. Running charges
            // are only closed by RecoverOrphansAsync.
            command.CommandText = """
                UPDATE CapabilityJobs
                SET State = $failed, ErrorJson = $errorJson, UpdatedAtUtc = $now
                WHERE State = $running AND Operation <> $charge AND UpdatedAtUtc < $threshold;
                """;
            var error = new CapabilityError(
                StalledCode,
                "La operación quedó sin avanzar y el agente la dio por interrumpida.",
                Retryable: true);
            command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
            command.Parameters.AddWithValue("$errorJson", JsonSerializer.Serialize(error, JsonOptions));
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$running", JobState.Running.ToString());
            command.Parameters.AddWithValue("$charge", ChargeOperation);

            // The threshold uses the same string format as the stored UpdatedAtUtc values.
            command.Parameters.AddWithValue("$threshold", thresholdUtc.ToString("O", CultureInfo.InvariantCulture));

            return Task.FromResult(command.ExecuteNonQuery());
        }
    }

    // Marca de progreso de un job en curso: actualiza UpdatedAtUtc con el reloj inyectado.
    public Task TouchRunningAsync(string jobId, CancellationToken cancellationToken = default)
    {
        lock (_writeLock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The State = Running guard makes a late heartbeat a no-op once the job has finished
            // or been failed. This keeps it from changing UpdatedAtUtc after completion.
            command.CommandText = """
                UPDATE CapabilityJobs SET UpdatedAtUtc = $now WHERE JobId = $jobId AND State = $running;
                """;
            command.Parameters.AddWithValue("$now", Now());
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$running", JobState.Running.ToString());
            command.ExecuteNonQuery();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Only "=" or "&lt;&gt;" is spliced into the SQL, selected by a bool. Every value is still
    /// bound as a parameter.
    /// </summary>
    private static int FailRunning(SqliteConnection connection, string nowUtc, bool isCharge, CapabilityError error)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            UPDATE CapabilityJobs
            SET State = $failed, ErrorJson = $errorJson, UpdatedAtUtc = $now
            WHERE State = $running AND Operation {(isCharge ? "=" : "<>")} $charge;
            """;
        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$errorJson", JsonSerializer.Serialize(error, JsonOptions));
        command.Parameters.AddWithValue("$now", nowUtc);
        command.Parameters.AddWithValue("$running", JobState.Running.ToString());
        command.Parameters.AddWithValue("$charge", ChargeOperation);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// The age threshold applies only to the Succeeded branch. Failed charges with
    /// ORPHAN_NEEDS_VOID, or with a timeout, process-error or interrupted code, are returned
    /// however recent they are. Rows come back oldest CreatedAtUtc first.
    /// </summary>
    public Task<IReadOnlyList<OrphanChargeRow>> GetOrphanChargesAsync(
        DateTime thresholdUtc, bool includeAcknowledged = false, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();

        // Huérfano: un cobro aprobado (SUCCEEDED) viejo sin consumo cerrado, uno sellado como
        // ORPHAN_NEEDS_VOID, o un cobro fallido por timeout, error de proceso o interrupción
        // sin ConsumeState. Opcionalmente incluye los ya reconocidos.
        var includeAck = includeAcknowledged ? " OR ConsumeState = $acknowledged" : string.Empty;

        // The column order here is what ReadOrphanRows reads by ordinal: 0 JobId, 1 Mid, 2 Tid, 3
        // ConsumeState, 4 RequestJson, 5 ResultJson, 6 CreatedAtUtc, 7 Lote, 8 State.
        command.CommandText = $"""
            SELECT JobId, Mid, Tid, ConsumeState, RequestJson, ResultJson, CreatedAtUtc, Lote, State
            FROM CapabilityJobs
            WHERE Operation = $charge
              AND ((State = $succeeded
                    AND (ConsumeState IS NULL
                         OR ConsumeState = $consuming
                         OR ConsumeState = $needsVoid{includeAck})
                    AND CreatedAtUtc < $threshold)
                   OR (State = $failed
                       AND (ConsumeState = $needsVoid{includeAck}
                            OR (ConsumeState IS NULL
                                AND json_extract(ErrorJson, '$.code') IN ($timeout, $processError, $interrupted)))))
            ORDER BY CreatedAtUtc;
            """;
        command.Parameters.AddWithValue("$succeeded", JobState.Succeeded.ToString());
        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$charge", ChargeOperation);
        command.Parameters.AddWithValue("$consuming", "CONSUMING");
        command.Parameters.AddWithValue("$needsVoid", "ORPHAN_NEEDS_VOID");

        command.Parameters.AddWithValue("$threshold", thresholdUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$timeout", "payment-terminal.timeout");
        command.Parameters.AddWithValue("$processError", "payment-terminal.process_error");
        command.Parameters.AddWithValue("$interrupted", InterruptedCode);
        // The $acknowledged parameter is bound only when the clause that uses it was added to the
        // SQL.
        if (includeAcknowledged)
        {
            command.Parameters.AddWithValue("$acknowledged", "ORPHAN_ACKNOWLEDGED");
        }

        using var reader = command.ExecuteReader();
        return Task.FromResult(ReadOrphanRows(reader));
    }

    // Compartido por GetOrphanChargesAsync y GetChargesPendingReportAsync: misma forma de fila,
    // sólo cambia el predicado del WHERE.
    //   * MessageResponseCode: el del ResultJson si está; si no, "20" para un cobro Failed.
    private static IReadOnlyList<OrphanChargeRow> ReadOrphanRows(SqliteDataReader reader)
    {
        var rows = new List<OrphanChargeRow>();
        while (reader.Read())
        {
            // The columns are read by the ordinals that both callers' SELECT lists share.
            var resultJson = reader.IsDBNull(5) ? null : reader.GetString(5);
            var requestJson = reader.IsDBNull(4) ? null : reader.GetString(4);

            // The amount comes from the stored request, not the result. A missing or non-numeric
            // "total" gives 0.
            var total = ReadDecimal(requestJson, "total");
            var reference = ReadJsonString(resultJson, "referenceNumber");
            var authorizationCode = ReadJsonString(resultJson, "authorizationCode");
            var cardBrandName = ReadJsonString(resultJson, "cardBrandName");
            var cardMaskedPan = ReadJsonString(resultJson, "cardMaskedPan");
            var createdAt = DateTime.Parse(
                reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // ConsumeState sets the flags: CONSUMING sets Ambiguous, ORPHAN_ACKNOWLEDGED sets
            // Acknowledged, and ORPHAN_NEEDS_VOID sets NeedsManualVoid. Any other value or NULL
            // leaves all three false.
            var isCharging = !reader.IsDBNull(3) && reader.GetString(3) == "CONSUMING";
            var isAcknowledged = !reader.IsDBNull(3) && reader.GetString(3) == "ORPHAN_ACKNOWLEDGED";
            var isOrphanNeedsVoid = !reader.IsDBNull(3) && reader.GetString(3) == "ORPHAN_NEEDS_VOID";
            var lote = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7);
            var batchNumber = ReadJsonString(resultJson, "batchNumber");
            // Every Failed row is flagged Uncertain, whatever its error code.
            var isFailedCharge = reader.GetString(8) == JobState.Failed.ToString();

            var messageResponseCode = ReadJsonString(resultJson, "messageResponseCode");
            // For example, a Failed charge with no ResultJson gets ResponseCode "20" and a null
            // ReferenceNumber. A Succeeded charge whose result lacks the field gets a null code.
            if (messageResponseCode is null)
            {
                messageResponseCode = reader.GetString(8) == JobState.Failed.ToString() ? "20" : null;
            }

            rows.Add(new OrphanChargeRow(
                JobId: reader.GetString(0),
                Mid: reader.IsDBNull(1) ? null : reader.GetString(1),
                Tid: reader.IsDBNull(2) ? null : reader.GetString(2),
                Amount: total,
                ReferenceNumber: reference,
                AuthorizationCode: authorizationCode,
                CardBrandName: cardBrandName,
                CardMaskedPan: cardMaskedPan,
                CreatedAtUtc: createdAt,
                Ambiguous: isCharging,
                Acknowledged: isAcknowledged,
                NeedsManualVoid: isOrphanNeedsVoid,
                Lote: lote,
                TerminalBatchNumber: batchNumber,
                Uncertain: isFailedCharge,
                ResponseCode: messageResponseCode));
        }

        return rows;
    }

    public Task<IReadOnlyList<OrphanChargeRow>> GetChargesPendingReportAsync(
        DateTime thresholdUtc, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();

        // Un cobro exitoso o un cobro fallido por timeout, error de proceso o interrupción con
        // ReportedAtUtc todavía en NULL y sin su consumo cerrado (CONSUMED/VOIDED/REVERSED).
        // Aged por CreatedAtUtc (no UpdatedAtUtc): UpdatedAtUtc se reescribe en cada
        // marca de progreso del runner vivo y bloquearía el reporte mientras sigue corriendo.
        command.CommandText = """
            SELECT JobId, Mid, Tid, ConsumeState, RequestJson, ResultJson, CreatedAtUtc, Lote, State
            FROM CapabilityJobs
            WHERE (State = $succeeded
                   OR (State = $failed
                       AND json_extract(ErrorJson, '$.code') IN ($timeout, $processError, $interrupted)))
              AND Operation = $charge
              AND ReportedAtUtc IS NULL
              AND (ConsumeState IS NULL
                   OR ConsumeState NOT IN ($consumed, $voided, $reversed))
              AND CreatedAtUtc < $threshold
            ORDER BY CreatedAtUtc;
            """;
        // Failed charges with a busy or unreachable code never appear here. Rows in
        // ORPHAN_NEEDS_VOID or ORPHAN_ACKNOWLEDGED still do, because only CONSUMED, VOIDED and
        // REVERSED are excluded.
        command.Parameters.AddWithValue("$succeeded", JobState.Succeeded.ToString());
        command.Parameters.AddWithValue("$failed", JobState.Failed.ToString());
        command.Parameters.AddWithValue("$timeout", "payment-terminal.timeout");
        command.Parameters.AddWithValue("$processError", "payment-terminal.process_error");
        command.Parameters.AddWithValue("$interrupted", InterruptedCode);
        command.Parameters.AddWithValue("$charge", ChargeOperation);
        command.Parameters.AddWithValue("$consumed", "CONSUMED");
        command.Parameters.AddWithValue("$voided", "VOIDED");
        command.Parameters.AddWithValue("$reversed", "REVERSED");
        command.Parameters.AddWithValue("$threshold", thresholdUtc.ToString("O", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        return Task.FromResult(ReadOrphanRows(reader));
    }

    // JSON malformado o propiedad ausente se ignoran: devuelven null / 0.
    private static bool TryGetPropertyIgnoreCase(
        System.Text.Json.JsonElement root, string property, out System.Text.Json.JsonElement value)
    {
        // An exact-case match is tried first. The loop then takes the first property, in document
        // order, whose name matches ignoring case, so "Total" is found when "total" is asked for.
        if (root.TryGetProperty(property, out value))
        {
            return true;
        }

        foreach (var candidate in root.EnumerateObject())
        {
            if (string.Equals(candidate.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                value = candidate.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static string? ReadJsonString(string? json, string property)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // Only a JSON string is returned. A number, bool or object under the name gives null,
            // and so does text that fails to parse.
            return TryGetPropertyIgnoreCase(document.RootElement, property, out var value) &&
                   value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static decimal ReadDecimal(string? json, string property)
    {
        if (string.IsNullOrEmpty(json))
        {
            return 0m;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // TryGetDecimal accepts only JSON numbers. {"total": 12.5} gives 12.5m, while
            // {"total": "12.5"} gives 0.
            return TryGetPropertyIgnoreCase(document.RootElement, property, out var value) &&
                   value.TryGetDecimal(out var decimalValue)
                ? decimalValue
                : 0m;
        }
        catch (System.Text.Json.JsonException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// Matches the same three columns as the partial unique index, so at most one row can come
    /// back.
    /// </summary>
    private CapabilityJob? FindByIdempotency(string capability, string operation, string idempotencyKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE Capability = $capability AND Operation = $operation AND IdempotencyKey = $idem";
        command.Parameters.AddWithValue("$capability", capability);
        command.Parameters.AddWithValue("$operation", operation);
        command.Parameters.AddWithValue("$idem", idempotencyKey);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// The result stays an untyped JsonElement, while the error is rebuilt as a CapabilityError.
    /// Enum.Parse expects the State text that JobState.ToString wrote. Both timestamps are parsed
    /// with RoundtripKind, so they come back as UTC DateTimes.
    /// </summary>
    private static CapabilityJob Map(SqliteDataReader reader)
    {
        var resultJson = reader.IsDBNull(4) ? null : reader.GetString(4);
        var errorJson = reader.IsDBNull(5) ? null : reader.GetString(5);

        return new CapabilityJob(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            Enum.Parse<JobState>(reader.GetString(3)),
            resultJson is null ? null : (object)JsonSerializer.Deserialize<JsonElement>(resultJson, JsonOptions),
            errorJson is null ? null : JsonSerializer.Deserialize<CapabilityError>(errorJson, JsonOptions),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.GetInt64(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? (long?)null : reader.GetInt64(11),
            DateTime.Parse(reader.GetString(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.IsDBNull(13)
                ? (DateTime?)null
                : DateTime.Parse(reader.GetString(13), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// Each call gets its own connection, and the caller must dispose it. busy_timeout is per
    /// connection, so it is set every time, and a writer blocked by another connection waits up to
    /// 5000 ms before failing.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA busy_timeout = 5000;";
            pragma.ExecuteNonQuery();
        }

        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            // WAL mode is stored in the database file, and it lets the lock-free readers run
            // during a write. The partial unique index allows any number of rows without an
            // idempotency key.
            command.CommandText = """
                PRAGMA journal_mode = WAL;

                CREATE TABLE IF NOT EXISTS CapabilityJobs (
                    JobId TEXT PRIMARY KEY,
                    Capability TEXT NOT NULL,
                    Operation TEXT NOT NULL,
                    IdempotencyKey TEXT NULL,
                    Mid TEXT NULL,
                    Tid TEXT NULL,
                    Seq INTEGER NOT NULL,
                    State TEXT NOT NULL,
                    RequestJson TEXT NULL,
                    ResultJson TEXT NULL,
                    ErrorJson TEXT NULL,
                    CreatedAtUtc TEXT NOT NULL,
                    UpdatedAtUtc TEXT NOT NULL,
                    -- Marca de consumo en dos fases (Slice 2, INV-POS-078/080). DBs pre-Slice 2 las reciben por
                    -- la migración de abajo (CREATE TABLE IF NOT EXISTS no altera una tabla ya creada).
                    ConsumeState TEXT NULL,
                    ClientReference TEXT NULL,
                    ConsumedAtUtc TEXT NULL,
                    -- Lote abierto en el terminal al ejecutar el cobro (pos::INV-POS-278). NULL en los cobros
                    -- anteriores a este sellado: se tratan como "sin lote conocido", nunca se les asume uno.
                    Lote INTEGER NULL
                );

                CREATE UNIQUE INDEX IF NOT EXISTS UX_CapabilityJobs_Idem
                    ON CapabilityJobs (Capability, Operation, IdempotencyKey)
                    WHERE IdempotencyKey IS NOT NULL;

                CREATE INDEX IF NOT EXISTS IX_CapabilityJobs_Terminal
                    ON CapabilityJobs (Mid, Tid, Seq);
                """;
            command.ExecuteNonQuery();
        }

        // Migración idempotente: una DB creada antes de Slice 2 no tiene las columnas de consumo.
        var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var pragma = connection.CreateCommand())
        {
            // table_info returns one row per column, with the column name at ordinal 1.
            pragma.CommandText = "PRAGMA table_info(CapabilityJobs);";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                existingColumns.Add(reader.GetString(1));
            }
        }

        // Each column is added only if it is missing, so running this again on any database
        // changes nothing. Rows that already exist get NULL.
        EnsureColumn(connection, existingColumns, "ConsumeState");
        EnsureColumn(connection, existingColumns, "ClientReference");
        EnsureColumn(connection, existingColumns, "ConsumedAtUtc");
        EnsureColumn(connection, existingColumns, "Lote", "INTEGER");
        // ReportedAtUtc is not in the CREATE TABLE above, so even a newly created table gets it
        // from this step on first start.
        EnsureColumn(connection, existingColumns, "ReportedAtUtc");

        // This index is built after the migration, because on an older table ConsumeState only
        // exists once EnsureColumn has added it.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                CREATE INDEX IF NOT EXISTS IX_CapabilityJobs_Consume
                    ON CapabilityJobs (State, ConsumeState, UpdatedAtUtc);
                """;
            command.ExecuteNonQuery();
        }
    }

    private static void EnsureColumn(
        SqliteConnection connection,
        HashSet<string> existing,
        string column,
        string type = "TEXT")
    {
        if (existing.Contains(column))
        {
            return;
        }

        using var command = connection.CreateCommand();
        // The column name and type are spliced into the SQL, and every call passes constant
        // values.
        command.CommandText = $"ALTER TABLE CapabilityJobs ADD COLUMN {column} {type} NULL;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Web defaults write camelCase names and read them without regard to case. The enum converter
    /// stores enum values as their names rather than as numbers, both in ResultJson and ErrorJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
