/*
 * Keeps the workbench's data in one SQLite file and opens a fresh connection for each operation.
 * The data covers history events, settings, repair plans with their journal, catalog and release
 * verification state, and a certificate register. Open builds the store, applies migrations,
 * renames a damaged file aside and retries once, then trims old events and old corrupt copies. Any
 * failure it cannot recover from yields an in-memory store instead. Six buyer columns of the
 * register are kept encrypted through the field protector: Upsert writes them, LoadRecords
 * decrypts them, and schema version 6 converts existing rows to that form in code. Deletions of
 * events or register rows are followed by Scrub, which checkpoints the write-ahead log and
 * vacuums.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraviVo.Core;
using BraviVo.Presentation;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace BraviVo.Persistence;

/// <summary>
/// The desktop store.
///
/// A store that cannot be opened is never fatal.  The workbench continues on
/// an in-memory store and says so, because a locked or damaged ACL/database
/// must not strand the user on a blank window.
/// </summary>
public sealed class SqliteAppStore : ICertificateRegister, IAppStore, IUpdateStateStore
{
    // Certificate column order used by LoadRecords and the protected-copy
    // migration.  Kept in one place so a new protected column cannot be read
    // in one order and written in another.
    private const string RecordColumns =
        "id, firm_name, firm_vkn_hash, kind, provider_code, serial_hash, "
      + "holder_hash, valid_until, owner, renewal_step, source, note, "
      + "replaced_by, created_at, updated_at, holder_name, firm_vkn, "
      + "holder_tckn, contact_email, contact_phone";

    /// <summary>
    /// Migrate compares the highest recorded version against this value. It must equal the number
    /// of entries in Migrations, because version N reads Migrations[N - 1].
    /// </summary>
    public const int SchemaVersion = 6;

    /// <summary>
    /// LoadEvents returns at most this many of the newest events inside the retention window.
    /// </summary>
    private const int MaxEvents = 200;

    /// <summary>
    /// Position matters: the entry at index N - 1 is the script for schema version N. The sixth
    /// entry is not executed as one script; MigrateProtection reads it and runs it in two sections
    /// around a data copy.
    /// </summary>
    private static readonly string[] Migrations =
    [
        "001_initial.sql",
        "002_catalog_states.sql",
        "003_sertifika_defteri.sql",
        "004_sertifika_sahibi.sql",
        "005_kimlik_numaralari.sql",
        "006_defter_koruma.sql",
    ];

    /// <summary>
    /// Built once in the constructor; each Connect call opens a new connection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Supplies the current time for retention cutoffs, quarantine stamps, corrupt-copy expiry,
    /// verification times and notice stamps.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Encrypts and decrypts the protected register columns through ProtectedField. It is also
    /// handed to RegisterRules for the register settings.
    /// </summary>
    private readonly IFieldProtector _protector;

    // Member indexes of RecordColumns holding a buyer value.
    private static readonly int[] ProtectedColumns = [1, 15, 16, 17, 18, 19];

    /// <summary>
    /// Private, so every instance is created inside Open, which migrates it before returning it.
    /// Pooling is off, so disposing a connection closes it rather than returning it to a pool.
    /// Foreign keys are enforced on every connection.
    /// </summary>
    private SqliteAppStore(string path, IClock clock, IFieldProtector protector)
    {
        DatabasePath = path;
        _clock = clock;
        _protector = protector;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = false
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Counts the rows the last LoadRecords call skipped because a protected column could not be
    /// decrypted or the firm name was missing. It stays zero until LoadRecords runs.
    /// </summary>
    public int UnreadableRecords { get; private set; }

    /// <summary>
    /// Starts as "store.ok". Open changes it to "store.recreated" when it had to quarantine a
    /// damaged file and build a new one.
    /// </summary>
    public string Status { get; private set; } = "store.ok";

    public static string DefaultPath => AppIdentity.DataPath("bravivo.db");

    /// <summary>
    /// Convenience overload that protects register fields with a DpapiFieldProtector.
    /// </summary>
    public static IAppStore Open(string path, IClock clock) => Open(path, clock, new DpapiFieldProtector());

    /// <summary>
    /// Never throws into the caller.  A locked, damaged or unwritable
    /// location ends in an in-memory workbench that says so.
    /// </summary>
    public static IAppStore Open(string path, IClock clock, IFieldProtector protector)
    {
        try
        {
            // The directory of the full path is created first, so a first run in a new location
            // has somewhere to put the file. A relative path is resolved against the current
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var store = new SqliteAppStore(path, clock, protector);
            try
            {
                // A file from a newer release throws StoreSchemaNewerException here. That is not a
                // SqliteException, so it bypasses quarantine and reaches its own handler below.
                store.Migrate();
            }
            catch (SqliteException error) when (IsDamaged(error))
            {
                // Only corruption codes reach this point, including the code 11 that Migrate
                // raises itself when quick_check fails. The damaged files are renamed aside and
                // Migrate runs again on an empty file. If that second Migrate also fails, the
                // general handler returns the in-memory store.
                store.Quarantine();
                store.Migrate();
                store.Status = "store.recreated";
            }
            // Housekeeping runs only on a store that migrated. An exception from it also falls
            // through to the in-memory store below.
            store.Purge();
            store.RemoveOldCorruptCopies();
            return store;
        }
        catch (StoreSchemaNewerException)
        {
            // A buyer who installed a newer release that was rolled back must get
            // a clear, working product: the newer store is left untouched on disk
            // and this session runs in memory, exactly like a damaged store.
            return new InMemoryAppStore("store.newer_schema");
        }
        catch (Exception)
        {
            // Any other failure becomes an in-memory store with the "store.unavailable" status.
            // This covers an unwritable directory, a locked file, a missing migration resource or
            // a failed retry.
            return new InMemoryAppStore("store.unavailable");
        }
    }

    private SqliteConnection Connect()
    {
        // Returns an open connection that the caller owns and must dispose.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var secure = connection.CreateCommand())
        {
            // secure_delete is a per-connection setting in SQLite, so it is set on every
            // connection this store opens rather than once during migration.
            secure.CommandText = "PRAGMA secure_delete = ON";
            secure.ExecuteNonQuery();
        }
        return connection;
    }

    // secure_delete turned every DELETE into an overwrite of the freed cells,
    // but the deleted rows stay in the write-ahead log.  A checkpoint folds
    // the WAL into the database (dropping superseded frames); VACUUM then
    // rebuilds the file outright and leaves no freelist pages behind.
    //
    // A failed scrub must never surface as an error the buyer sees, so every
    // statement here degrades silently.
    private void Scrub()
    {
        try
        {
            // Scrub runs on its own connection, so callers must already have committed their
            // deletion. DeleteRecord closes its connection before calling here.
            using var connection = Connect();
            // TRUNCATE copies the WAL into the database and resets the WAL file to zero length.
            // VACUUM runs as a separate statement because SQLite refuses it inside an open
            // transaction.
            foreach (var sql in new[] { "PRAGMA wal_checkpoint(TRUNCATE)", "VACUUM" })
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
        catch (SqliteException)
        {
            // The deletion itself has already succeeded; only the residue in
            // the sidecar could not be scrubbed.
        }
    }

    // A store rebuilt around a corrupt file copies it aside.  The copies are
    // evidence for support, but they are data this product has deleted from
    // the buyer's PC, so they only live for CorruptCopyRetentionDays.
    public const int CorruptCopyRetentionDays = 30;

    private void RemoveOldCorruptCopies()
    {
        try
        {
            // Copies sit beside the database. Quarantine names them with the database file name,
            // ".corrupt-", a 14-digit UTC stamp and an optional sidecar suffix.
            var directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!;
            var prefix = Path.GetFileName(DatabasePath) + ".corrupt-";
            // With the 30-day retention, a copy stamped 40 days before now is deleted and one
            // stamped 10 days before now is kept.
            var deadline = _clock.UtcNow.AddDays(-CorruptCopyRetentionDays);
            foreach (var copy in Directory.EnumerateFiles(directory, prefix + "*"))
            {
                var name = Path.GetFileName(copy);
                // The 14 characters after the prefix must parse as the timestamp Quarantine
                // writes. A copy with any other name is never deleted. For example,
                // bravivo.db.corrupt-20240101120000-wal falls under the same cutoff as its main
                // file.
                if (name.Length >= prefix.Length + 14
                    && DateTimeOffset.TryParseExact(name.Substring(prefix.Length, 14), "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created)
                    && created < deadline)
                {
                    // Each file is judged only by the stamp in its own name, so the main copy and
                    // its sidecars expire on the same run.
                    File.Delete(copy);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A copy we cannot delete is still a copy we cannot read; the
            // store itself is healthy.
        }
    }

    // SQLITE_CORRUPT and SQLITE_NOTADB.
    private static bool IsDamaged(SqliteException error) =>
        error.SqliteErrorCode is 11 or 26;

    private void Migrate()
    {
        using var connection = Connect();
        // The migrations table is looked up first because a brand-new file has no tables at all.
        // In that case applied is 0 and every script runs.
        var applied = Scalar(connection, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='schema_migrations'") > 0
            ? Scalar(connection, "SELECT coalesce(max(version),0) FROM schema_migrations")
            : 0;
        if (applied > SchemaVersion)
        {
            // The store was opened by a NEWER release whose migration is
            // irreversible.  Never repair or quarantine it on the strength of
            // this binary: the buyer's data belongs to the newer release, and
            // the same executable path may run again for a rollback.  The
            // caller treats this as an unavailable store for this session.
            throw new StoreSchemaNewerException();
        }
        // Worked example: a file at version 3 runs scripts 4 and 5, then MigrateProtection for 6.
        // A file already at 6 runs nothing and goes straight to the integrity check.
        for (var version = (int)applied + 1; version <= SchemaVersion; version++)
        {
            // Version 6 needs each row encrypted through the field protector, so its script is
            // split and driven by MigrateProtection instead of being run whole.
            if (version == 6)
            {
                MigrateProtection(connection);
                continue;
            }
            using var command = connection.CreateCommand();
            // The whole script is one command text, and Microsoft.Data.Sqlite runs its statements
            // in turn. The loop itself writes nothing to schema_migrations, so recording the new
            // version is left to the script.
            command.CommandText = ReadMigration(Migrations[version - 1]);
            try
            {
                command.ExecuteNonQuery();
            }
            catch
            {
                // The transaction may still be open: take it back whole.
                using var rollback = connection.CreateCommand();
                rollback.CommandText = "ROLLBACK";
                try
                {
                    rollback.ExecuteNonQuery();
                }
                catch (SqliteException) // once a transaction is damaged, SQLite discards it by itself
                {
                }

                // The bare rethrow keeps the original SqliteException, so Open can still recognise
                // a corruption code and quarantine.
                throw;
            }
        }
        // quick_check returns the single text "ok" on a sound file. Anything else is raised as
        // code 11, so Open treats it exactly like a corrupt file.
        if (Text(connection, "PRAGMA quick_check") != "ok")
        {
            throw new SqliteException("quick_check failed", 11);
        }
    }

    private void Quarantine()
    {
        // Releases any pooled connection handles before the files are renamed, since an open
        // handle could block the move.
        SqliteConnection.ClearAllPools();

        // The main file and all its sidecars share one stamp, written in the exact format
        // RemoveOldCorruptCopies parses, so they expire together.
        var stamp = _clock.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            if (File.Exists(DatabasePath + suffix))
            {
                // Sidecars that do not exist are skipped. Moving rather than deleting keeps the
                // damaged data until the retention period passes.
                File.Move(DatabasePath + suffix, DatabasePath + ".corrupt-" + stamp + suffix);
            }
        }
    }

    private static string ReadMigration(string name)
    {
        // Scripts are embedded in this assembly under the "BraviVo.Database." prefix. A missing
        // resource throws, which Open turns into an unavailable store.
        using var stream = typeof(SqliteAppStore).Assembly
            .GetManifestResourceStream("BraviVo.Database." + name)
            ?? throw new InvalidOperationException("STORE_MIGRATION_MISSING");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public IReadOnlyList<HistoryEvent> LoadEvents()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // occurred_at is compared as text; because Iso writes a fixed-width UTC form, text order
        // equals time order. Ordering by id after time keeps events with the same instant in a
        // stable newest-first order.
        command.CommandText =
            "SELECT event_code, occurred_at, safe_payload_json FROM events WHERE occurred_at >= $cutoff "
          + "ORDER BY occurred_at DESC, id DESC LIMIT $limit";
        command.Parameters.AddWithValue("$cutoff", Iso(Cutoff()));
        command.Parameters.AddWithValue("$limit", MaxEvents);
        using var reader = command.ExecuteReader();
        var events = new List<HistoryEvent>();
        while (reader.Read())
        {
            // A row whose time or payload cannot be read is dropped. So fewer than MaxEvents
            // events can come back even when more rows match.
            if (DateTimeOffset.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                && ReadPayload(reader.GetString(2)) is { } payload)
            {
                events.Add(new HistoryEvent(at, reader.GetString(0), payload.Text, payload.Kind, false));
            }
        }
        return events;
    }

    public void AppendEvent(HistoryEvent historyEvent)
    {
        // Demo events are never written to the file.
        if (historyEvent.IsDemo)
        {
            return;
        }
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO events(correlation_id, event_code, severity, occurred_at, safe_payload_json) "
          + "VALUES($id, $code, $severity, $at, $payload)";
        // Each row gets a fresh correlation id of 32 hex digits.
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        // Code and text pass through DiagnosticLine.Redact before storage.
        command.Parameters.AddWithValue("$code", DiagnosticLine.Redact(historyEvent.Code));
        // Only the failed and timeout diagnostic codes are stored as warnings; every other code is
        // stored as info.
        command.Parameters.AddWithValue("$severity",
            historyEvent.Code is "diagnostic.failed" or "diagnostic.timeout" ? "warning" : "info");
        command.Parameters.AddWithValue("$at", Iso(historyEvent.At));
        // The payload has exactly the keys "text" and "kind", with the kind as its enum name. That
        // is the only shape ReadPayload accepts.
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(new Dictionary<string, string>
            { ["text"] = DiagnosticLine.Redact(historyEvent.Text), ["kind"] = historyEvent.Kind.ToString() }));
        command.ExecuteNonQuery();
    }

    public void ClearEvents()
    {
        // Removes every event regardless of age, then scrubs so the deleted rows do not linger in
        // the WAL or in free pages.
        Execute("DELETE FROM events");
        Scrub();
    }

    private void Purge()
    {
        int removed;
        using (var connection = Connect())
        using (var command = connection.CreateCommand())
        {
            // Runs once from Open. It uses the same text comparison as LoadEvents, so an event
            // exactly at the cutoff is kept.
            command.CommandText = "DELETE FROM events WHERE occurred_at < $cutoff";
            command.Parameters.AddWithValue("$cutoff", Iso(Cutoff()));
            removed = command.ExecuteNonQuery();
        }
        // Scrub is skipped when nothing was removed, so a start with no expired events does not
        // vacuum.
        if (removed > 0)
        {
            Scrub();
        }
    }

    /// <summary>
    /// Reads the settings on every call, so a changed retention applies at the next load or purge.
    /// Example: a RetentionDays of 30 puts the cutoff 30 days before the clock's current UTC time.
    /// </summary>
    private DateTimeOffset Cutoff() => _clock.UtcNow.AddDays(-LoadSettings().RetentionDays);

    private static (string Text, EventKind Kind)? ReadPayload(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // A payload with extra keys, missing keys or a JSON null is rejected rather than
            // partly read.
            if (payload is null || payload.Count != 2
                || !payload.TryGetValue("text", out var text)
                || !payload.TryGetValue("kind", out var kindText))
            {
                return null;
            }
            // Enum.TryParse also accepts numeric strings such as "99"; IsDefined rejects a number
            // that names no member.
            return Enum.TryParse<EventKind>(kindText, out var kind) && Enum.IsDefined(kind)
                ? (text, kind)
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, so LoadEvents skips that row instead of failing.
            return null;
        }
    }

    public AppSettings LoadSettings()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // Only rows whose keys SettingsCodec lists are read. Keys absent from the table are left
        // for SettingsCodec.Decode to handle.
        command.CommandText = "SELECT key, value_json FROM settings WHERE key IN ("
                              + string.Join(",", SettingsCodec.Keys.Select(k => $"'{k}'")) + ")";
        using var reader = command.ExecuteReader();
        var rows = new List<KeyValuePair<string, string>>();
        while (reader.Read())
        {
            rows.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
        }
        return SettingsCodec.Decode(rows);
    }

    public void SaveSettings(AppSettings settings)
    {
        using var connection = Connect();
        // All keys are written in one transaction. A failure disposes the transaction uncommitted,
        // which rolls it back and leaves the earlier settings intact.
        using var transaction = connection.BeginTransaction();
        foreach (var (key, value) in SettingsCodec.Encode(settings))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO settings(key, value_json) VALUES($key, $value) "
                                  + "ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void RecordPlan(RepairPlan plan, string state)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // Plans are NEVER mutable: an existing row may only be recorded again
        // under the same hash.
        using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = "SELECT plan_hash FROM repair_plans WHERE id = $id";
            existing.Parameters.AddWithValue("$id", plan.PlanId);
            // A missing row gives null and passes, as does a stored hash equal to the plan's hash.
            // In the second case only the state changes below.
            if (existing.ExecuteScalar() is string consentedHash && consentedHash != plan.Hash)
            {
                throw new InvalidOperationException("PLAN_IMMUTABLE");
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // On conflict only the state is updated, so created_at and expires_at keep the values
            // from the first recording.
            command.CommandText =
                "INSERT INTO repair_plans(id, plan_hash, state, created_at, expires_at) "
              + "VALUES($id, $hash, $state, $created, $expires) "
              + "ON CONFLICT(id) DO UPDATE SET state = excluded.state";
            command.Parameters.AddWithValue("$id", plan.PlanId);
            command.Parameters.AddWithValue("$hash", plan.Hash);
            command.Parameters.AddWithValue("$state", state);
            command.Parameters.AddWithValue("$created", Iso(plan.CreatedAt));
            command.Parameters.AddWithValue("$expires", Iso(plan.ExpiresAt));
            command.ExecuteNonQuery();
        }
        foreach (var action in plan.Actions)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Action ids join the plan id and the sequence with a colon, for example "p1:2". DO
            // NOTHING keeps an existing row, and its journal result, when a plan is recorded
            // again.
            command.CommandText =
                "INSERT INTO repair_actions(id, plan_id, package_id, action, risk, sequence, result) "
              + "VALUES($id, $plan, $package, $action, $risk, $sequence, NULL) "
              + "ON CONFLICT(id) DO NOTHING";
            command.Parameters.AddWithValue("$id", $"{plan.PlanId}:{action.Sequence}");
            command.Parameters.AddWithValue("$plan", plan.PlanId);
            command.Parameters.AddWithValue("$package", action.PackageId);
            command.Parameters.AddWithValue("$action", action.Action);
            command.Parameters.AddWithValue("$risk", action.Risk.ToString());
            command.Parameters.AddWithValue("$sequence", action.Sequence);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void RecordConsent(Consent consent)
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // Every call inserts a new row with its own id, so repeated consent for one plan is kept
        // as separate rows.
        command.CommandText =
            "INSERT INTO consents(id, plan_id, plan_hash, consent_at, expires_at) "
          + "VALUES($id, $plan, $hash, $at, $expires)";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$plan", consent.PlanId);
        command.Parameters.AddWithValue("$hash", consent.PlanHash);
        command.Parameters.AddWithValue("$at", Iso(consent.GrantedAt));
        command.Parameters.AddWithValue("$expires", Iso(consent.ExpiresAt));
        command.ExecuteNonQuery();
    }

    public void RecordJournal(JournalEntry entry)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        JournalStep? current = null;
        DateTimeOffset? currentAt = null;
        // A state the machine does not know is refused, never defaulted:
        // defaulting an unknown state to Planned made a point-of-no-return
        // entry reachable from it.
        using (var stateQuery = connection.CreateCommand())
        {
            stateQuery.Transaction = transaction;
            // The read here and the update below run in one transaction on one connection.
            stateQuery.CommandText = "SELECT result FROM repair_actions WHERE plan_id = $plan AND sequence = $sequence";
            stateQuery.Parameters.AddWithValue("$plan", entry.PlanId);
            stateQuery.Parameters.AddWithValue("$sequence", entry.Sequence);
            using var reader = stateQuery.ExecuteReader();
            // An entry for a sequence that RecordPlan never stored is refused.
            if (!reader.Read())
            {
                throw new InvalidOperationException("JOURNAL_ACTION_UNKNOWN");
            }
            // A NULL result means no step has been journaled yet, so current stays null for
            // CanAdvance.
            if (!reader.IsDBNull(0))
            {
                // The result has the form step|instant|detail. The split stops at three parts, so
                // a "|" inside the detail does not break parsing. Example: "executing|<instant>|"
                // gives the step named executing and that instant.
                var parts = reader.GetString(0).Split('|', 3);
                if (parts.Length < 2
                    || !Enum.TryParse<JournalStep>(parts[0], ignoreCase: true, out var step)
                    || !DateTimeOffset.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                {
                    throw new InvalidOperationException("JOURNAL_CORRUPT");
                }
                current = step;
                currentAt = at;
            }
        }
        // ActionJournal.CanAdvance decides which transitions are legal from the current step, or
        // from no step.
        if (!ActionJournal.CanAdvance(current, entry.Step))
        {
            throw new InvalidOperationException("JOURNAL_OUT_OF_ORDER");
        }
        // Same-machine clocks only: the journal never compares a moment
        // against a server time.
        if (currentAt is { } earlier && entry.At < earlier)
        {
            throw new InvalidOperationException("JOURNAL_TIME_REVERSED");
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE repair_actions SET result = $result WHERE plan_id = $plan AND sequence = $sequence";
            // The step is stored lowercased, which the LIKE patterns in InterruptedPlanIds rely
            // on. A null detail becomes an empty third part.
            command.Parameters.AddWithValue("$result",
                $"{entry.Step.ToString().ToLowerInvariant()}|{Iso(entry.At)}|{(entry.Detail is null ? "" : DiagnosticLine.Redact(entry.Detail))}");
            command.Parameters.AddWithValue("$plan", entry.PlanId);
            command.Parameters.AddWithValue("$sequence", entry.Sequence);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void SetPlanState(string planId, string state)
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE repair_plans SET state = $state WHERE id = $id";
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$id", planId);
        // Exactly one row must change; an unknown id throws instead of succeeding silently.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("PLAN_UNKNOWN");
        }
    }

    // A plan an earlier process left running is unknown to this one: nothing
    // else will ever close the plan.
    public IReadOnlyList<string> InterruptedPlanIds()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // A plan counts as interrupted when any of its actions last journaled executing or exited
        // and the plan is not in a closed state. The closed states are sorted ordinally, so the
        // generated SQL text is the same on every call.
        command.CommandText =
            "SELECT DISTINCT a.plan_id FROM repair_actions a JOIN repair_plans p ON p.id = a.plan_id "
          + "WHERE (a.result LIKE 'executing|%' OR a.result LIKE 'exited|%') AND p.state NOT IN ("
          + string.Join(",", PlanStates.Closed.Order(StringComparer.Ordinal).Select(s => $"'{s}'")) + ") ORDER BY a.plan_id";
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    public CatalogState? LoadCatalogState(string catalog = "packages")
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT sequence, digest FROM catalog_states WHERE catalog = $catalog";
        command.Parameters.AddWithValue("$catalog", catalog);
        using var reader = command.ExecuteReader();
        // Returns null when no row exists for that catalog, meaning nothing has been verified yet.
        return reader.Read() ? new CatalogState(catalog, reader.GetInt64(0), reader.GetString(1)) : null;
    }

    public void SaveCatalogState(CatalogVerification verification)
    {
        // Only a trusted verification of the packages or providers catalog, with a digest and an
        // expiry, may be stored here. The release manifest goes through SaveReleaseState.
        if (!verification.Trusted
            || verification.Catalog is not ("packages" or "providers")
            || verification.Sha256 is null
            || verification.ExpiresAt is not { } expires)
        {
            throw new InvalidOperationException("CATALOG_STATE_REQUIRES_TRUSTED_CATALOG");
        }

        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO catalog_states(catalog, sequence, key_id, digest, verified_at, expires_at)
VALUES($catalog, $sequence, $key, $digest, $verified, $expires)
ON CONFLICT(catalog) DO UPDATE SET sequence = excluded.sequence,
  key_id = excluded.key_id, digest = excluded.digest,
  verified_at = excluded.verified_at, expires_at = excluded.expires_at
""";
        command.Parameters.AddWithValue("$catalog", verification.Catalog);
        command.Parameters.AddWithValue("$sequence", verification.Sequence);
        // A missing key id is stored as an empty string.
        command.Parameters.AddWithValue("$key", verification.KeyId ?? "");
        command.Parameters.AddWithValue("$digest", verification.Sha256);
        // verified_at comes from this store's clock, not from the verification.
        command.Parameters.AddWithValue("$verified", Iso(_clock.UtcNow));
        command.Parameters.AddWithValue("$expires", Iso(expires));
        command.ExecuteNonQuery();
    }

    public CatalogState? LoadReleaseState()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM settings WHERE key = 'update.releaseState'";
        // Release state is kept as JSON in the settings table rather than in catalog_states.
        if (command.ExecuteScalar() is not string stored)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(stored);
            var root = document.RootElement;
            // Requires a positive sequence and a digest of 64 lowercase hex characters. Uppercase
            // hex, a non-string digest or any other shape returns null, as if nothing had been
            // saved.
            if (root.TryGetProperty("sequence", out var sequence) && sequence.TryGetInt64(out var value)
                && value > 0 && root.TryGetProperty("digest", out var digest)
                && digest.GetString() is { Length: 64 } hash
                && hash.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return new CatalogState("releases", value, hash);
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
        }
        return null;
    }

    public void SaveReleaseState(CatalogVerification verification)
    {
        // Unlike SaveCatalogState, no expiry is required here.
        if (!verification.Trusted
            || verification.Catalog != "releases"
            || verification.Sha256 is null)
        {
            throw new InvalidOperationException("RELEASE_STATE_REQUIRES_TRUSTED_MANIFEST");
        }
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO settings(key, value_json) VALUES('update.releaseState', $value) "
                              + "ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json";
        // Written as an object with sequence and digest, the shape LoadReleaseState checks. The
        // digest is stored as given and checked only when it is read back.
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(new
        {
            sequence = verification.Sequence,
            digest = verification.Sha256
        }));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs one statement on its own connection, outside any transaction.
    /// </summary>
    private void Execute(string sql)
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Convert turns the long that SQLite returns for count and max into the result. A null
        // result would become 0.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static string? Text(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns null when the result is not text.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Always UTC, with milliseconds and a trailing Z, and fixed width, so stored instants compare
    /// correctly as text. Example: 14:05:09.5 at offset +03:00 is written as 11:05:09.500Z on the
    /// same UTC day.
    /// </summary>
    private static string Iso(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    public IReadOnlyList<RegisterRecord> LoadRecords()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // valid_until is stored as yyyy-MM-dd, so text order is date order and the
        // earliest-expiring records come first.
        command.CommandText = "SELECT " + RecordColumns + " FROM cert_register ORDER BY valid_until, id";
        using var reader = command.ExecuteReader();
        var records = new List<RegisterRecord>();
        var unreadable = 0;
        while (reader.Read())
        {
            // One damaged row must not hide the others: the row is counted and
            // left in the file, and the screens tell the user how many.
            if (RegisterCodes.ParseKind(reader.GetString(3)) is not { } kind
                || RegisterCodes.ParseSource(reader.GetString(10)) is not { } source
                || !DateOnly.TryParseExact(reader.GetString(7), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var validUntil)
                || !TryInstant(reader.GetString(13), out var created)
                || !TryInstant(reader.GetString(14), out var updated))
            {
                // A row with an unknown kind or source, or an unparsable date or instant, is left
                // out of the list here.
                continue;
            }
            // Decrypted values are keyed by column index, so clear[1] is firm_name and clear[15]
            // to clear[19] are the holder and contact columns in RecordColumns order.
            var clear = new Dictionary<int, string?>();
            var readable = true;
            foreach (var index in ProtectedColumns)
            {
                var stored = ColumnText(reader, index);
                // A NULL column stays null without calling the protector. A stored value that
                // fails to decrypt gives null, which marks the whole row unreadable.
                var plain = stored is null ? null : ProtectedField.Unprotect(_protector, stored);
                if (stored is not null && plain is null)
                {
                    readable = false;
                    break;
                }
                clear[index] = plain;
            }
            // The firm name is required, so a missing value also counts as
            // unreadable rather than showing a record with nothing to find it by.
            if (!readable || clear[1] is not { } firmName)
            {
                unreadable++;
                continue;
            }
            // Columns outside ProtectedColumns are passed on as stored; the hash columns at 2, 5
            // and 6 are never decrypted.
            records.Add(new RegisterRecord(
                reader.GetString(0), firmName, ColumnText(reader, 2), kind,
                ColumnText(reader, 4), ColumnText(reader, 5), ColumnText(reader, 6), validUntil,
                ColumnText(reader, 8), reader.GetInt32(9), source, ColumnText(reader, 11), ColumnText(reader, 12),
                created, updated)
            {
                HolderName = clear[15],
                FirmVkn = clear[16],
                HolderTckn = clear[17],
                ContactEmail = clear[18],
                ContactPhone = clear[19]
            });
        }
        // Set only after the whole read, so the count reflects this load alone.
        UnreadableRecords = unreadable;
        return records;
    }

    private static string? ColumnText(SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetString(index);

    /// <summary>
    /// A null value stays a database NULL instead of being protected, so an absent value remains
    /// distinct from an empty one.
    /// </summary>
    private object Protected(string? plain) =>
        plain is null ? DBNull.Value : ProtectedField.Protect(_protector, plain);

    public void SaveRecord(RegisterRecord record)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // Upsert validates first. An invalid record throws before anything is written, and the
        // uncommitted transaction rolls back on dispose.
        Upsert(connection, transaction, record);
        transaction.Commit();
    }

    /// <summary>
    /// Renewal adds the newer record and marks the older one replaced as one
    /// durable step, so a restart never shows the same seal twice.
    /// </summary>
    public void ReplaceRecord(RegisterRecord older, RegisterRecord newer)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // Newer first, so the older row's replaced_by points at a row that
        // already exists.
        Upsert(connection, transaction, newer);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The older row gets the newer record's id, the renewal step this method sets and the
            // newer record's update time.
            command.CommandText = "UPDATE cert_register SET replaced_by = $newer, renewal_step = $step, updated_at = $at WHERE id = $older";
            command.Parameters.AddWithValue("$newer", newer.Id);
            command.Parameters.AddWithValue("$step", 4);
            command.Parameters.AddWithValue("$at", Iso(newer.UpdatedAt));
            command.Parameters.AddWithValue("$older", older.Id);
            // If the older id is missing, the exception leaves the transaction uncommitted, so the
            // insert of the newer record is rolled back too.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("REGISTER_RECORD_UNKNOWN");
            }
        }
        transaction.Commit();
    }

    /// <summary>Forgets a record and every older record it replaced.  Idempotent.</summary>
    public int DeleteRecord(string id)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        var chain = new List<string>();
        using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            // Walks back from the given id through rows whose replaced_by points at a chain
            // member. For C replacing B replacing A, deleting C yields C at depth 0, B at 1 and A
            // at 2. UNION drops repeated rows and depth stops at 64, so the walk always ends.
            query.CommandText =
                "WITH RECURSIVE chain(id, depth) AS (SELECT id, 0 FROM cert_register WHERE id = $id "
              + "UNION SELECT c.id, chain.depth + 1 FROM cert_register c JOIN chain ON c.replaced_by = chain.id "
              + "WHERE chain.depth < 64) SELECT id FROM chain ORDER BY depth DESC";
            query.Parameters.AddWithValue("$id", id);
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                chain.Add(reader.GetString(0));
            }
        }
        // Deepest first, so each older row is removed before the row its replaced_by points at: A,
        // then B, then C. An unknown id gives an empty chain, nothing is deleted and 0 is
        // returned.
        foreach (var member in chain)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM cert_register WHERE id = $id";
            command.Parameters.AddWithValue("$id", member);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Closed before Scrub, which opens its own connection to checkpoint and vacuum.
        connection.Close();
        if (chain.Count > 0)
        {
            Scrub();
        }
        return chain.Count;
    }

    public void DeleteAll()
    {
        using (var connection = Connect())
        using (var transaction = connection.BeginTransaction())
        {
            // Notices go first. Then every replaced_by link is cleared, so no register row points
            // at another while the rows are deleted. Settings are not touched.
            foreach (var sql in new[]
            {
                "DELETE FROM cert_notices", "UPDATE cert_register SET replaced_by = NULL", "DELETE FROM cert_register"
            })
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        Scrub();
    }

    public void ReplaceAll(IReadOnlyList<RegisterRecord> records, IReadOnlyList<NoticeMark> notices, RegisterSettings settings)
    {
        using (var connection = Connect())
        using (var transaction = connection.BeginTransaction())
        {
            // replaced_by is cleared first, so the rows can be removed in any order.
            foreach (var sql in new[]
            {
                "DELETE FROM cert_notices", "UPDATE cert_register SET replaced_by = NULL", "DELETE FROM cert_register"
            })
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            // Each record goes through Upsert's validation. Any failure throws before Commit, and
            // the whole replacement, deletions included, is rolled back.
            foreach (var record in records)
            {
                Upsert(connection, transaction, record);
            }
            // A mark whose record did not arrive is skipped, not refused.
            foreach (var mark in notices)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // INSERT OR IGNORE drops a duplicate mark, and WHERE EXISTS makes the insert a
                // no-op for an unknown record. Every imported mark is stamped with the current
                // time, not its original notice time.
                command.CommandText =
                    "INSERT OR IGNORE INTO cert_notices(record_id, valid_until, threshold, notified_at) "
                  + "SELECT $id, $until, $threshold, $at "
                  + "WHERE EXISTS (SELECT 1 FROM cert_register WHERE id = $id)";
                command.Parameters.AddWithValue("$id", mark.RecordId);
                command.Parameters.AddWithValue("$until", mark.ValidUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$threshold", mark.Threshold);
                command.Parameters.AddWithValue("$at", Iso(_clock.UtcNow));
                command.ExecuteNonQuery();
            }
            // Register settings are written in the same transaction, so records, marks and
            // settings change together.
            WriteRegisterSettings(connection, transaction, settings);
            transaction.Commit();
        }
        Scrub();
    }

    public IReadOnlyList<NoticeMark> LoadNoticeMarks()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT record_id, valid_until, threshold FROM cert_notices";
        using var reader = command.ExecuteReader();
        var list = new List<NoticeMark>();
        while (reader.Read())
        {
            // Rows with an unparsable date are skipped.
            if (DateOnly.TryParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var until))
            {
                list.Add(new NoticeMark(reader.GetString(0), until, reader.GetInt32(2)));
            }
        }
        return list;
    }

    public void AddNoticeMarks(IReadOnlyList<NoticeMark> marks, DateTimeOffset at)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        foreach (var mark in marks)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Same insert as in ReplaceAll, but stamped with the caller's time. A mark already
            // recorded, or one for a record no longer in the register, is skipped without error.
            command.CommandText =
                "INSERT OR IGNORE INTO cert_notices(record_id, valid_until, threshold, notified_at) "
              + "SELECT $id, $until, $threshold, $at "
              + "WHERE EXISTS (SELECT 1 FROM cert_register WHERE id = $id)";
            command.Parameters.AddWithValue("$id", mark.RecordId);
            command.Parameters.AddWithValue("$until", mark.ValidUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$threshold", mark.Threshold);
            command.Parameters.AddWithValue("$at", Iso(at));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public RegisterSettings LoadRegisterSettings()
    {
        using var connection = Connect();
        using var command = connection.CreateCommand();
        // In LIKE the dot is literal and % matches the rest, so every key beginning with "certs."
        // is read, including the certs.hashKey value. RegisterRules decodes them with this store's
        // protector.
        command.CommandText = "SELECT key, value_json FROM settings WHERE key LIKE 'certs.%'";
        using var reader = command.ExecuteReader();
        var rows = new List<(string, string)>();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetString(1)));
        }
        return RegisterRules.DecodeSettings(rows, _protector);
    }

    public void SaveRegisterSettings(RegisterSettings settings)
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        WriteRegisterSettings(connection, transaction, settings);
        transaction.Commit();
    }

    /// <summary>
    /// Shared by SaveRegisterSettings and ReplaceAll; the caller owns the transaction and commits
    /// it.
    /// </summary>
    private void WriteRegisterSettings(SqliteConnection connection, SqliteTransaction transaction, RegisterSettings settings)
    {
        // RegisterRules encodes the settings with this store's protector, and each resulting key
        // is upserted.
        foreach (var (key, value) in RegisterRules.EncodeSettings(settings, _protector))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO settings(key, value_json) VALUES($key, $value) "
              + "ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }
    }

    private void Upsert(SqliteConnection connection, SqliteTransaction transaction, RegisterRecord record)
    {
        // Validation runs before any SQL, so a record the register rules reject never reaches the
        // database.
        Validate(record);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On conflict every column except id and created_at is replaced, so an update keeps the
        // original creation time.
        command.CommandText =
            "INSERT INTO cert_register(id, firm_name, firm_vkn_hash, kind, provider_code, serial_hash, holder_hash, "
          + "valid_until, owner, renewal_step, source, note, replaced_by, created_at, updated_at, "
          + "holder_name, firm_vkn, holder_tckn, contact_email, contact_phone) "
          + "VALUES($id, $firm, $vkn, $kind, $provider, $serial, $holder, $until, $owner, $step, $source, $note, $replaced, "
          + "$created, $updated, $holderName, $firmVkn, $holderTckn, $contactEmail, $contactPhone) "
          + "ON CONFLICT(id) DO UPDATE SET firm_name = excluded.firm_name, firm_vkn_hash = excluded.firm_vkn_hash, "
          + "kind = excluded.kind, provider_code = excluded.provider_code, serial_hash = excluded.serial_hash, "
          + "holder_hash = excluded.holder_hash, valid_until = excluded.valid_until, owner = excluded.owner, "
          + "renewal_step = excluded.renewal_step, source = excluded.source, note = excluded.note, "
          + "replaced_by = excluded.replaced_by, updated_at = excluded.updated_at, "
          + "holder_name = excluded.holder_name, firm_vkn = excluded.firm_vkn, "
          + "holder_tckn = excluded.holder_tckn, contact_email = excluded.contact_email, "
          + "contact_phone = excluded.contact_phone";
        command.Parameters.AddWithValue("$id", record.Id);
        // The firm name here and the five buyer fields below go through Protected. The hash and
        // code columns are stored as given, and dates use the fixed text forms LoadRecords parses.
        command.Parameters.AddWithValue("$firm", Protected(record.FirmName));
        command.Parameters.AddWithValue("$vkn", (object?)record.FirmVknHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$kind", RegisterCodes.Kind(record.Kind));
        command.Parameters.AddWithValue("$provider", (object?)record.ProviderCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$serial", (object?)record.SerialHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$holder", (object?)record.HolderHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$until", record.ValidUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$owner", (object?)record.Owner ?? DBNull.Value);
        command.Parameters.AddWithValue("$step", record.RenewalStep);
        command.Parameters.AddWithValue("$source", RegisterCodes.Source(record.Source));
        command.Parameters.AddWithValue("$note", (object?)record.Note ?? DBNull.Value);
        command.Parameters.AddWithValue("$replaced", (object?)record.ReplacedBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$created", Iso(record.CreatedAt));
        command.Parameters.AddWithValue("$updated", Iso(record.UpdatedAt));
        command.Parameters.AddWithValue("$holderName", Protected(record.HolderName));
        command.Parameters.AddWithValue("$firmVkn", Protected(record.FirmVkn));
        command.Parameters.AddWithValue("$holderTckn", Protected(record.HolderTckn));
        command.Parameters.AddWithValue("$contactEmail", Protected(record.ContactEmail));
        command.Parameters.AddWithValue("$contactPhone", Protected(record.ContactPhone));
        try
        {
            command.ExecuteNonQuery();
        }
        catch (SqliteException error) when (error.SqliteErrorCode == 19)
        {
            // The register proved these invariants; a producer slipping past
            // them must never reach the buyer as a raw SQL error.
            throw new InvalidOperationException("REGISTER_CONSTRAINT", error);
        }
    }

    private static void Validate(RegisterRecord record)
    {
        // Every write to cert_register passes through here, by way of Upsert.
        RegisterRules.Validate(record);
    }

    private void MigrateProtection(SqliteConnection connection)
    {
        // Migrations[5] is the version 6 script, split by two markers. The text from the first
        // marker up to the second runs before the data copy, and the rest runs after it. A missing
        // or misordered marker aborts the migration.
        var migration = ReadMigration(Migrations[5]);
        var schemaAt = migration.IndexOf("-- @@BOLUM-1@@", StringComparison.Ordinal);
        var bodyAt = migration.IndexOf("-- @@BOLUM-2@@", StringComparison.Ordinal);
        if (schemaAt < 0 || bodyAt < schemaAt)
        {
            throw new InvalidOperationException("STORE_MIGRATION_MISSING");
        }
        // SQLite ignores a foreign_keys change inside a transaction, so it is switched off before
        // the transaction begins. The finally block switches it back on even when the migration
        // fails.
        Run("PRAGMA foreign_keys = OFF");
        try
        {
            using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
            Run(migration[schemaAt..bodyAt], transaction);

            // Rows are buffered in memory, so the reader is closed before the inserts start on the
            // same connection.
            var protectedRows = new List<object?[]>();
            using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT " + RecordColumns + " FROM cert_register";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    var values = new object?[reader.FieldCount];
                    for (var index = 0; index < values.Length; index++)
                    {
                        values[index] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                    }
                    protectedRows.Add(values);
                }
            }
            // Splitting the same constant gives column names in the same positions as the value
            // arrays, so the ProtectedColumns indexes line up. Index 1 is firm_name and 15 to 19
            // are the holder and contact columns.
            var columns = RecordColumns.Split(", ");
            foreach (var values in protectedRows)
            {
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // Parameters are named $p0 upward, one per column, in RecordColumns order.
                insert.CommandText =
                    $"INSERT INTO cert_register_v6({RecordColumns}) VALUES("
                  + $"{string.Join(", ", columns.Select((_, i) => "$p" + i))})";
                for (var index = 0; index < values.Length; index++)
                {
                    // Values in protected positions are encrypted, and a null there stays a
                    // database NULL.
                    insert.Parameters.AddWithValue("$p" + index,
                        // Outside ProtectedColumns every member is written
                        // exactly as its old copy stored it.
                        ProtectedColumns.Contains(index) ? Protected(values[index] as string) : values[index] ?? DBNull.Value);
                }
                insert.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT value_json FROM settings WHERE key = 'certs.hashKey'";
                var storedJson = command.ExecuteScalar() as string;
                // Without a hash key row there is nothing to convert.
                if (storedJson is not null)
                {
                    string? plainKey = null;
                    try
                    {
                        plainKey = JsonSerializer.Deserialize<string>(storedJson);
                    }
                    catch (JsonException)
                    {
                    }
                    // A plain key of the expected length becomes a protected
                    // copy; anything else becomes an explicit null rather than
                    // a deleted setting, so a damaged key is never silently
                    // replaced by a freshly generated one.
                    using var store = connection.CreateCommand();
                    store.Transaction = transaction;
                    store.CommandText = "UPDATE settings SET value_json = $value WHERE key = 'certs.hashKey'";
                    store.Parameters.AddWithValue("$value",
                        plainKey is { Length: 44 } && !ProtectedField.IsProtected(plainKey)
                            ? JsonSerializer.Serialize(ProtectedField.Protect(_protector, plainKey))
                            : "null");
                    store.ExecuteNonQuery();
                }
            }

            // The second section runs only after the copy and the key conversion have succeeded,
            // inside the same transaction.
            Run(migration[bodyAt..], transaction);
            using (var check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = "PRAGMA foreign_key_check";
                using var reader = check.ExecuteReader();
                // foreign_key_check returns one row per broken reference. Any row throws before
                // Commit, so the transaction is never committed.
                if (reader.Read())
                {
                    throw new InvalidOperationException("STORE_MIGRATION_REFERENCE_BROKEN");
                }
            }
            transaction.Commit();
        }
        finally
        {
            Run("PRAGMA foreign_keys = ON");
        }
        // Runs after the commit, since SQLite refuses VACUUM inside a transaction, and rebuilds
        // the file without free pages. A failure here propagates to Migrate and then to Open.
        Run("VACUUM");

        // Local helper bound to this connection. Statements run outside a transaction unless one
        // is passed in.
        void Run(string sql, SqliteTransaction? transaction = null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Delegates instant parsing for created_at and updated_at to RegisterRules.TryInstant.
    /// </summary>
    private static bool TryInstant(string value, out DateTimeOffset instant) => RegisterRules.TryInstant(value, out instant);

    /// <summary>
    /// Private marker thrown only by Migrate and caught only by Open, where it selects the
    /// "store.newer_schema" in-memory store.
    /// </summary>
    private sealed class StoreSchemaNewerException : Exception
    {
    }
}
