/*
 * Runs the register against a real PostgreSQL cluster reached through the superuser connection
 * string in BRAVIVO_TEST_PG. PgBootstrap runs once per test process behind a Lazy and returns a
 * connection string. FreshDatabaseAsync then creates a database named from a new Guid, migrates it
 * as superuser and hands back the app role's connection string for it. One test checks that
 * bootstrap and migration can run again, that PgCertificateRegister stores, replaces, lists and
 * deletes records and releases its leases, and that personal fields reach the server only in
 * protected form. The other moves a SQLite register with RegisterMigration, checking the failure
 * path, the step order, the journal-driven backend choice and the later cleanup of the old file.
 */
using BraviVo.Core;
using BraviVo.Persistence;
using BraviVo.Persistence.Pg;
using BraviVo.Presentation;
using Npgsql;
using Xunit;

namespace BraviVo.Tests.Persistence;

/// <summary>
/// The register on a real PostgreSQL: .ci/run starts a throwaway cluster and hands the superuser
/// connection in BRAVIVO_TEST_PG. Roles are cluster-wide and made once; each test works in a
/// database of its own, so the tests can run side by side.
/// </summary>
public sealed class PgRegisterTests : IDisposable
{
    /// <summary>
    /// The password PgBootstrap is given for the app role; the tests log in as pusula_uyg with it.
    /// </summary>
    private const string AppPassword = "uyg-deneme-parolasi";
    /// <summary>
    /// Shared across all tests in the process; Lazy's default thread-safe mode runs EnsureAsync
    /// once even when tests start side by side, and each caller awaits the same Task.
    /// </summary>
    private static readonly Lazy<Task<string>> Bootstrap = new(() => PgBootstrap.EnsureAsync(Super, AppPassword));
    private readonly string _dir = Directory.CreateTempSubdirectory("bravivo-pg-").FullName;
    private readonly TestClock _clock = new(Records.Now);
    private readonly TestProtector _protector = new("pusula");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Read on every use and fails with an explanatory message when the variable is missing.
    /// </summary>
    private static string Super => Environment.GetEnvironmentVariable("BRAVIVO_TEST_PG")
        ?? throw new InvalidOperationException(
            "BRAVIVO_TEST_PG is not set: these tests need PostgreSQL (.ci/run starts a throwaway cluster and sets it).");

