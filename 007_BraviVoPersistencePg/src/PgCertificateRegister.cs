/*
 * Reads and writes the certificate register, its notice marks and per-office settings in Postgres.
 * Every write goes through Write, which opens a connection, runs the work in one transaction,
 * commits, and turns constraint violations into REGISTER_CONSTRAINT. Personal text columns are
 * wrapped by Protected on the way in and opened with ProtectedField.Unprotect in LoadRecords,
 * where rows that fail to open are counted in UnreadableRecords instead of being returned. Renewal
 * chains link rows through replaced_by uuids, which LoadRecords maps back to register ids.
 * DeleteRecord, DeleteAll and ReplaceAll call Scrub after their transaction has committed.
 */
using Npgsql;
using NpgsqlTypes;
using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Persistence.Pg;

/// <summary>
/// The Postgres store behind the certificate register. Names and numbers are
/// stored encrypted with the field protector; settings are kept per office.
/// </summary>
public sealed class PgCertificateRegister(
    PgConnectionSource source, IFieldProtector protector, IClock clock
) : ICertificateRegister
{
    /// <summary>
    /// LoadRecords reads by ordinal (0 is id, 2 firm_name, 13 replaced_by, 16 to 20 the protected
    /// personal fields) and Upsert's VALUES list follows the same order, so reordering this string
    /// breaks both.
    /// </summary>
    private const string Columns = "id, legacy_id, firm_name, firm_vkn_hash, kind, provider_code, "
        + "serial_hash, holder_hash, valid_until, owner, renewal_step, source, note, replaced_by, "
        + "created_at, updated_at, holder_name, firm_vkn, holder_tckn, contact_email, contact_phone";

    /// <summary>
    /// Set by each LoadRecords call to the rows skipped because a protected field would not open or
    /// firm_name was null; rows skipped for an unknown kind or source are not counted.
    /// </summary>
    public int UnreadableRecords { get; private set; }

    public IReadOnlyList<RegisterRecord> LoadRecords()
    {
        using var connection = source.Open();
        // Rows expiring on the same day are ordered by legacy id, falling back to the uuid without
        // dashes, so the order is stable between loads.
        using var command = new NpgsqlCommand($"""
            SELECT {Columns}
            FROM pusula.cert_register
            ORDER BY valid_until, coalesce(legacy_id, replace(id::text, '-', ''))
            """, connection);
        using var reader = command.ExecuteReader();

        string? ReadNullableText(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);

        var loaded = new List<(RegisterRecord Record, Guid? ReplacedBy)>();
        // Filled before the kind and source checks, so a replaced_by that points at a row skipped
        // below still resolves to that row's id.
        var ids = new Dictionary<Guid, string>();
        var unreadable = 0;
        while (reader.Read())
        {
            var rowId = reader.GetGuid(0);
            var id = PgRegisterIds.FromRow(rowId, ReadNullableText(1));
            ids[rowId] = id;
            if (RegisterCodes.ParseKind(reader.GetString(4)) is not { } kind
                || RegisterCodes.ParseSource(reader.GetString(11)) is not { } origin)
            {
                continue; // An unknown band cannot be dated correctly; do not guess.
            }
            // Names and numbers are personal data at rest, so they travel as
            // ProtectedField envelopes. A record with an envelope that no longer
            // opens (a rotated key) is counted as unreadable and left out.
            var opened = new Dictionary<int, string?>();
            var readable = true;
            // A null column stays null, but a non-null value that Unprotect returns null for marks
            // the whole row unreadable and stops checking its other columns.
            foreach (var column in new[] { 2, 16, 17, 18, 19, 20 })
            {
                var stored = ReadNullableText(column);
                var plain = stored is null ? null : ProtectedField.Unprotect(protector, stored);
                if (stored is not null && plain is null)
                {
                    readable = false;
                    break;
                }
                opened[column] = plain;
            }
            // firm_name is required, so a null one is counted as unreadable just like a failed
            // envelope.
            if (!readable || opened[2] is null) { unreadable++; continue; }
            var record = new RegisterRecord(
                id, opened[2], ReadNullableText(3)?.Trim(), kind, ReadNullableText(5),
                ReadNullableText(6)?.Trim(), ReadNullableText(7)?.Trim(),
                reader.GetFieldValue<DateOnly>(8), ReadNullableText(9), reader.GetInt16(10), origin,
                ReadNullableText(12),
                ReplacedBy: null, RegisterRules.Millis(reader.GetFieldValue<DateTimeOffset>(14)),
                RegisterRules.Millis(reader.GetFieldValue<DateTimeOffset>(15)))
            {
                HolderName = opened[16], FirmVkn = opened[17], HolderTckn = opened[18],
                ContactEmail = opened[19], ContactPhone = opened[20]
            };
            // replaced_by is kept as a raw uuid until every row is read, because the row it names
            // can come later in the ordering.
            loaded.Add((record, reader.IsDBNull(13) ? (Guid?)null : reader.GetGuid(13)));
        }
        UnreadableRecords = unreadable;

        // Maps the stored uuid to the id FromRow produced for that row; if no loaded row had that
        // uuid, the uuid's 32-hex-digit "N" form is used instead.
        RegisterRecord ResolveReplacedBy((RegisterRecord Record, Guid? ReplacedBy) row)
        {
            if (row.ReplacedBy is not { } replaced) return row.Record;
            return row.Record with
            {
                ReplacedBy = ids.TryGetValue(replaced, out var known) ? known : replaced.ToString("N")
            };
        }
        return loaded.Select(ResolveReplacedBy).ToArray();
    }

    public void SaveRecord(RegisterRecord record) =>
        Write((connection, transaction) => Upsert(connection, transaction, record));

    public void ReplaceRecord(RegisterRecord older, RegisterRecord newer) =>
        Write((connection, transaction) =>
        {
            // The newer row is written first, in the same transaction, so it already exists when
            // the older row is pointed at it.
            Upsert(connection, transaction, newer);
            using var command = new NpgsqlCommand("""
                UPDATE pusula.cert_register
                SET replaced_by = @newer, renewal_step = @step, updated_at = @at
                WHERE id = @older
                """, connection, transaction);
            command.Parameters.AddWithValue("newer", PgRegisterIds.ToUuid(newer.Id));
            command.Parameters.AddWithValue("step", (short)4);
            command.Parameters.AddWithValue("at", RegisterRules.Millis(newer.UpdatedAt));
            command.Parameters.AddWithValue("older", PgRegisterIds.ToUuid(older.Id));
            // If the older id matches no row, this throws inside Write before Commit, so the newer
            // row's upsert is rolled back as well.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("REGISTER_RECORD_UNKNOWN");
            }
        });

    /// <summary>Deletes one holding and the older records it replaced in its renewal chain.</summary>
    public int DeleteRecord(string id)
    {
        var removed = 0;
        Write((connection, transaction) =>
        {
            // Starts at the given row and repeatedly adds rows whose replaced_by points into the
            // chain, that is, the older records; the depth limit stops after 64 steps, which also
            // ends the walk if the links ever form a loop.
            using var command = new NpgsqlCommand("""
                WITH RECURSIVE chain(id, depth) AS (
                    SELECT id, 0 FROM pusula.cert_register WHERE id = @id
                    UNION SELECT c.id, chain.depth + 1
                        FROM pusula.cert_register c JOIN chain ON c.replaced_by = chain.id
                        WHERE chain.depth < 64
                )
                DELETE FROM pusula.cert_register WHERE id IN (SELECT id FROM chain)
                """, connection, transaction);
            command.Parameters.AddWithValue("id", PgRegisterIds.ToUuid(id));
            // ExecuteNonQuery returns the number of deleted rows; it is captured here so the
            // method can return it after commit.
            removed = command.ExecuteNonQuery();
        });
        // Nothing removed means nothing to compact, so Scrub is skipped.
        if (removed > 0) Scrub();
        return removed;
    }

    public void DeleteAll()
    {
        Write((connection, transaction) => Clear(connection, transaction));
        Scrub();
    }

    public IReadOnlyList<NoticeMark> LoadNoticeMarks()
    {
        using var connection = source.Open();
        // The inner join leaves out any mark whose record no longer exists.
        using var command = new NpgsqlCommand(
            "SELECT n.record_id, r.legacy_id, n.valid_until, n.threshold "
            + "FROM pusula.cert_notices n JOIN pusula.cert_register r ON r.id = n.record_id",
            connection);
        using var reader = command.ExecuteReader();
        var marks = new List<NoticeMark>();
        while (reader.Read())
        {
            marks.Add(new NoticeMark(
                PgRegisterIds.FromRow(reader.GetGuid(0), reader.IsDBNull(1) ? null : reader.GetString(1)),
                reader.GetFieldValue<DateOnly>(2),
                reader.GetInt16(3)));
        }
        return marks;
    }

    public void AddNoticeMarks(IReadOnlyList<NoticeMark> marks, DateTimeOffset at) =>
        Write((connection, transaction) =>
        {
            // Every mark gets the same timestamp; InsertMark quietly skips marks for unknown
            // records and duplicates.
            foreach (var mark in marks) InsertMark(connection, transaction, mark, at);
        });

    public RegisterSettings LoadRegisterSettings()
    {
        using var connection = source.Open();
        using var command = new NpgsqlCommand(
            "SELECT anahtar, deger::text FROM pusula.ayar WHERE office_id = @office", connection);
        // Only rows for PgNames.LocalOffice are read; settings of other offices are ignored.
        command.Parameters.AddWithValue("office", PgNames.LocalOffice);
        using var reader = command.ExecuteReader();
        var raw = new List<(string Key, string Value)>();
        while (reader.Read())
        {
            raw.Add((reader.GetString(0), reader.GetString(1)));
        }
        return RegisterRules.DecodeSettings(raw, protector);
    }

    public void SaveRegisterSettings(RegisterSettings settings) =>
        Write((connection, transaction) => WriteSettings(connection, transaction, settings));

    public void ReplaceAll(
        IReadOnlyList<RegisterRecord> records, IReadOnlyList<NoticeMark> notices,
        RegisterSettings settings)
    {
        // Validated before the transaction opens, so a bad record throws before the wipe runs;
        // Upsert validates each record again.
        foreach (var record in records)
        {
            RegisterRules.Validate(record);
        }
        // One transaction: a failed upsert rolls the wipe back too, so a bad
        // staging file never deletes the register it was meant to replace.
        Write((connection, transaction) =>
        {
            // The wipe, the inserts and the settings all share this transaction and commit
            // together or not at all.
            Clear(connection, transaction);
            foreach (var record in records) Upsert(connection, transaction, record);
            // Imported marks all share one clock.UtcNow reading as their notified_at.
            var now = clock.UtcNow;
            foreach (var mark in notices) InsertMark(connection, transaction, mark, now);
            WriteSettings(connection, transaction, settings);
        });
        // Runs only when Write returned normally, that is, after the commit.
        Scrub();
    }

    // Constraint violations surface as REGISTER_CONSTRAINT; the transaction
    // is rolled back when it is disposed without a commit.
    private void Write(Action<NpgsqlConnection, NpgsqlTransaction> work)
    {
        // Each call opens its own connection, and every command in work must be given this
        // transaction to take part in the commit or rollback.
        using var connection = source.Open();
        using var transaction = connection.BeginTransaction();
        try
        {
            work(connection, transaction);
            transaction.Commit();
        }
        catch (PostgresException exception) when (exception.SqlState is
            PostgresErrorCodes.UniqueViolation or PostgresErrorCodes.ForeignKeyViolation
            or PostgresErrorCodes.CheckViolation or PostgresErrorCodes.NotNullViolation)
        {
            // Other Postgres errors and other exceptions pass through unchanged; in every failing
            // case the undisposed-commit rollback applies.
            throw new InvalidOperationException("REGISTER_CONSTRAINT", exception);
        }
    }

    private static void Clear(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        // Notices are deleted first because they refer to register rows by record_id.
        foreach (var sql in new[] { "DELETE FROM pusula.cert_notices", "DELETE FROM pusula.cert_register" })
        {
            using var command = new NpgsqlCommand(sql, connection, transaction);
            command.ExecuteNonQuery();
        }
    }

    private static void InsertMark(
        NpgsqlConnection connection, NpgsqlTransaction transaction, NoticeMark mark, DateTimeOffset at)
    {
        // INSERT with a SELECT guarded by EXISTS skips marks whose record is absent instead of
        // raising an error, and ON CONFLICT DO NOTHING drops marks the table already holds.
        using var command = new NpgsqlCommand("""
            INSERT INTO pusula.cert_notices (record_id, valid_until, threshold, notified_at)
            SELECT @id, @until, @threshold, @at
            WHERE EXISTS (SELECT 1 FROM pusula.cert_register WHERE id = @id)
            ON CONFLICT DO NOTHING
            """, connection, transaction);
        command.Parameters.AddWithValue("id", PgRegisterIds.ToUuid(mark.RecordId));
        command.Parameters.AddWithValue("until", mark.ValidUntil);
        // Clamped to the smallint range: a threshold of 40000 is stored as 32767, and -40000 as
        // -32768.
        command.Parameters.AddWithValue("threshold", (short)Math.Clamp(mark.Threshold, short.MinValue, short.MaxValue));
        command.Parameters.AddWithValue("at", RegisterRules.Millis(at));
        command.ExecuteNonQuery();
    }

    private void WriteSettings(NpgsqlConnection connection, NpgsqlTransaction transaction, RegisterSettings settings)
    {
        // Each encoded pair is upserted on its own; keys that EncodeSettings does not produce keep
        // whatever value the table already has.
        foreach (var (key, value) in RegisterRules.EncodeSettings(settings, protector))
        {
            using var command = new NpgsqlCommand("""
                INSERT INTO pusula.ayar (office_id, anahtar, deger)
                VALUES (@office, @key, @value)
                ON CONFLICT (office_id, anahtar) DO UPDATE SET deger = excluded.deger, updated_at = now()
                """, connection, transaction);
            command.Parameters.AddWithValue("office", PgNames.LocalOffice);
            command.Parameters.AddWithValue("key", key);
            // The value is sent typed as jsonb rather than text.
            command.Parameters.Add(new NpgsqlParameter("value", NpgsqlDbType.Jsonb) { Value = value });
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A null value becomes SQL NULL and is never wrapped, matching the null check in LoadRecords.
    /// </summary>
    private object Protected(string? plain) => plain is null ? DBNull.Value : ProtectedField.Protect(protector, plain);

    private void Upsert(NpgsqlConnection connection, NpgsqlTransaction transaction, RegisterRecord record)
    {
        // An invalid record throws here before any SQL is sent.
        RegisterRules.Validate(record);
        // On an existing id every column except id, legacy_id and created_at is overwritten, so
        // the first stored creation time and legacy id are kept.
        using var command = new NpgsqlCommand($"""
            INSERT INTO pusula.cert_register ({Columns})
            VALUES (@id, @legacy, @firm, @vkn, @kind, @provider, @serial, @holder, @until, @owner,
                    @step, @source, @note, @replaced, @created, @updated,
                    @holderName, @firmVkn, @holderTckn, @contactEmail, @contactPhone)
            ON CONFLICT (id) DO UPDATE SET firm_name = excluded.firm_name, firm_vkn_hash = excluded.firm_vkn_hash,
                kind = excluded.kind, provider_code = excluded.provider_code, serial_hash = excluded.serial_hash,
                holder_hash = excluded.holder_hash, valid_until = excluded.valid_until, owner = excluded.owner,
                renewal_step = excluded.renewal_step, source = excluded.source, note = excluded.note,
                replaced_by = excluded.replaced_by, updated_at = excluded.updated_at,
                holder_name = excluded.holder_name, firm_vkn = excluded.firm_vkn, holder_tckn = excluded.holder_tckn,
                contact_email = excluded.contact_email, contact_phone = excluded.contact_phone
            """, connection, transaction);
        command.Parameters.AddWithValue("id", PgRegisterIds.ToUuid(record.Id));
        // Nullable values carry an explicit NpgsqlDbType because a DBNull value alone gives Npgsql
        // no type to infer.
        command.Parameters.Add(new NpgsqlParameter("legacy", NpgsqlDbType.Text) { Value = ToDbValue(PgRegisterIds.Legacy(record.Id)) });
        command.Parameters.AddWithValue("firm", Protected(record.FirmName));
        command.Parameters.Add(new NpgsqlParameter("vkn", NpgsqlDbType.Char) { Value = ToDbValue(record.FirmVknHash) });
        command.Parameters.AddWithValue("kind", RegisterCodes.Kind(record.Kind));
        command.Parameters.Add(new NpgsqlParameter("provider", NpgsqlDbType.Text) { Value = ToDbValue(record.ProviderCode) });
        command.Parameters.Add(new NpgsqlParameter("serial", NpgsqlDbType.Char) { Value = ToDbValue(record.SerialHash) });
        command.Parameters.Add(new NpgsqlParameter("holder", NpgsqlDbType.Char) { Value = ToDbValue(record.HolderHash) });
        command.Parameters.AddWithValue("until", record.ValidUntil);
        command.Parameters.Add(new NpgsqlParameter("owner", NpgsqlDbType.Text) { Value = ToDbValue(record.Owner) });
        command.Parameters.AddWithValue("step", (short)record.RenewalStep);
        command.Parameters.AddWithValue("source", RegisterCodes.Source(record.Source));
        command.Parameters.Add(new NpgsqlParameter("note", NpgsqlDbType.Text) { Value = ToDbValue(record.Note) });
        command.Parameters.Add(new NpgsqlParameter("replaced", NpgsqlDbType.Uuid) { Value = record.ReplacedBy is null ? DBNull.Value : PgRegisterIds.ToUuid(record.ReplacedBy) });
        command.Parameters.AddWithValue("created", RegisterRules.Millis(record.CreatedAt));
        command.Parameters.AddWithValue("updated", RegisterRules.Millis(record.UpdatedAt));
        // These five personal fields, like firm_name above, are wrapped by Protected before they
        // are stored.
        foreach (var (name, value) in new[] {
            ("holderName", record.HolderName), ("firmVkn", record.FirmVkn),
            ("holderTckn", record.HolderTckn), ("contactEmail", record.ContactEmail),
            ("contactPhone", record.ContactPhone) })
        {
            command.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = Protected(value) });
        }
        command.ExecuteNonQuery();
    }

    // After a delete the dead tuples would linger until autovacuum, so the
    // tables are compacted in place and a checkpoint is forced. Best effort:
    // a failure here never fails the delete that triggered it.
    private void Scrub()
    {
        try
        {
            // A fresh connection with no transaction is used, because Postgres refuses to run
            // VACUUM inside a transaction block.
            using var connection = source.Open();
            foreach (var maintenance in new[]
            {
                "VACUUM (FULL) pusula.cert_register, pusula.cert_notices, pusula.ayar",
                "CHECKPOINT"
            })
            {
                // Each maintenance statement gets up to 120 seconds, since VACUUM FULL rewrites
                // the whole tables.
                using var command = new NpgsqlCommand(maintenance, connection) { CommandTimeout = 120 };
                command.ExecuteNonQuery();
            }
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Maps null to DBNull.Value so Npgsql sends SQL NULL; any other string is passed as is.
    /// </summary>
    internal static object ToDbValue(string? value) => value is null ? DBNull.Value : value;
}
