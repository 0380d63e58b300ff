/*
 * Deletes the old SQLite register files once the migration journal shows the move is finished and
 * a 30-day retention period has passed. Run reads the journal, checks the step, the deletion stamp
 * and the due time in that order, and returns the first code that applies. Only after every delete
 * succeeds does it stamp and save the journal. DueAt repeats the due-time rule for display, and
 * DescribeDue formats it.
 */
using System;
using System.IO;

namespace BraviVo.Persistence.Pg;

public sealed record LegacyCleanupResult(bool Deleted, string Code);

/// <summary>
/// Önceki sürümden kalan SQLite dosyalarını temizler.
/// </summary>
public static class LegacyRegisterCleanup
{
    public const int RetentionDays = 30;

    public static LegacyCleanupResult Run(string sqlitePath, string backupDirectory,
        string journalPath, DateTimeOffset now)
    {
        var journal = RegisterMigrationJournal.Load(journalPath);
        if (journal.Step != RegisterMigrationStep.Done)
            return new LegacyCleanupResult(false, "LEGACY_NOT_MOVED");
        if (journal.LegacyDeletedAt != null)
            return new LegacyCleanupResult(false, "LEGACY_ALREADY_DELETED");

        // If the journal has no DoneAt, UpdatedAt is used instead. If both are null the cleanup is
        // never due. With DoneAt on day 0, deletion happens only from day 30 on.
        var doneAt = journal.DoneAt ?? journal.UpdatedAt;
        if (doneAt == null || now < doneAt.Value.AddDays(RetentionDays))
            return new LegacyCleanupResult(false, "LEGACY_NOT_DUE");

        try
        {
            // Ana SQLite ile sidecar'ları birlikte sil (planlanmış temizlik).
            var core = Path.GetFullPath(sqlitePath);
            // Deletes the main file together with its -wal and -shm companions. DeleteFile skips
            // any that are absent, so missing sidecars are not an error.
            foreach (var f in new[] { core, core + "-wal", core + "-shm" })
                DeleteFile(f);

            var dir = Path.GetDirectoryName(core)!;
            if (Directory.Exists(dir))
                foreach (var f in Directory.EnumerateFiles(dir, Path.GetFileName(core) + ".corrupt-*"))
                    DeleteFile(f);

            // PostgreSQL'e geçiş öncesi alınan yedek kopyalar.
            var backupDir = Path.GetFullPath(backupDirectory);
            if (Directory.Exists(backupDir))
                foreach (var f in Directory.EnumerateFiles(backupDir, "bravivo.db.pg-oncesi-*"))
                    DeleteFile(f);

            // The journal is stamped only after all deletes succeed. If a delete fails with an IO
            // or access error, the journal stays unchanged and a later run tries again. Other
            // exception types propagate to the caller.
            journal.LegacyDeletedAt = now;
            journal.Save(journalPath, now);
            return new LegacyCleanupResult(true, "LEGACY_DELETED");
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            return new LegacyCleanupResult(false, "LEGACY_DELETE_FAILED");
        }
    }

    private static void DeleteFile(string path)
    {
        if (!File.Exists(path)) return;
        // Clearing a read-only attribute first keeps File.Delete from refusing the file.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    /// <summary>
    /// Uses the same due-time rule as Run but ignores LegacyDeletedAt, so it still returns a date
    /// after deletion.
    /// </summary>
    public static DateTimeOffset? DueAt(string journalPath)
    {
        var j = RegisterMigrationJournal.Load(journalPath);
        if (j.Step != RegisterMigrationStep.Done) return null;
        var doneAt = j.DoneAt ?? j.UpdatedAt;
        return doneAt?.AddDays(RetentionDays);
    }

    /// <summary>
    /// Day.month.year of the UTC date, using the invariant culture.
    /// </summary>
    public static string DescribeDue(DateTimeOffset due) =>
        due.UtcDateTime.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
