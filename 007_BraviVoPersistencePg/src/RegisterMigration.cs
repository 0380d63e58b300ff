/*
 * Moves the certificate register from a SQLite file into PostgreSQL as a resumable run of steps,
 * and saves the step reached to a journal file after each one. Run takes a read-only, checksummed
 * backup of the SQLite file and copies it to a scratch file that the app store must open cleanly.
 * The scratch copy is then read into in-memory rows; rows that fail format checks are dropped and
 * counted. The remaining rows, the notice marks and the certs settings are inserted in one
 * PostgreSQL transaction, read back and compared by count and SHA-256 digest before a marker
 * setting is written and the transaction committed. A final pass loads the register through both
 * stores, and the target is cleared if they differ. Any handled failure is saved as a Failed step
 * with a code, and the next Run starts again from a fresh backup.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using BraviVo.Persistence;
using BraviVo.Presentation;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;

namespace BraviVo.Persistence.Pg;

/// <summary>Sertifika defterini SQLite'tan PostgreSQL'e taşır. Kaynağın yedeği
/// sağlama toplamıyla sabitlenir. Hedef satırlar yeniden okunur ve kaynakla aynı
/// özetle karşılaştırılır. Sonuç tek işlemde yayımlanır.</summary>
public sealed class RegisterMigration
{
    /// <summary>
    /// Settings key of the marker written in the same transaction as the copy. HasMarker looks for
    /// it, and the settings read-back query excludes it.
    /// </summary>
    public const string MarkerKey = "certs.tasindi";

    private readonly string _sqlitePath;
    private readonly string _backupDirectory;
    private readonly string _journalPath;
    private readonly PgConnectionSource _target;
    private readonly IFieldProtector _protector;
    private readonly IClock _clock;

    /// <summary>
    /// Called with each step only after the journal holding that step has been saved.
    /// </summary>
    public Action<RegisterMigrationStep>? AfterStep { get; init; }

    /// <summary>İşlem açıkken, doğrulamadan hemen önce çalışır.</summary>
    public Action<NpgsqlConnection, NpgsqlTransaction>? BeforeVerify { get; init; }

    /// <summary>Kopya ilerlemesi: kopyalanan ve toplam kayıt sayısı.</summary>
    public Action<int, int>? RecordProgress { get; init; }

    /// <summary>
    /// Only stores its arguments; nothing on disk or in PostgreSQL is touched until Run.
    /// </summary>
    public RegisterMigration(
        string sqlitePath,
        string backupDirectory,
        string journalPath,
        PgConnectionSource target,
        IFieldProtector protector,
        IClock clock)
    {
        // Source and backup paths are made absolute; the journal path is kept as given.
        _sqlitePath = Path.GetFullPath(sqlitePath);
        _backupDirectory = Path.GetFullPath(backupDirectory);
        _journalPath = journalPath;
        _target = target;
        _protector = protector;
        _clock = clock;
    }

    /// <summary>
    /// Runs between the target commit and the journal save of Committed.
    /// </summary>
    public Action? AfterCommit { get; init; }

    /// <summary>
    /// Loads from disk on every access, so callers see the last saved state. Run reads it once and
    /// then works on that instance.
    /// </summary>
    public RegisterMigrationJournal Journal =>
        RegisterMigrationJournal.Load(_journalPath);

    /// <summary>
    /// Each save passes the injected clock's current UTC time along with the path.
    /// </summary>
    private void Save(RegisterMigrationJournal journal) =>
        journal.Save(_journalPath, _clock.UtcNow);

    /// <summary>Taşımayı günlükteki adımdan sürdürür: yedek, kopya ve doğrulama, iki
    /// depodan son karşılaştırma. Hata günlüğe Failed adımı ve koduyla yazılır.</summary>
    public RegisterMigrationResult Run()
    {
        var journal = Journal;
        // Scratch copy of the backup, rebuilt on each run and deleted both on success and on
        // handled failure.
        string work = Path.Combine(_backupDirectory, "bravivo.db.tasima");
        try
        {
            // A lost journal over a target that already holds the marker means the move was done;
            // copying again would overwrite records edited since then.
            if (journal.Step == RegisterMigrationStep.Ready && HasMarker())
                Advance(journal, RegisterMigrationStep.Done);
            // A Failed journal restarts from a new backup rather than from the step that failed,
            // so a source that changed since then is picked up.
            if (journal.Step is RegisterMigrationStep.Ready or RegisterMigrationStep.Failed)
            {
                Backup(journal);
                Advance(journal, RegisterMigrationStep.BackedUp);
            }
            // Every unfinished step rechecks the backup against the journal checksum before using
            // it, so a run resumed at Committed still needs the unchanged backup file.
            if (journal.Step != RegisterMigrationStep.Done)
            {
                if (!BackupIntact(journal)) throw new RegisterMigrationException("REGISTER_MIGRATION_BACKUP_CHANGED");
                OpenWork(journal, work);
            }
            if (journal.Step == RegisterMigrationStep.BackedUp)
            {
                // The copy empties the target in its own transaction, so a repeat after a crash
                // between commit and journal save is safe.
                CopyVerifyCommit(journal.BackupFile is null ? Source.Empty : ReadSource(work), journal);
                AfterCommit?.Invoke();
                Advance(journal, RegisterMigrationStep.Committed);
            }
            if (journal.Step == RegisterMigrationStep.Committed)
            {
                // If this final comparison finds any difference, the target is emptied, marker
                // included, so the next run copies again from scratch.
                if (CheckRegisters(work, journal) is { } code)
                {
                    ClearTarget();
                    throw new RegisterMigrationException(code);
                }
                journal.DoneAt = _clock.UtcNow;
                Advance(journal, RegisterMigrationStep.Done);
            }
            DeleteWork(work);
            // A journal already at Done passes every branch untouched and is reported as migrated
            // again.
            return new RegisterMigrationResult(true, "REGISTER_MIGRATED", journal);
        }
        catch (Exception ex) when (ex is RegisterMigrationException or NpgsqlException or SqliteException
                                       or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            DeleteWork(work);
            journal.Step = RegisterMigrationStep.Failed;
            journal.Code = ex is RegisterMigrationException failure ? failure.Code : "REGISTER_MIGRATION_FAILED";
            Save(journal);
            return new RegisterMigrationResult(false, journal.Code, journal);
        }
    }

    /// <summary>
    /// Clears any earlier failure code and saves before notifying, so AfterStep only ever sees a
    /// step that is already on disk.
    /// </summary>
    private void Advance(RegisterMigrationJournal journal, RegisterMigrationStep step)
    {
        journal.Step = step;
        journal.Code = null;
        Save(journal);
        AfterStep?.Invoke(step);
    }

    /// <summary>Yedeğin çalışma kopyası mağaza üzerinden bir kez açılır; eski şema güncellenir,
    /// kişisel alanlar korunur.</summary>
    private void OpenWork(RegisterMigrationJournal journal, string work)
    {
        // Leftover scratch files and their SQLite sidecars are removed first, so File.Copy does
        // not meet an existing file.
        DeleteWork(work);
        if (journal.BackupFile is null) return;
        File.Copy(journal.BackupFile, work);
        // Backup leaves the backup read-only; the attribute is cleared on the copy so the store
        // can write to it.
        File.SetAttributes(work, FileAttributes.Normal);
        // A damaged copy would be rebuilt empty by the store; that must not pass as an empty register.
        if (SqliteAppStore.Open(work, _clock, _protector) is not SqliteAppStore { Status: "store.ok" })
            throw new RegisterMigrationException("REGISTER_MIGRATION_SOURCE_UNREADABLE");
    }

    /// <summary>Yedek dosyası yerindeyse ve sağlama toplamı günlüktekiyle
    /// aynıysa yedek sağlam sayılır.</summary>
    private bool BackupIntact(RegisterMigrationJournal journal)
    {
        // A recorded backup counts as intact only if it still exists and rehashes to the stored
        // value.
        if (journal.BackupFile is not null)
            return File.Exists(journal.BackupFile) &&
                   journal.BackupSha256 == Sha256(journal.BackupFile);

        // Kaynak hiç yoksa yedek de gerekmez.
        return !File.Exists(_sqlitePath);
    }

    private void Backup(RegisterMigrationJournal journal)
    {
        if (!File.Exists(_sqlitePath))
        {
            // Kaynak yok; yedek alınmaz.
            journal.BackupFile = null;
            journal.BackupSha256 = null;
            return;
        }

        Directory.CreateDirectory(_backupDirectory);
        // The name carries a second-resolution UTC stamp in yyyyMMddHHmmss form.
        string file = Path.Combine(_backupDirectory,
            "bravivo.db.pg-oncesi-" + _clock.UtcNow.ToString("yyyyMMddHHmmss",
                CultureInfo.InvariantCulture));
        // The backup is written under a temporary name and moved only once complete, so an
        // interrupted copy never sits under the final name.
        string temp = file + ".gecici";
        if (File.Exists(temp)) File.Delete(temp);

        // Yedek SQLite yedekleme arayüzüyle alınır; WAL'daki değişiklikler
        // de yedeğe girer.
        var source = new SqliteConnectionStringBuilder
        {
            DataSource = _sqlitePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        // Read-only mode leaves the source file unchanged while it is copied.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(source.ToString()))
        {
            var written = new SqliteConnectionStringBuilder
            {
                DataSource = temp,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            using var destination = new Microsoft.Data.Sqlite.SqliteConnection(written.ToString());
            connection.Open();
            destination.Open();
            connection.BackupDatabase(destination);
        }
        // The connections above are already disposed at this point; pools are cleared before the
        // file is moved.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // An earlier backup from the same second is read-only, so its attribute is cleared before
        // it is deleted.
        if (File.Exists(file))
        {
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
        File.Move(temp, file);
        // Made read-only, then hashed; BackupIntact later compares against this hash.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        journal.BackupFile = file;
        journal.BackupSha256 = Sha256(file);
    }

    /// <summary>
    /// Records hold 21 values in Columns order and notices hold 4. Skipped counts rows dropped by
    /// the format checks, and Unreadable counts kept rows with a field that could not be
    /// unprotected.
    /// </summary>
    private sealed record Source(
        IReadOnlyList<object[]> Records,
        IReadOnlyList<object[]> Notices,
        IReadOnlyList<(string Key, string Json)> Settings,
        int Skipped,
        int Unreadable)
    {
        public static Source Empty { get; } = new(
            Array.Empty<object[]>(), Array.Empty<object[]>(),
            Array.Empty<(string, string)>(), 0, 0);
    }

    private Source ReadSource(string work)
    {
        // Reads the scratch copy rather than the live source, so all reads see the backed-up
        // state.
        using var source = new Microsoft.Data.Sqlite.SqliteConnection(
            "Data Source=" + work + ";Mode=ReadOnly;Pooling=False");
        source.Open();

        var records = new List<object[]>();
        int corrupt = 0, unreadable = 0;
        using (var command = source.CreateCommand())
        {
            command.CommandText = "SELECT " + SourceColumns + " FROM cert_register";
            using var reader = command.ExecuteReader();

            // Any non-null value as invariant-culture text, so numeric and text columns are tested
            // the same way.
            string? ReadText(int i) =>
                reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);

            while (reader.Read())
            {
                // Biçim denetiminden geçmeyen satır atlanır ve sayılır.
                string? id = ReadText(0), kindText = ReadText(3), sourceText = ReadText(10),
                    until = ReadText(7), received = ReadText(13), save = ReadText(14);
                // Indexes follow SourceColumns. The id must be 1 to 64 characters; kind and source
                // must parse; valid_until must be yyyy-MM-dd; created_at and updated_at must be
                // instants; protected columns must be null or in protected form; firm_name must be
                // present; the three hash columns must be null or digests; renewal_step must be 0
                // to 4.
                bool wellKept = id is { Length: > 0 and <= 64 } &&
                    RegisterCodes.ParseKind(kindText ?? "") is not null &&
                    RegisterCodes.ParseSource(sourceText ?? "") is not null &&
                    DateOnly.TryParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _) &&
                    RegisterRules.TryInstant(received ?? "", out _) &&
                    RegisterRules.TryInstant(save ?? "", out _) &&
                    ProtectedSource.All(i => ReadText(i) is null || ProtectedField.IsProtected(ReadText(i)!)) &&
                    ReadText(1) is not null &&
                    new[] { 2, 5, 6 }.All(i => ReadText(i) is null || RegisterHash.IsDigest(ReadText(i)!)) &&
                    reader.GetInt64(9) is >= 0 and <= 4;
                // Dropped rows are counted as Skipped and never reach the target.
                if (!wellKept)
                {
                    corrupt++;
                    continue;
                }

                // Korumalı alanı çözülemeyen satır okunamaz sayılır.
                if (ProtectedSource.Any(i => ReadText(i) is not null &&
                        ProtectedField.Unprotect(_protector, ReadText(i)!) is null))
                    unreadable++;

                // These inputs already passed the same parses above, so these calls only extract
                // the values.
                DateOnly.TryParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateOnly validUntil);
                RegisterRules.TryInstant(received, out var receivedAt);
                RegisterRules.TryInstant(save, out var updatedAt);
                // Target order matches Columns: a UUID from the old id, the legacy id, then the
                // source columns shifted by one. For example, source index 7 (valid_until) becomes
                // target index 8 as a DateOnly, and source index 9 (renewal_step) becomes a short
                // at target index 10.
                records.Add(new object[]
                {
                    (object)PgRegisterIds.ToUuid(id!),
                    (object)PgRegisterIds.Legacy(id!)!,
                    (object)ReadText(1)!,
                    (object?)ReadText(2)!,
                    (object)kindText!,
                    (object?)ReadText(4),
                    (object?)ReadText(5),
                    (object?)ReadText(6),
                    (object)validUntil,
                    (object?)ReadText(8),
                    (object)(short)reader.GetInt64(9),
                    (object)sourceText!,
                    (object)ReadText(11)!,
                    (object?)(ReadText(12) is { } replaced ? (object)PgRegisterIds.ToUuid(replaced) : null),
                    (object)receivedAt,
                    (object)updatedAt,
                    (object?)ReadText(15),
                    (object?)ReadText(16),
                    (object?)ReadText(17),
                    (object?)ReadText(18),
                    (object?)ReadText(19)
                });
            }
        }

        // Taşınmayan bir kayda işaret eden replaced_by bağı kaldırılır.
        var identities = records.Select(r => (Guid)r[0]).ToHashSet();
        foreach (var row in records)
        {
            // Example: if A names B in replaced_by but B was dropped as malformed, A is copied
            // with a null link.
            if (row[13] is Guid replaced && !identities.Contains(replaced)) row[13] = null;
        }

        var notices = new List<object[]>();
        using (var command = source.CreateCommand())
        {
            command.CommandText = "SELECT record_id, valid_until, threshold, notified_at FROM cert_notices";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Kaydı taşınmamış, tarihi okunamayan ya da eşiği aralık dışında
                // kalan bildirim işareti atlanır.
                Guid record = PgRegisterIds.ToUuid(reader.GetString(0));
                DateOnly until = default;
                bool bad = !identities.Contains(record) ||
                    !DateOnly.TryParseExact(reader.GetString(1), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out until) ||
                    reader.GetInt64(2) is < -1 or > 365;
                // A notified_at that is not an instant also drops the mark. No count is kept for
                // dropped notices.
                if (!bad && RegisterRules.TryInstant(reader.GetString(3), out var notifiedAt))
                    notices.Add(new object[] { (object)record, until, (short)reader.GetInt64(2), notifiedAt });
            }
        }

        var settings = new List<(string, string)>();
        using (var command = source.CreateCommand())
        {
            command.CommandText =
                "SELECT key, value_json FROM settings WHERE key LIKE 'certs.%' ORDER BY key";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Only keys listed in RegisterRules.SettingKeys whose value parses as JSON are
                // carried over.
                if (RegisterRules.SettingKeys.Contains(reader.GetString(0)) &&
                    IsJson(reader.GetString(1)))
                    settings.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        return new Source(records, notices, settings, corrupt, unreadable);
    }

    /// <remarks>Kopya, doğrulama ve taşındı imi aynı hedef işlemde yapılır;
    /// doğrulama tutmazsa işlem onaylanmaz.</remarks>
    private void CopyVerifyCommit(
        Source source, RegisterMigrationJournal journal)
    {
        // Clearing all three tables inside the transaction lets a repeated copy start from
        // nothing, and a rollback keeps the previous contents.
        using var connection = _target.Open();
        using var transaction = connection.BeginTransaction();
        Clear(connection, transaction);

        int copied = 0;
        // Progress is reported at 0, then every 25 rows, then at the last row. For 60 records that
        // gives (0,60), (25,60), (50,60), (60,60); with no records only (0,0).
        RecordProgress?.Invoke(0, source.Records.Count);
        foreach (var row in source.Records)
        {
            // A fresh command per row, with placeholders @p0 to @p20 matching Columns.
            using var command = new NpgsqlCommand(
                $"INSERT INTO pusula.cert_register({Columns}) VALUES " +
                $"({string.Join(", ", Enumerable.Range(0, row.Length).Select(i => "@p" + i))})",
                connection, transaction);
            for (int i = 0; i < row.Length; i++)
                command.Parameters.Add(Parameter("p" + i, i, row[i]));
            command.ExecuteNonQuery();
            copied++;
            if (copied % 25 == 0 || copied == source.Records.Count)
                RecordProgress?.Invoke(copied, source.Records.Count);
        }

        foreach (var row in source.Notices)
        {
            using var command = new NpgsqlCommand(
                "INSERT INTO pusula.cert_notices(record_id, valid_until, threshold, notified_at) " +
                "VALUES (@r, @u, @t, @a)", connection, transaction);
            command.Parameters.AddWithValue("r", row[0]);
            command.Parameters.AddWithValue("u", row[1]);
            command.Parameters.AddWithValue("t", row[2]);
            command.Parameters.AddWithValue("a", row[3]);
            command.ExecuteNonQuery();
        }

        foreach (var (key, json) in source.Settings)
            WriteSetting(connection, transaction, key, json);

        // Runs on the same connection and transaction, so anything it writes is included in what
        // is verified and committed.
        BeforeVerify?.Invoke(connection, transaction);

        // The ORDER BY clauses here set the sort order the source side must reproduce before its
        // digest is computed.
        var (onRecords, onRecordDigest) = TargetDigest(connection, transaction,
            $"SELECT {Columns} FROM pusula.cert_register ORDER BY id");
        var (onNotices, onNoticeDigest) = TargetDigest(connection, transaction,
            "SELECT record_id, valid_until, threshold, notified_at FROM pusula.cert_notices " +
            "ORDER BY record_id, valid_until, threshold");
        var (onSettings, onSettingsDigest) = TargetDigest(connection, transaction,
            "SELECT anahtar, deger::text FROM pusula.ayar " +
            $"WHERE anahtar <> '{MarkerKey}' ORDER BY anahtar");

        // Checked before the digests, so a wrong row count gets its own code.
        if (onRecords != source.Records.Count || onNotices != source.Notices.Count || onSettings != source.Settings.Count)
            throw new RegisterMigrationException("REGISTER_MIGRATION_VERIFY_COUNT");
        // GuidOrder sorts by the lowercase 32-digit hex text, which is the byte order PostgreSQL
        // uses for ORDER BY on uuid. Notices are sorted by the same three keys as the target
        // query.
        if (onRecordDigest != Digest(source.Records.OrderBy(r => (Guid)r[0], GuidOrder.Instance)) ||
            onNoticeDigest != Digest(source.Notices.OrderBy(r => (Guid)r[0], GuidOrder.Instance)
                .ThenBy(r => (DateOnly)r[1]).ThenBy(r => (short)r[2])) ||
            onSettingsDigest != Digest(source.Settings
                .OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => new object[] { s.Key, s.Json })))
        {
            throw new RegisterMigrationException("REGISTER_MIGRATION_VERIFY_DIGEST");
        }

        // The marker records the backup checksum, the verified record count and the time of the
        // move.
        var marker = JsonSerializer.Serialize(new
        {
            copya = journal.BackupSha256,
            sayac = onRecords,
            tarih = RegisterRules.Iso(_clock.UtcNow)
        });
        WriteSetting(connection, transaction, MarkerKey, marker);

        // Nothing is visible in the target until this commit. Any throw above disposes the
        // transaction uncommitted.
        transaction.Commit();

        // Held only in memory until Run's Advance saves it. For example, 100 source rows with 3
        // failing the format checks give SourceRecords 100, CopiedRecords 97 and SkippedRecords 3.
        journal.SourceRecords = source.Records.Count + source.Skipped;
        journal.CopiedRecords = onRecords;
        journal.SkippedRecords = source.Skipped;
        journal.UnreadableRecords = source.Unreadable;
        journal.NoticeMarks = onNotices;
    }

    /// <remarks>Taşınan defteri iki depodan da okuyup karşılaştırır; ilk farkın
    /// kodunu, her şey eşitse null döner.</remarks>
    private string? CheckRegisters(string work, RegisterMigrationJournal journal)
    {
        var source = (SqliteAppStore)SqliteAppStore.Open(work, _clock, _protector);
        var target = new PgCertificateRegister(_target, _protector, _clock);
        var lefts = source.LoadRecords();
        var rights = target.LoadRecords();
        // Both sides are sorted by Id with ordinal comparison, so load order does not matter. A
        // count difference fails before elements are compared.
        if (lefts.Count != rights.Count ||
            !lefts.OrderBy(r => r.Id, StringComparer.Ordinal)
                .SequenceEqual(rights.OrderBy(r => r.Id, StringComparer.Ordinal)))
        {
            return "REGISTER_MIGRATION_VERIFY_RECORDS";
        }
        // The source store, the target store and the journal count from the copy must all agree.
        if (source.UnreadableRecords != target.UnreadableRecords ||
            target.UnreadableRecords != journal.UnreadableRecords)
            return "REGISTER_MIGRATION_VERIFY_UNREADABLE";

        var ln = source.LoadNoticeMarks().OrderBy(m => m.RecordId, StringComparer.Ordinal)
            .ThenBy(m => m.ValidUntil).ThenBy(m => m.Threshold).ToArray();
        var rn = target.LoadNoticeMarks().OrderBy(m => m.RecordId, StringComparer.Ordinal)
            .ThenBy(m => m.ValidUntil).ThenBy(m => m.Threshold).ToArray();
        if (!ln.SequenceEqual(rn)) return "REGISTER_MIGRATION_VERIFY_NOTICES";

        var lset = source.LoadRegisterSettings();
        var rset = target.LoadRegisterSettings();
        // A hash key mismatch gets its own code, ahead of the other settings.
        if (lset.HashKey != rset.HashKey)
            return "REGISTER_MIGRATION_VERIFY_KEY";
        if (lset.Consent != rset.Consent || lset.ConsentNotice != rset.ConsentNotice ||
            lset.AutoAdd != rset.AutoAdd || lset.LastCheck != rset.LastCheck ||
            lset.LastCheckDay != rset.LastCheckDay ||
            lset.Thresholds.NoticeDaysText != rset.Thresholds.NoticeDaysText ||
            lset.Thresholds.UrgentDays != rset.Thresholds.UrgentDays ||
            lset.Thresholds.ApproachingDays != rset.Thresholds.ApproachingDays ||
            !lset.Declined.SequenceEqual(rset.Declined))
        {
            return "REGISTER_MIGRATION_VERIFY_SETTINGS";
        }
        return null;
    }

    private bool HasMarker()
    {
        // Only a marker stored for the local office counts.
        using var connection = _target.Open();
        using var command = new NpgsqlCommand(
            "SELECT 1 FROM pusula.ayar WHERE office_id = @o AND anahtar = @k",
            connection);
        command.Parameters.AddWithValue("o", PgNames.LocalOffice);
        command.Parameters.AddWithValue("k", MarkerKey);
        return command.ExecuteScalar() is not null;
    }

    private void ClearTarget()
    {
        // Runs in its own transaction because the copy's transaction is already committed when the
        // final comparison fails.
        using var connection = _target.Open();
        using var transaction = connection.BeginTransaction();
        Clear(connection, transaction);
        transaction.Commit();
    }

    private static void Clear(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        // Notices go first, then the register, then every settings row. No office filter is
        // applied, so the marker goes too.
        foreach (var sql in new[]
        {
            "DELETE FROM pusula.cert_notices",
            "DELETE FROM pusula.cert_register",
            "DELETE FROM pusula.ayar"
        })
        {
            using var command = new NpgsqlCommand(sql, connection, transaction);
            command.ExecuteNonQuery();
        }
    }

    private static void WriteSetting(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string json)
    {
        // An upsert on (office_id, key), so writing an existing key replaces its value.
        using var command = new NpgsqlCommand(
            "INSERT INTO pusula.ayar(office_id, anahtar, deger) " +
            "VALUES (@o, @k, @v) ON CONFLICT (office_id, anahtar) " +
            "DO UPDATE SET deger = excluded.deger",
            connection, transaction);
        command.Parameters.AddWithValue("o", PgNames.LocalOffice);
        command.Parameters.AddWithValue("k", key);
        // Bound as jsonb, so the server parses the text; the value is read back later as
        // deger::text.
        command.Parameters.Add(new NpgsqlParameter("v", NpgsqlDbType.Jsonb) { Value = json });
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// 21 target columns. Their order matches the rows built in ReadSource and the index cases in
    /// Parameter.
    /// </summary>
    private const string Columns =
        "id, legacy_id, firm_name, firm_vkn_hash, kind, provider_code, serial_hash, " +
        "holder_hash, valid_until, owner, renewal_step, source, note, replaced_by, " +
        "created_at, updated_at, holder_name, firm_vkn, holder_tckn, contact_email, " +
        "contact_phone";

    /// <summary>
    /// 20 source columns without legacy_id; ReadSource reads them by these positions.
    /// </summary>
    private const string SourceColumns =
        "id, firm_name, firm_vkn_hash, kind, provider_code, serial_hash, " +
        "holder_hash, valid_until, owner, renewal_step, source, note, replaced_by, " +
        "created_at, updated_at, holder_name, firm_vkn, holder_tckn, contact_email, " +
        "contact_phone";

    /// <summary>
    /// Positions in SourceColumns of firm_name, holder_name, firm_vkn, holder_tckn, contact_email
    /// and contact_phone.
    /// </summary>
    private static readonly int[] ProtectedSource = { 1, 15, 16, 17, 18, 19 };

    /// <remarks>Değerler hedef sütuna tipli bağlanır.</remarks>
    private static NpgsqlParameter Parameter(string name, int index, object? value) => index switch
    {
        0 or 13 => new NpgsqlParameter(name, NpgsqlDbType.Uuid) { Value = value ?? DBNull.Value },
        3 or 6 or 7 => new NpgsqlParameter(name, NpgsqlDbType.Char) { Value = value ?? DBNull.Value },
        8 => new NpgsqlParameter(name, NpgsqlDbType.Date) { Value = value! },
        10 => new NpgsqlParameter(name, NpgsqlDbType.Smallint) { Value = value! },
        14 or 15 => new NpgsqlParameter(name, NpgsqlDbType.TimestampTz) { Value = value! },
        _ => new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = value ?? DBNull.Value }
    };

    /// <remarks>Sayım ve özet, açık işlem içindeki aynı okumadan alınır.</remarks>
    private static (int Count, string Digest) TargetDigest(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string sql)
    {
        using var command = new NpgsqlCommand(sql, connection, transaction);
        using var reader = command.ExecuteReader(CommandBehavior.Default);
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                // Values are normalised to the same .NET types the source rows carry: DateOnly for
                // date, DateTimeOffset for timestamptz, and char values with trailing pad spaces
                // trimmed. A database null becomes null, which Canonical renders as ␀.
                row[i] = reader.IsDBNull(i) ? null! : reader.GetDataTypeName(i) switch
                {
                    "date" => reader.GetFieldValue<DateOnly>(i),
                    "timestamp with time zone" => reader.GetFieldValue<DateTimeOffset>(i),
                    "character" => reader.GetString(i).TrimEnd(),
                    _ => reader.GetValue(i)
                };
            }
            rows.Add(row);
        }
        return (rows.Count, Digest(rows));
    }

    private static string Digest(IEnumerable<object[]> rows)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var row in rows)
        {
            var text = string.Join("\u001F", row.Select(Canonical)) + "\u001E";
            hash.AppendData(Encoding.UTF8.GetBytes(text));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Turns each value into one text form shared by both sides. Guids become 32-digit hex, dates
    /// become yyyy-MM-dd, instants go through RegisterRules.Iso, and integers use the invariant
    /// culture. A string that starts like JSON and parses is re-serialized compactly, so spacing
    /// differences from jsonb text vanish.
    /// </summary>
    private static string Canonical(object? value) => value switch
    {
        null => "␀",
        Guid guid => guid.ToString("N"),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset instant => RegisterRules.Iso(instant),
        DateTime time => RegisterRules.Iso(new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc))),
        short or int or long => Convert.ToString(value, CultureInfo.InvariantCulture)!,
        string text when text.Length > 0 && (text[0] is '"' or '[' or '{' || text is "true" or "false" or "null"
                                             || char.IsDigit(text[0]) || text[0] is '-')
                         && IsJson(text) =>
            JsonSerializer.Serialize(JsonDocument.Parse(text).RootElement),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)!
    };

    private static bool IsJson(string text)
    {
        // Only JsonException counts as "not JSON"; other exceptions propagate.
        try { using var _ = JsonDocument.Parse(text); return true; }
        catch (JsonException) { return false; }
    }

    private static string Sha256(string file)
    {
        // Opened with shared read access only, so writers are refused while the hash is computed.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void DeleteWork(string work)
    {
        // Also removes SQLite's journal, WAL and shared-memory sidecars. Delete errors are
        // swallowed so cleanup never replaces the run's outcome.
        foreach (var path in new[] { work, work + "-journal", work + "-wal", work + "-shm" })
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed class GuidOrder : IComparer<Guid>
    {
        public static GuidOrder Instance { get; } = new();
        /// <summary>
        /// Compares the lowercase hex text ordinally, where digits sort before a to f.
        /// </summary>
        public int Compare(Guid x, Guid y) => string.CompareOrdinal(x.ToString("N"), y.ToString("N"));
    }
}