    /// <summary>A new database with the register schema; returns the connection of the app role.</summary>
    private static async Task<string> FreshDatabaseAsync()
    {
        await Bootstrap.Value;
        // "t_" plus 32 hex digits (Guid format "N" has no hyphens), so the name is letters, digits
        // and an underscore and can stand unquoted in CREATE DATABASE.
        var name = "t_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(Super))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE {name}", connection);
            await create.ExecuteNonQueryAsync();
        }
        // The schema is migrated as superuser on the new database; only the returned string
        // switches to the app role.
        await using (var target = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Super) { Database = name }.ConnectionString))
        {
            await target.OpenAsync();
            await PgMigrator.MigrateAsync(target);
        }
        return new NpgsqlConnectionStringBuilder(Super) { Database = name, Username = "pusula_uyg", Password = AppPassword }.ConnectionString;
    }

    [Fact]
    public async Task Bootstrap_and_migration_run_again_safely_and_the_app_role_keeps_the_register()
    {
        var pusula = await Bootstrap.Value;
        // A second EnsureAsync returns the same connection string as the first.
        Assert.Equal(pusula, await PgBootstrap.EnsureAsync(Super, AppPassword));
        await using (var super = new NpgsqlConnection(pusula))
        {
            await super.OpenAsync();
            // This test works in the bootstrap database, which other tests may already have
            // migrated, so the check is on the resulting version, not on what was applied.
            var first = await PgMigrator.MigrateAsync(super);
            Assert.Equal(PgMigrator.Embedded().Max(m => m.Version), first.Current);
            // A second run with nothing new applies nothing.
            Assert.Empty((await PgMigrator.MigrateAsync(super)).Applied);
            // A shipped file that changed after it was applied is refused.
            var edited = PgMigrator.Embedded().Select(m => m with { Sql = m.Sql + "\n-- edited" }).ToList();
            Assert.Equal("PG_MIGRATION_DIGEST_MISMATCH",
                (await Assert.ThrowsAsync<PgMigrationException>(() => PgMigrator.MigrateAsync(super, edited))).Code);
        }

        // The lease factory adds one per lease and each Dispose takes one away; the final check
        // that it is back to 0 shows every lease the first register took was released.
        var leases = 0;
        var app = new NpgsqlConnectionStringBuilder(pusula) { Username = "pusula_uyg", Password = AppPassword }.ConnectionString;
        var register = new PgCertificateRegister(new PgConnectionSource(app, () => { leases++; return new Lease(() => leases--); }), _protector, _clock);
        // Unlike the other test, this one uses the bootstrap database rather than one from
        // FreshDatabaseAsync, so it clears the register first.
        register.DeleteAll();
        var old = Records.Make("Örnek Gıda Ltd.", new DateOnly(2026, 9, 1));
        var other = Records.Make("Deniz Lojistik", new DateOnly(2027, 1, 15));
        register.SaveRecord(old);
        register.SaveRecord(other);
        var renewed = Records.Make("Örnek Gıda Ltd.", new DateOnly(2028, 9, 1));
        // Replacing sets ReplacedBy to the new id and RenewalStep to 4 on the old row, as the
        // listing below expects.
        register.ReplaceRecord(old, renewed);
        register.AddNoticeMarks([new NoticeMark(renewed.Id, renewed.ValidUntil, 30)], Records.Now);
        register.SaveRegisterSettings(RegisterSettings.Default with { Consent = true, AutoAdd = false });

        // A second register on a plain connection source reads everything back from the server,
        // not from the first register's state.
        var again = new PgCertificateRegister(new PgConnectionSource(app), _protector, _clock);
        var listed = again.LoadRecords().OrderBy(r => r.ValidUntil).ToList();
        // Ordering by ValidUntil gives old, other, renewed; SameRecord ignores the two timestamps.
        Assert.Equal([old with { ReplacedBy = renewed.Id, RenewalStep = 4 }, other, renewed], listed, new SameRecord());
        Assert.Equal(renewed.Id, Assert.Single(again.LoadNoticeMarks()).RecordId);
        Assert.Equal((true, false), (again.LoadRegisterSettings().Consent, again.LoadRegisterSettings().AutoAdd));
        // Personal fields reach the server only in protected form.
        await using (var raw = new NpgsqlConnection(pusula))
        {
            await raw.OpenAsync();
            // Joins every row's firm name and contact e-mail into one string, so a firm name
            // stored in plain form would show up in it.
            await using var read = new NpgsqlCommand("SELECT string_agg(firm_name || coalesce(contact_email, ''), '') FROM pusula.cert_register", raw);
            Assert.DoesNotContain("Örnek", (string)(await read.ExecuteScalarAsync())!);
        }

        // Deleting the renewed record takes the chain it replaced with it.
        Assert.Equal(2, again.DeleteRecord(renewed.Id));
        Assert.Equal(other.Id, Assert.Single(again.LoadRecords()).Id);
        Assert.Equal(0, leases);
    }

    [Fact]
    public async Task The_sqlite_register_moves_once_only_after_a_verified_copy_and_the_backend_follows_the_journal()
    {
        // A database of its own, so the register starts empty and this test cannot meet another
        // test's rows.
        var app = await FreshDatabaseAsync();
        var sqlite = Path.Combine(_dir, "bravivo.db");
        var source = (SqliteAppStore)SqliteAppStore.Open(sqlite, _clock, _protector);
        var first = Records.Make("Örnek Gıda Ltd.", new DateOnly(2026, 9, 1));
        var second = Records.Make("Deniz Lojistik", new DateOnly(2027, 1, 15));
        source.SaveRecord(first);
        source.SaveRecord(second);
        source.AddNoticeMarks([new NoticeMark(first.Id, first.ValidUntil, 30)], Records.Now);
        source.SaveRegisterSettings(RegisterSettings.Default with { Consent = true });
        var journal = Path.Combine(_dir, "cekirdek", "tasima.json");
        // With the second flag false the selector asks for a component; with it true and no
        // finished move in the journal it asks for a migration.
        Assert.Equal(RegisterBackendKind.NeedsComponent, RegisterBackendSelector.Decide(false, false, RegisterMigrationJournal.Load(journal).Step));
        Assert.Equal(RegisterBackendKind.NeedsMigration, RegisterBackendSelector.Decide(false, true, RegisterMigrationJournal.Load(journal).Step));

        // A copy that does not verify is not committed: rows lost inside the transaction.
        var broken = new RegisterMigration(sqlite, Path.Combine(_dir, "yedek"), journal, new PgConnectionSource(app), _protector, _clock)
        {
            BeforeVerify = (connection, transaction) =>
                new NpgsqlCommand("DELETE FROM pusula.cert_register", connection, transaction).ExecuteNonQuery()
        };
        // BeforeVerify deletes every copied row inside the move's own transaction, so the count
        // check fails, nothing is committed, the journal still calls for a migration and the
        // target stays empty.
        var failed = broken.Run();
        Assert.Equal((false, "REGISTER_MIGRATION_VERIFY_COUNT"), (failed.Ok, failed.Code));
        Assert.Equal(RegisterBackendKind.NeedsMigration, RegisterBackendSelector.Decide(false, true, RegisterMigrationJournal.Load(journal).Step));
        var target = new PgCertificateRegister(new PgConnectionSource(app), _protector, _clock);
        Assert.Empty(target.LoadRecords());

        // AfterStep collects each step as it is reached, to check their order: BackedUp, then
        // Committed, then Done.
        var steps = new List<RegisterMigrationStep>();
        var migration = new RegisterMigration(sqlite, Path.Combine(_dir, "yedek"), journal, new PgConnectionSource(app), _protector, _clock)
        { AfterStep = steps.Add };
        var outcome = migration.Run();

        Assert.True(outcome.Ok, outcome.Code);
        Assert.Equal([RegisterMigrationStep.BackedUp, RegisterMigrationStep.Committed, RegisterMigrationStep.Done], steps);
        // Two source records, two copied and one notice mark, with the backup file written.
        Assert.Equal((2, 2, 1), (outcome.Journal.SourceRecords, outcome.Journal.CopiedRecords, outcome.Journal.NoticeMarks));
        Assert.True(File.Exists(outcome.Journal.BackupFile));
        Assert.Equal([first, second], target.LoadRecords().OrderBy(r => r.ValidUntil), new SameRecord());
        Assert.True(target.LoadRegisterSettings().Consent);
        // Once the journal records the finished move, the selector picks Postgres. With the first
        // flag true it picks Demo, even from Ready.
        Assert.Equal(RegisterBackendKind.Postgres, RegisterBackendSelector.Decide(false, true, RegisterMigrationJournal.Load(journal).Step));
        Assert.Equal(RegisterBackendKind.Demo, RegisterBackendSelector.Decide(true, false, RegisterMigrationStep.Ready));

        // A finished move is not repeated, so records edited on the server since then stay.
        target.DeleteRecord(second.Id);
        // Run succeeds again without copying, so the record deleted on the server stays deleted.
        Assert.True(migration.Run().Ok);
        Assert.Single(target.LoadRecords());
        // The old file stays for the retention time, then goes with its backups.
        Assert.Equal("LEGACY_NOT_DUE", LegacyRegisterCleanup.Run(sqlite, Path.Combine(_dir, "yedek"), journal, Records.Now.AddDays(29)).Code);
        Assert.Equal("LEGACY_DELETED", LegacyRegisterCleanup.Run(sqlite, Path.Combine(_dir, "yedek"), journal, Records.Now.AddDays(31)).Code);
        Assert.False(File.Exists(sqlite) || File.Exists(outcome.Journal.BackupFile));
    }

    private sealed class Lease(Action release) : IDisposable
    {
        /// <summary>
        /// Each Dispose calls the release action once.
        /// </summary>
        public void Dispose() => release();
    }

    /// <summary>The server keeps instants to the microsecond; the register's own fields must all match.</summary>
    private sealed class SameRecord : IEqualityComparer<RegisterRecord>
    {
        /// <summary>
        /// Both records are compared with CreatedAt and UpdatedAt reset, so only the register's own
        /// fields must match.
        /// </summary>
        public bool Equals(RegisterRecord? x, RegisterRecord? y) =>
            x! with { CreatedAt = default, UpdatedAt = default } == y! with { CreatedAt = default, UpdatedAt = default };
        /// <summary>
        /// A constant hash sends every comparison to Equals; the assertions here only call Equals.
        /// </summary>
        public int GetHashCode(RegisterRecord obj) => 0;
    }
}
