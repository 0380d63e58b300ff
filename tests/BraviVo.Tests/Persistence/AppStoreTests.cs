/*
 * Provides the shared test helpers and checks the two local stores. TestClock gives a settable
 * time, TestProtector stands in for DPAPI, and Records builds register rows; MigrationEngineTests
 * also uses all three. The CoreFileStore tests write settings and history, reopen the folder, and
 * check what survives, what falls back to a default and what is masked. Another test imports an
 * old SqliteAppStore file once. The SqliteAppStore test checks on the raw file bytes that a firm
 * name never appears in plain form, and that a store opened under another purpose counts the rows
 * it cannot read.
 */
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;
using BraviVo.Persistence;
using BraviVo.Presentation;
using Xunit;

namespace BraviVo.Tests.Persistence;

public sealed class TestClock(DateTimeOffset now) : IClock
{
    /// <summary>
    /// Settable, so a test can jump forward in time between calls.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = now;
}

/// <summary>Stands in for DPAPI: a blob only opens under the purpose it was made with.</summary>
public sealed class TestProtector(string purpose) : IFieldProtector
{
    /// <summary>
    /// Protect prepends the UTF-8 bytes of the purpose plus ":"; Unprotect strips that prefix or
    /// throws. For example, under "pusula" the bytes [1, 2] become the bytes of "pusula:" followed
    /// by 1, 2, while a store opened with "baska" sees a different prefix and gets a
    /// CryptographicException.
    /// </summary>
    private readonly byte[] _tag = Encoding.UTF8.GetBytes(purpose + ":");
    public byte[] Protect(byte[] plain) => [.. _tag, .. plain];
    public byte[] Unprotect(byte[] blob) =>
        blob.AsSpan().StartsWith(_tag) ? blob[_tag.Length..] : throw new CryptographicException("wrong purpose");
}

public static class Records
{
    /// <summary>
    /// One fixed instant serves as the clock start and as every record's CreatedAt and UpdatedAt,
    /// so results do not depend on when the tests run.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call draws a new id from RegisterRecord.NewId, so two records with the same firm are
    /// still distinct rows. HolderName and ContactEmail are filled so the personal-field checks
    /// have text to look for.
    /// </summary>
    public static RegisterRecord Make(string firm, DateOnly until, string? replacedBy = null) =>
        new(RegisterRecord.NewId(), firm, null!, RegisterKind.Nes, "kamusm", null!, null!, until, null!, 0,
            RegisterSource.Manual, null, replacedBy, Now, Now)
        { HolderName = "Ayşe Yılmaz", ContactEmail = "ayse@ornek.example" };
}

