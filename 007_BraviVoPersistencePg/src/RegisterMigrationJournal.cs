/*
 * Records a register migration's progress as an indented JSON file: its current step, backup file
 * and hash, record counts and timestamps. Load falls back to a fresh journal when the file is
 * missing or deserializes to null. For any read failure except out-of-memory, that fresh journal
 * carries a diagnostic code. Save stamps UpdatedAt, then writes through a temporary file that
 * replaces the target.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Persistence.Pg;

/// <summary>Yedek doğrulama/aktarım/mühür/legacy-silme adımlarını takip eden günlük.</summary>
public sealed class RegisterMigrationJournal
{
    /// <summary>
    /// Enums are written by name, so the Step value in the file stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public RegisterMigrationStep Step { get; set; }
    public string? BackupFile { get; set; }
    public string? BackupSha256 { get; set; }
    public int SourceRecords { get; set; }
    public int CopiedRecords { get; set; }
    public int UnreadableRecords { get; set; }
    public int SkippedRecords { get; set; }
    public int NoticeMarks { get; set; }
    /// <summary>Teşhis kodu.</summary>
    public string? Code { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public DateTimeOffset? LegacyDeletedAt { get; set; }

    /// <summary>Mevcut günlüğü okur; dosya yoksa boş günlüğü döndürür.</summary>
    public static RegisterMigrationJournal Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new RegisterMigrationJournal();
            return JsonSerializer.Deserialize<RegisterMigrationJournal>(File.ReadAllText(path), Options)
                   ?? new RegisterMigrationJournal();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Günlük dosyası okunamadı; teşhis koduyla boş bir günlük döndürülür.
            return new RegisterMigrationJournal { Code = "REGISTER_MIGRATION_JOURNAL_UNREADABLE" };
        }
    }

    /// <summary>Günlüğü atomik olarak yazar (geçici dosya + değiştir).</summary>
    public void Save(string path, DateTimeOffset at)
    {
        UpdatedAt = at;
        // Dizin tam yoldan alınır; yalnız dosya adı verildiğinde de çalışır.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target, so a crash before the move leaves the
        // previous journal untouched.
        var tempPath = path + ".gecici";
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(JsonSerializer.Serialize(this, Options));
            fs.Write(bytes);
            // Forces the bytes to disk before the rename, so the journal is only replaced by fully
            // written content.
            fs.Flush(flushToDisk: true);
        }
        File.Move(tempPath, path, overwrite: true);
    }
}
