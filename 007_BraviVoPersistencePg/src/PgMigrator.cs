using System.Text.RegularExpressions;
using Npgsql;

namespace BraviVo.Persistence.Pg;

/// <summary>
/// Bundled migration files, applied in one transaction and recorded in
/// <c>pusula.sema_surumleri</c>. An applied version whose digest no longer matches is
/// refused - a shipped file is never edited. A database that has a version this program
/// does not know is reported, not downgraded.
/// <para>
/// Each file's version is recorded right after it runs, in the same transaction, so a
/// failure in any file rolls back every file and version of that run.
/// </para>
/// <para>
/// A database that does not yet have the recording table is treated as having no
/// version applied.
/// </para>
/// </summary>
public static partial class PgMigrator
{
    /// <summary>Fixed advisory-lock key, so two processes on one database do not migrate at once.</summary>
    public const long LockKey = 0x505553554C414D47; // "PUSULAMG" ASCII

    /// <summary>
    /// Only resources in this namespace with a three-digit version and a lowercase name count as
    /// migrations. Other resources are skipped.
    /// </summary>
    [GeneratedRegex("\\ABraviVo\\.Database\\.Pg\\.(?<v>[0-9]{3})_(?<n>[a-z0-9_]+)\\.sql\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ResourceName();

    /// <summary>The migration files bundled in this assembly, ordered by version.</summary>
    public static IReadOnlyList<PgMigration> Embedded()
    {
        var assembly = typeof(PgMigrator).Assembly;
        var found = new List<PgMigration>();
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            var match = ResourceName().Match(resource);
            if (!match.Success) continue;
            // The stream exists because the name came from this assembly's own resource list.
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            found.Add(new PgMigration(
                int.Parse(match.Groups["v"].Value, System.Globalization.CultureInfo.InvariantCulture),
                match.Groups["n"].Value,
                reader.ReadToEnd()));
        }
        var ordered = new List<PgMigration>();
        // The files are sorted by the parsed version number, not by resource name.
        ordered.AddRange(found.OrderBy(m => m.Version));
        return new System.Collections.ObjectModel.ReadOnlyCollection<PgMigration>(ordered);
    }

    /// <summary>
    /// Applies every migration after the ones recorded.
    /// </summary>
    /// <param name="superConnection">Opened connection that may create schema and tables.</param>
    /// <param name="migrations">Migration list; the bundled ones when omitted.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    public static async Task<PgMigrationResult> MigrateAsync(
        NpgsqlConnection superConnection,
        IReadOnlyList<PgMigration>? migrations = null,
        CancellationToken cancellationToken = default)
    {
        migrations ??= Embedded();
        // Versions must be unique, strictly increasing and start at 1, but gaps are allowed: 1, 2,
        // 4 passes, while 2, 3 or 1, 1, 2 throws.
        if (migrations.Count == 0
            || migrations.Select(m => m.Version).Distinct().Count() != migrations.Count
            || migrations.Zip(migrations.Skip(1)).Any(p => p.First.Version >= p.Second.Version)
            || migrations[0].Version != 1)
            throw new PgMigrationException("PG_MIGRATION_LIST_INVALID",
                "the migration list is empty, unordered or does not start at 1");

        // The session-level lock is taken before the transaction and waits until any other holder
        // releases it, so recorded versions are only read after a concurrent run has committed.
        await using (var @lock = new NpgsqlCommand("SELECT pg_advisory_lock(@key)", superConnection))
        {
            @lock.Parameters.AddWithValue("key", LockKey);
            await @lock.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            await using var tx = await superConnection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var applied = new Dictionary<int, string>();
            // to_regclass yields NULL for a missing table, so a fresh database reads no versions.
            // Migration 1 must create the table, because its own version row is inserted right
            // after it runs.
            await using (var has = new NpgsqlCommand(
                "SELECT to_regclass('pusula.sema_surumleri') IS NOT NULL", superConnection, tx))
            {
                if ((bool)(await has.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!)
                {
                    await using var read = new NpgsqlCommand(
                        "SELECT surum, ozet FROM pusula.sema_surumleri ORDER BY surum", superConnection, tx);
                    await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        applied[reader.GetInt32(0)] = reader.GetString(1).Trim();
                }
            }
            // Every recorded version is checked before any new file runs, so an unknown or edited
            // version stops the run with nothing applied.
            foreach (var (version, digest) in applied)
            {
                var file = migrations.FirstOrDefault(m => m.Version == version);
                if (file is null)
                    throw new PgMigrationException("PG_SCHEMA_NEWER",
                        $"the database has version {version}, which this program does not know");
                if (!string.Equals(file.Digest, digest, StringComparison.Ordinal))
                    throw new PgMigrationException("PG_MIGRATION_DIGEST_MISMATCH",
                        $"migration {version} changed after it was applied");
            }

            var newlyApplied = new List<int>();
            // Any version missing from the table runs, including one in a gap: with 1 and 3
            // recorded, 2 runs next.
            foreach (var migration in migrations.Where(m => !applied.ContainsKey(m.Version)))
            {
                try
                {
                    await using (var step = new NpgsqlCommand(migration.Sql, superConnection, tx))
                        await step.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // Reset the role so the next statement here runs with the privileges of
                    // the connecting user rather than in whatever role the file left behind.
                    await using (var reset = new NpgsqlCommand("RESET ROLE", superConnection, tx))
                        await reset.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    await using var record = new NpgsqlCommand(
                        "INSERT INTO pusula.sema_surumleri(surum, ozet) VALUES (@v, @d)", superConnection, tx);
                    record.Parameters.AddWithValue("v", migration.Version);
                    record.Parameters.AddWithValue("d", migration.Digest);
                    await record.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is translated, keeping just the SQLSTATE.
                    // Cancellation and other errors propagate as they are. Either way, disposing
                    // the uncommitted transaction discards the whole run.
                    throw new PgMigrationException("PG_MIGRATION_FAILED",
                        $"migration {migration.Version} ({migration.Name}) failed: SQLSTATE {ex.SqlState}");
                }
                // A version is added only after its SQL and its version row both succeeded.
                newlyApplied.Add(migration.Version);
            }

            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The reported current version is the last in the list, since after commit every
            // listed version is recorded.
            return new PgMigrationResult(newlyApplied, migrations[^1].Version);
        }
        finally
        {
            try
            {
                await using var unlock = new NpgsqlCommand("SELECT pg_advisory_unlock(@key)", superConnection);
                unlock.Parameters.AddWithValue("key", LockKey);
                // No cancellation token is passed, so a cancelled migration still attempts the
                // unlock.
                await unlock.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            // The advisory lock is session-level and ends with that session, so a failure
            // to release it here is not a reason to turn a completed or cancelled migration
            // into a different error.
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
            {
            }
        }
    }
}