public sealed class AppStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bravivo-store-").FullName;
    private readonly TestClock _clock = new(Records.Now);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void The_file_store_keeps_settings_and_history_across_a_reopen_and_masks_personal_text()
    {
        var folder = Path.Combine(_dir, "cekirdek");
        var store = CoreFileStore.Open(folder, _clock);
        Assert.Equal("store.ok", store.Status);
        // One favorite is well formed and one is not; after the reopen only "hesap:kdv" is left.
        store.SaveSettings(AppSettings.Default with { RetentionDays = 90, KeepRunningInTray = false, Favorites = ["hesap:kdv", "bozuk anahtar"] });
        // The event text carries an e-mail address, which must be masked both in what LoadEvents
        // returns and in gecmis.jsonl on disk.
        store.AppendEvent(new HistoryEvent(Records.Now, "SCAN_DONE", "Tarama bitti; yanıt ali@ornek.example adresine", EventKind.Scan, false));

        var reopened = CoreFileStore.Open(folder, _clock);
        var settings = reopened.LoadSettings();
        Assert.Equal((90, false, "hesap:kdv"), (settings.RetentionDays, settings.KeepRunningInTray, Assert.Single(settings.Favorites!)));
        var saved = Assert.Single(reopened.LoadEvents());
        Assert.Equal(("SCAN_DONE", EventKind.Scan), (saved.Code, saved.Kind));
        Assert.DoesNotContain("ali@ornek.example", saved.Text);
        Assert.DoesNotContain("ali@ornek.example", File.ReadAllText(Path.Combine(folder, "gecmis.jsonl")));
    }

    [Fact]
    public void A_stored_value_that_is_not_a_number_keeps_its_default_and_the_rest_of_the_file()
    {
        var folder = Path.Combine(_dir, "cekirdek");
        CoreFileStore.Open(folder, _clock).SaveSettings(AppSettings.Default with { RetentionDays = 90, ScanOnStartup = false });
        var path = Path.Combine(folder, CoreFileStore.SettingsFileName);
        var file = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
        // Stores retentionDays as the JSON string "90" instead of a number, and gives the catalog
        // entry a string sequence. The reopened store still reports store.ok, falls back to the
        // default RetentionDays, and keeps ScanOnStartup false.
        file["degerler"]!["history.retentionDays"] = "90";
        file["kataloglar"]!["packages"] = new System.Text.Json.Nodes.JsonObject { ["sequence"] = "3", ["digest"] = new string('a', 64) };
        File.WriteAllText(path, file.ToJsonString());

        var reopened = CoreFileStore.Open(folder, _clock);
        Assert.Equal("store.ok", reopened.Status);
        var settings = reopened.LoadSettings();
        Assert.Equal((AppSettings.Default.RetentionDays, false), (settings.RetentionDays, settings.ScanOnStartup));

        // DecodeSettings follows the same rule: the quoted "\"7\"" is not a number, so UrgentDays
        // stays at its default while consent reads as true.
        var register = BraviVo.Persistence.RegisterRules.DecodeSettings([("certs.urgentDays", "\"7\""), ("certs.consent", "true")], new TestProtector("pusula"));
        Assert.Equal((RegisterThresholds.Default.UrgentDays, true), (register.Thresholds.UrgentDays, register.Consent));
    }

    [Fact]
    public void The_file_store_takes_the_old_sqlite_store_once_and_then_keeps_its_own_files()
    {
        var legacy = Path.Combine(_dir, "bravivo.db");
        var old = SqliteAppStore.Open(legacy, _clock, new TestProtector("eski"));
        Assert.Equal("store.ok", old.Status);
        old.SaveSettings(AppSettings.Default with { RetentionDays = 7 });
        old.AppendEvent(new HistoryEvent(Records.Now, "UPDATE_OK", "Güncellendi", EventKind.Update, false));

        var folder = Path.Combine(_dir, "cekirdek");
        // The third argument names the old SQLite file, whose settings and history are taken in
        // when the folder is opened.
        var imported = CoreFileStore.Open(folder, _clock, legacy);
        Assert.Equal(7, imported.LoadSettings().RetentionDays);
        Assert.Equal("UPDATE_OK", Assert.Single(imported.LoadEvents()).Code);

        // A later change in the old store is not imported again.
        old.SaveSettings(AppSettings.Default with { RetentionDays = 14 });
        // The reopened folder still reports 7, not 14: the import ran once and the file store now
        // keeps its own copy.
        Assert.Equal(7, CoreFileStore.Open(folder, _clock, legacy).LoadSettings().RetentionDays);
    }

    [Fact]
    public void The_sqlite_register_keeps_personal_fields_protected_and_counts_rows_another_key_cannot_read()
    {
        var path = Path.Combine(_dir, "bravivo.db");
        var store = (SqliteAppStore)SqliteAppStore.Open(path, _clock, new TestProtector("pusula"));
        var record = Records.Make("Örnek Gıda Ltd.", new DateOnly(2026, 9, 1));
        store.SaveRecord(record);
        store.SaveSettings(AppSettings.Default with { RetentionDays = 45 });

        var again = (SqliteAppStore)SqliteAppStore.Open(path, _clock, new TestProtector("pusula"));
        Assert.Equal(record, Assert.Single(again.LoadRecords()));
        Assert.Equal(45, again.LoadSettings().RetentionDays);
        // Searches the raw bytes of the database and its -wal file for the UTF-8 firm name;
        // neither holds it.
        Assert.False(Holds(path, "Örnek Gıda") || Holds(path + "-wal", "Örnek Gıda"));

        // A different purpose reads no records and reports the one row it could not open.
        var stranger = (SqliteAppStore)SqliteAppStore.Open(path, _clock, new TestProtector("baska"));
        Assert.Empty(stranger.LoadRecords());
        Assert.Equal(1, stranger.UnreadableRecords);
    }

    /// <summary>
    /// A file that does not exist counts as not holding the text.
    /// </summary>
    private static bool Holds(string file, string text) =>
        File.Exists(file) && File.ReadAllBytes(file).AsSpan().IndexOf(Encoding.UTF8.GetBytes(text)) >= 0;
}
