/*
 * Copies a legacy Çetele data set (main database, archive databases, backups and attachment files)
 * from the first usable source root into a staging folder, checks it, and moves it into the
 * plugin's data directory. PrepareAsync is the entry point: it reads and repairs stored import
 * state through imports, rebuilds a lost answer from an existing marker, searches the sources,
 * asks the user, then runs CopyAsync. CopyAsync lists files with Entries, copies each with the
 * hash-checked CopyOneAsync, compares source fingerprints taken before and after, validates table
 * counts through options.Inspector, reseals secrets with MoveSecrets, and writes the marker with
 * MarkerJson before the move. Every failure path deletes staging through Fail and returns a string
 * code, while null means success or that nothing was left to do.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

public sealed partial class CeteleImport
{
    /// <summary>
    /// Same kind labels, in the same order, that Sources produces; RestoreAnswer accepts a marker's
    /// kaynak_turu only when it is one of these.
    /// </summary>
    public static readonly string[] SourceKinds = ["yeni-kok", "bravivo", "eski-veri", "appdata"];

    /// <summary>
    /// These names serve both as folders under a source root and as the first segment of relative
    /// paths in the staged copy; CopyAsync selects entries by these prefixes followed by a
    /// backslash.
    /// </summary>
    public const string ArchiveFolder = "Arşiv", BackupFolder = "Yedek", AttachmentFolder = "dosya-ek";
    /// <summary>
    /// AddBackups starts at depth 0 and stops recursing once depth reaches 3, so backup files are
    /// collected from the backup folder and up to three levels of subfolders below it.
    /// </summary>
    const int BackupDepth = 3;
    /// <summary>
    /// 16L &lt;&lt; 20 is 16,777,216 bytes (16 MiB) of free space required on top of the total copy
    /// size.
    /// </summary>
    const long SpaceMargin = 16L << 20;
    /// <summary>
    /// Delays in milliseconds between copy retries; the array length (3) also caps the retries, so
    /// each file gets at most four attempts.
    /// </summary>
    static readonly int[] Waits = [200, 600, 1500];
    /// <summary>
    /// Compared case-insensitively with FileInfo.Extension, which includes the leading dot.
    /// </summary>
    static readonly string[] BackupExtensions = [".db", ".ctyedek", ".ctsyedek"];
    /// <summary>
    /// The UTF-8 decoder emits no BOM and throws on invalid bytes, so Open returns null for a
    /// "duz:" value with malformed text instead of substituting replacement characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Key for every call into imports: stored state, data directory and staging directory.
    /// </summary>
    const string Id = "cetele";

    readonly PluginLegacyImports imports;
    readonly CeteleImportOptions options;
    public CeteleImport(PluginLegacyImports imports, CeteleImportOptions options)
    {
        this.imports = imports;
        this.options = options;
    }

    /// <summary>
    /// Whole-key match on the secret names MoveSecrets handles; "aktarim:" needs 1 to 12 digits, so
    /// "aktarim:5" matches but "aktarim:" and "aktarim:5x" do not.
    /// </summary>
    [GeneratedRegex(@"\A(?:yedek_anahtar|aktarim:[0-9]{1,12}|smtp_sifre|ekAnahtari)\z", RegexOptions.CultureInvariant)]
    private static partial Regex MovedSecret();
    /// <summary>
    /// Office folder names are positive decimals without a leading zero, at most 16 digits: "42"
    /// matches, "042" and "0" do not.
    /// </summary>
    [GeneratedRegex(@"\A[1-9][0-9]{0,15}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Office();
    /// <summary>
    /// Stored attachment names are exactly 32 lowercase hex characters followed by ".ctd".
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{32}\.ctd\z", RegexOptions.CultureInvariant)]
    private static partial Regex AttachmentName();
    /// <summary>
    /// 64 lowercase hex characters, which FromHexString turns into a 32-byte key.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AttachmentKey();

    // ============================================= KAYNAK KÖKLERİ

    /// <summary>Devralma sırası: yeni kök önce; kullanıcının elle taşıdığı kökler sonra;
    /// AppData'daki klasör en son kaynaktır.</summary>
    public static IReadOnlyList<CeteleImportSource> Sources(string documents, string appData)
    {
        string kok = Path.Combine(documents, "BraviVoApp");
        string cetele = Path.Combine(kok, "Çetele");
        string caritakip = Path.Combine(kok, "Cari Takip");
        string eskiKok = Path.Combine(documents, "Cari Takip");
        string eskiVeri = Path.Combine(eskiKok, "Veri");
        // List order is the priority FindSource uses, and the first source whose database file
        // exists and is not a link wins; the appdata source has no backup folder.
        return
        [
            CreateSource("yeni-kok", cetele, Path.Combine(cetele, BackupFolder)),
            CreateSource("bravivo", caritakip, Path.Combine(caritakip, BackupFolder)),
            CreateSource("eski-veri", eskiVeri, Path.Combine(eskiKok, BackupFolder)),
            CreateSource("appdata", Path.Combine(appData, "Cari Takip"), null),
        ];
    }

    /// <summary>
    /// All sources share one layout under their root (caritakip.db, the archive folder, the
    /// attachment folder); only the backup folder may lie elsewhere, as for eski-veri, where it
    /// sits beside Veri in the parent folder.
    /// </summary>
    internal static CeteleImportSource CreateSource(string kind, string root, string? backup) => new(kind,
        Path.Combine(root, "caritakip.db"), Path.Combine(root, ArchiveFolder), backup,
        Path.Combine(root, AttachmentFolder));

    /// <summary>Kök tam mutlak ve erişilebilir klasör olmalı; göreli veya bozuk yol ana işlemi bozmaz.</summary>
    internal static bool IsRootUsable(string root)
    {
        // Requires a non-blank, fully qualified path to an existing directory; the listed
        // exceptions count as unusable instead of propagating.
        try { return !string.IsNullOrWhiteSpace(root) && Path.IsPathFullyQualified(root) && Directory.Exists(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Both roots must pass, otherwise PrepareAsync returns GOC_KOPYALANAMADI before the user is
    /// asked anything.
    /// </summary>
    public bool RootsReachable() => IsRootUsable(options.Documents()) && IsRootUsable(options.AppData());

    /// <summary>Devralma kökü yoksa null, varsa ilk uygun kaynak.</summary>
    public CeteleImportSource? FindSource() => Sources(options.Documents(), options.AppData())
        .FirstOrDefault(s => File.Exists(s.Database) && !IsLink(s.Database));

    // ============================================= sihirbaz öncesi kapı

    /// <summary>Devralma adımı: kaynak aranır, kullanıcıya sorulur ve seçilirse kopyalanır.</summary>
    public async Task<string?> PrepareAsync(Func<CeteleImportChoice> ask, Func<bool> confirmEmpty,
        IProgress<PluginPrepareProgress>? progress, CancellationToken cancellationToken)
    {
        // State flagged invalid is repaired first; a non-null repair result becomes the outcome,
        // otherwise the flow continues and rereads the state.
        if (imports.Read(Id).Invalid)
        {
            string? repair = imports.RepairInvalid(Id);
            if (repair != null) return repair;
        }
        string veri = imports.DataDirectory(Id);
        // A caritakip.db already in the data directory means a copy was moved in earlier; only the
        // answer is restored from its marker and nothing is copied again.
        if (File.Exists(Path.Combine(veri, "caritakip.db")))
        {
            RestoreAnswer(veri);
            return null;
        }
        // Any recorded answer, whether copy or empty, ends the step without asking again.
        if (imports.Read(Id).Answer != null) return null;
        progress?.Report(new PluginPrepareProgress("arama", 0));
        (bool reachable, CeteleImportSource? source) = await Task.Run(() => RootsReachable()
            ? (true, FindSource())
            : (false, (CeteleImportSource?)null), cancellationToken);
        if (!reachable) return "GOC_KOPYALANAMADI";
        // With no source found, the empty answer "bos" is recorded without asking; a failed Write
        // yields GOC_KOPYALANAMADI.
        if (source is null) return imports.Write(Id, new("bos", null, false, null)) ? null : "GOC_KOPYALANAMADI";
        // The await above captures the context, so ask and confirmEmpty run on the caller's
        // context.
        var choice = ask();
        if (choice == CeteleImportChoice.Empty)
        {
            // Declining the confirmation writes no state, so the next call asks again.
            if (!confirmEmpty()) return "GOC_VAZGECILDI";
            return imports.Write(Id, new("bos", null, false, null)) ? null : "GOC_KOPYALANAMADI";
        }
        // Any choice other than Empty or Copy is treated as cancellation.
        if (choice != CeteleImportChoice.Copy) return "GOC_VAZGECILDI";
        // CopyAsync runs on the thread pool, and its code or null is returned unchanged.
        return await Task.Run(() => CopyAsync(source, progress, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds a lost answer from the marker in the data directory so that the state again reads
    /// kopyala and dogrulama-bekliyor, matching what CopyAsync writes after a move.
    /// </summary>
    void RestoreAnswer(string veri)
    {
        if (imports.Read(Id).Answer != null) return;
        string marker = Path.Combine(veri, "cetele-gocu.json");
        try
        {
            // A missing marker, or one larger than 1 << 20 = 1,048,576 bytes, is ignored.
            if (!File.Exists(marker) || new FileInfo(marker).Length > (1 << 20)) return;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(marker));
            // Only an object whose dogrulandi is literally false is accepted; true, a missing
            // field or another type leaves the state untouched.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("dogrulandi", out var ok)
                || ok.ValueKind != JsonValueKind.False) return;
            // An unknown or non-string kind becomes null instead of blocking the restore.
            string? kind = document.RootElement.TryGetProperty("kaynak_turu", out var k)
                           && k.ValueKind == JsonValueKind.String && SourceKinds.Contains(k.GetString())
                ? k.GetString() : null;
            imports.Write(Id, new("kopyala", "dogrulama-bekliyor", false, kind));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    // ============================================= kopya, sayım, tablo değiştoku

    async Task<string?> CopyAsync(CeteleImportSource source, IProgress<PluginPrepareProgress>? progress,
        CancellationToken ct)
    {
        string staging = imports.StagingDirectory(Id);
        string veri = imports.DataDirectory(Id);
        // IOException from DeleteTree and every later step lands in the catches below:
        // cancellation gives GOC_VAZGECILDI, the listed exceptions give GOC_KOPYALANAMADI, and
        // both delete staging.
        try
        {
            // Önce temizlik: önceki denemeden kalan aday devralınmaz.
            DeleteTree(staging);
            // A running legacy application, or a non-empty journal or WAL beside the source or any
            // archive database, defers the import with GOC_ERTELENDI before anything is copied.
            if (options.LegacyRunning() || HotJournal(source.Database)
                || ArchiveDatabases(source).Any(a => HotJournal(a.FullName))) return "GOC_ERTELENDI";
            // Compared with the fingerprint taken after copying to prove that the source did not
            // change in between.
            var before = Fingerprint(source.Database);
            var entries = Entries(source);
            // A known free-space value must cover the total size plus 16 MiB; for example, 100 MiB
            // of files needs at least 116 MiB free. A null result skips the check.
            if (options.FreeSpace(imports.StagingDirectory(Id)) is { } free
                && free < entries.Sum(e => e.Size) + SpaceMargin) return "GOC_KOPYALANAMADI";
            Directory.CreateDirectory(staging);
            // Math.Max prevents division by zero when every file is empty; with sizes 30 and 70,
            // progress reports 0.3 and then 1.0.
            long total = Math.Max(1, entries.Sum(e => e.Size));
            long done = 0;
            foreach (var entry in entries)
            {
                // Cancellation is checked between files, and the resulting
                // OperationCanceledException is mapped to GOC_VAZGECILDI below.
                ct.ThrowIfCancellationRequested();
                // A false result means the destination hash did not match the bytes read, and the
                // whole import fails.
                if (!await CopyOneAsync(entry.From, Path.Combine(staging, entry.To), ct).ConfigureAwait(false))
                    return Fail(staging, "GOC_KOPYALANAMADI");
                done += entry.Size;
                progress?.Report(new PluginPrepareProgress("kopya", (double)done / total));
            }
            // Kopya tamamlandıktan sonra kaynağa bir daha bakılır; kopya yalnızca tutarlı görüntüdür.
            progress?.Report(new PluginPrepareProgress("dogrulama", 0));
            // A change in size, write time or content hash means the copy may mix states, so it is
            // discarded with GOC_ERTELENDI.
            var after = Fingerprint(source.Database);
            if (after != before) return Fail(staging, "GOC_ERTELENDI");
            string canli = Path.Combine(staging, "caritakip.db");
            var archives = entries.Where(e => e.To.StartsWith(ArchiveFolder + "\\", StringComparison.Ordinal))
                .Select(e => e.To).ToArray();
            // A null count result for the main copy or any archive copy fails the import before
            // secrets are touched.
            if (options.Inspector.Counts(canli) == null
                || archives.Any(a => options.Inspector.Counts(Path.Combine(staging, a)) == null))
                return Fail(staging, "GOC_KOPYALANAMADI");
            progress?.Report(new PluginPrepareProgress("gizli", 0));
            // Staged attachment paths let MoveSecrets check ekAnahtari against the attachment file
            // headers.
            string[] attachmentFiles = entries.Where(e =>
                    e.To.StartsWith(AttachmentFolder + "\\", StringComparison.Ordinal))
                .Select(e => Path.Combine(staging, e.To)).ToArray();
            // Sırlar kopyada taşınır; hazırlanamazlarsa kopya bırakılır.
            if (MoveSecrets(canli, attachmentFiles) is not { } moved) return Fail(staging, "GOC_KOPYALANAMADI");
            // Only backups ending in .db are checked; .ctyedek and .ctsyedek files stay as copied,
            // and a failed check deletes just that file while the import continues.
            foreach (string backup in entries.Where(e =>
                         e.To.StartsWith(BackupFolder + "\\", StringComparison.Ordinal)
                         && e.To.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                     .Select(e => Path.Combine(staging, e.To)))
            {
                // Temiz yedek doğrulanır; temiz olmayan yedek kopyadan silinir.
                if (!options.Inspector.CleanCopy(backup)) File.Delete(backup);
            }
            // Tablo sayımları alınır; marker bundan sonra yazılır.
            var tables = new List<(string File, IReadOnlyDictionary<string, long> Counts)>();
            // Counts are taken again after secrets are rewritten, main database first, then
            // archives in ordinal order, which fixes the table order in the marker.
            foreach (string file in new[] { "caritakip.db" }.Concat(archives.Order(StringComparer.Ordinal)))
            {
                if (options.Inspector.Counts(Path.Combine(staging, file)) is not { } counts)
                    return Fail(staging, "GOC_KOPYALANAMADI");
                tables.Add((file, counts));
            }
            // Counted after backup deletions and before the marker exists, so the marker itself is
            // not included.
            int files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Count();
            // Written without a BOM, with dogrulandi false, which is what RestoreAnswer later
            // expects.
            File.WriteAllText(Path.Combine(staging, "cetele-gocu.json"),
                MarkerJson(source.Kind, files, attachmentFiles.Length, tables, moved.Unresolved),
                new UTF8Encoding(false));
            progress?.Report(new PluginPrepareProgress("tasima", 0));
            // Hedefte caritakip.db varsa taşıma denenmez.
            if (File.Exists(Path.Combine(veri, "caritakip.db"))) return Fail(staging, "GOC_KOPYALANAMADI");
            DeleteTree(veri);
            Directory.Move(staging, veri);
            // Same record that RestoreAnswer rebuilds from the marker, here with the kind of the
            // source actually used.
            imports.Write(Id, new("kopyala", "dogrulama-bekliyor", false, source.Kind));
            // Posta hesabı yoksa taşınan SMTP bilgisi bekleyen hesap olarak kaydedilir.
            if (!PluginDeferredPermissions.IsHidden("eposta.gonder") && moved.Mail is { } pending
                && options.Mail is { Account: null } store) store.SavePending(pending.Account, pending.Password);
            return null;
        }
        catch (OperationCanceledException) { return Fail(staging, "GOC_VAZGECILDI"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException) { return Fail(staging, "GOC_KOPYALANAMADI"); }
    }

    /// <summary>
    /// Deletes staging on a best-effort basis and passes the code through, so callers can return
    /// Fail(...) directly.
    /// </summary>
    static string Fail(string staging, string code)
    {
        TryDeleteTree(staging);
        return code;
    }

    /// <summary>
    /// Reports true when the folder is absent afterwards, including when it never existed; delete
    /// errors are swallowed and decided by that final check.
    /// </summary>
    static bool TryDeleteTree(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return !Directory.Exists(folder);
    }

    /// <summary>
    /// A folder that remains throws IOException, which CopyAsync maps to GOC_KOPYALANAMADI.
    /// </summary>
    static void DeleteTree(string folder)
    {
        if (!TryDeleteTree(folder)) throw new IOException("GOC_KLASOR_SILINEMEDI");
    }

    /// <summary>
    /// A link target, or an error while reading it, counts as a link, so uncertain entries are
    /// skipped everywhere.
    /// </summary>
    static bool IsLink(FileSystemInfo info)
    {
        try { return info.LinkTarget != null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Uses DirectoryInfo when a directory exists at the path, otherwise FileInfo, including for
    /// paths that do not exist.
    /// </summary>
    static bool IsLink(string path) => IsLink(Directory.Exists(path)
        ? new DirectoryInfo(path) : new FileInfo(path));

    /// <summary>Boş olmayan journal veya WAL dosyası yarım kalmış bir yazımı gösterir.</summary>
    static bool HotJournal(string db) => new[] { db + "-journal", db + "-wal" }
        .Any(f => File.Exists(f) && new FileInfo(f).Length != 0);

    /// <summary>
    /// A missing, non-existent or linked archive folder yields nothing; otherwise only top-level
    /// .db files that are not links, enumerated lazily on each use.
    /// </summary>
    static IEnumerable<FileInfo> ArchiveDatabases(CeteleImportSource s)
    {
        if (s.Archive is not { } path || !Directory.Exists(path) || IsLink(path)) return [];
        return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.TopDirectoryOnly)
            .Where(f => f.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase) && !IsLink(f));
    }

    static List<Entry> Entries(CeteleImportSource s)
    {
        // The main database is always the first entry; relative paths use backslashes, such as
        // "Arşiv\x.db".
        var list = new List<Entry> { new(s.Database, "caritakip.db", new FileInfo(s.Database).Length) };
        list.AddRange(ArchiveDatabases(s).Select(f =>
            new Entry(f.FullName, $"{ArchiveFolder}\\{f.Name}", f.Length)));
        if (s.Backup is { } backup && Directory.Exists(backup) && !IsLink(backup))
            AddBackups(list, new DirectoryInfo(backup), BackupFolder, 0);
        // Attachments are taken one level deep only: office folders matching Office, holding files
        // that match AttachmentName, such as dosya-ek\42\<name>.ctd.
        if (Directory.Exists(s.Attachments) && !IsLink(s.Attachments))
            foreach (DirectoryInfo office in new DirectoryInfo(s.Attachments).EnumerateDirectories()
                         .Where(d => Office().IsMatch(d.Name) && !IsLink(d)))
                foreach (FileInfo stored in office.EnumerateFiles()
                             .Where(f => AttachmentName().IsMatch(f.Name) && !IsLink(f)))
                    list.Add(new(stored.FullName, $"{AttachmentFolder}\\{office.Name}\\{stored.Name}", stored.Length));
        return list;
    }

    /// <summary>
    /// Adds matching files at this level, then recurses into non-link subfolders, extending the
    /// relative path with each folder name.
    /// </summary>
    static void AddBackups(List<Entry> list, DirectoryInfo dir, string relative, int depth)
    {
        foreach (FileInfo f in dir.EnumerateFiles().Where(f =>
                     BackupExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase) && !IsLink(f)))
            list.Add(new(f.FullName, $"{relative}\\{f.Name}", f.Length));
        // Depth 3 stops recursion, so four folder levels at most are scanned.
        if (depth >= BackupDepth) return;
        foreach (DirectoryInfo sub in dir.EnumerateDirectories().Where(d => !IsLink(d)))
            AddBackups(list, sub, $"{relative}\\{sub.Name}", depth + 1);
    }

    /// <summary>Boyut, kiplik zaman damgası ve salt okunur içerik özeti: üçü de aynıysa görüntü bellidir.</summary>
    static (long Size, DateTime ModifiedUtc, string Hash) Fingerprint(string path)
    {
        // Size and write time are read first; the share flags let hashing proceed while another
        // process holds the file open for writing or deleting.
        var facts = new FileInfo(path);
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Tuple equality in CopyAsync compares all three parts, so any single difference counts as
        // a change.
        return (facts.Length, facts.LastWriteTimeUtc, Convert.ToHexString(SHA256.HashData(source)));
    }

    async Task<bool> CopyOneAsync(string from, string to, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // The catch filter allows retries only while attempt < 3, so a fourth IOException
        // propagates to CopyAsync.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                byte[] copied;
                // CreateNew fails if the target exists, which is why a failed attempt deletes the
                // target before retrying.
                using (var source = new FileStream(from, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                using (var destination = new FileStream(to, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, 65536))
                using (var copyHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[65536];
                    int count;
                    // The hash is built from exactly the bytes read, in the same pass that writes
                    // them.
                    while ((count = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        copyHash.AppendData(buffer, 0, count);
                        await destination.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                    }
                    await destination.FlushAsync(ct).ConfigureAwait(false);
                    copied = copyHash.GetHashAndReset();
                }
                // The destination is read back from disk and compared with the hash of the source
                // bytes; a mismatch returns false without a retry.
                using var result = new FileStream(to, FileMode.Open, FileAccess.Read, FileShare.Read);
                return SHA256.HashData(result).AsSpan().SequenceEqual(copied);
            }
            catch (IOException) when (attempt < Waits.Length)
            {
                try { File.Delete(to); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                // Waits 200, 600 and then 1500 ms after the first, second and third failures, and
                // the wait honours cancellation.
                await options.Delay(Waits[attempt], ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Kopyadaki sırları açar ve gerekirse pk1 biçiminde yeniden mühürler; SMTP parolası bekleyen hesaba ayrılır.</summary>
    MovedSecrets? MoveSecrets(string db, IReadOnlyList<string> attachmentFiles)
    {
        // A null secret listing fails; rows are key and value pairs filtered by MovedSecret.
        if (options.Inspector.Secrets(db) is not { } rows) return null;
        var marked = rows.Where(r => MovedSecret().IsMatch(r.Key)).ToArray();
        // With no matching keys nothing is rewritten, and the result has an empty unresolved list
        // and no mail.
        if (marked.Length == 0) return new([], null);
        // The key must be exactly 32 bytes, and the finally block zeroes it after use.
        var key = options.Key();
        if (key is not { Length: 32 }) return null;
        try
        {
            var changes = new Dictionary<string, string?>(StringComparer.Ordinal);
            var attachmentMismatch = new List<string>();
            string? smtp = null;
            foreach ((string name, string value) in marked)
            {
                // Values that cannot be decoded, and an ekAnahtari that fits no attachment header,
                // are listed as unresolved and left unchanged; readable non-pk1 values are
                // resealed, and pk1 values stay as they are.
                string? clear = Open(value, key);
                // smtp_sifre is always removed from the copy; its clear value, possibly null,
                // feeds PendingAccount.
                if (name == "smtp_sifre")
                {
                    changes[name] = null;
                    smtp = clear;
                    continue;
                }
                // Çözülemeyen veya ek dosyalarıyla tutmayan anahtar çözülemeyen olarak işaretlenir.
                if (clear == null || name == "ekAnahtari" && !AttachmentKeyMatches(clear, Headers(attachmentFiles)))
                    attachmentMismatch.Add(name);
                else if (!value.StartsWith("pk1:", StringComparison.Ordinal))
                {
                    // Yeniden mühürlenen değer geri açılarak denetlenir.
                    string canonical = Pk1Secret.Seal(key, clear, null);
                    // A resealed value that does not open back to the same text aborts the whole
                    // MoveSecrets.
                    if (Pk1Secret.Open(key, canonical) != clear) return null;
                    changes[name] = canonical;
                }
            }
            // All changes are written in one call, and a failed rewrite returns null.
            if (changes.Count > 0 && !options.Inspector.RewriteSecrets(db, changes)) return null;
            // A non-null SMTP password still yields no mail when PendingAccount rejects it.
            return new(attachmentMismatch, smtp is null ? null : PendingAccount(db, smtp));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Dispatches on prefix: "duz:" is base64 of UTF-8 text, "ss:" is base64 passed to
    /// options.Secrets, "pk1:" goes to Pk1Secret, and anything else is null. Bad base64 or invalid
    /// UTF-8 also gives null.
    /// </summary>
    string? Open(string value, byte[] key)
    {
        try
        {
            if (value.StartsWith("duz:", StringComparison.Ordinal))
                return StrictUtf8.GetString(Convert.FromBase64String(value[4..]));
            if (value.StartsWith("ss:", StringComparison.Ordinal))
                return options.Secrets.Decrypt(Convert.FromBase64String(value[3..]));
            return value.StartsWith("pk1:", StringComparison.Ordinal) ? Pk1Secret.Open(key, value) : null;
        }
        catch (Exception e) when (e is FormatException or DecoderFallbackException) { return null; }
    }

    (MailAccount Account, string Password)? PendingAccount(string db, string password)
    {
        // Needs a password accepted by MailAccountRules and an "smtp" setting in the staged
        // database.
        if (!MailAccountRules.IsPassword(password) || options.Inspector.Setting(db, "smtp") is not { } smtp)
            return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(smtp);
            JsonElement raw = document.RootElement;
            // A JSON value that is not an object, or a yontem of "google", gives no pending
            // account.
            if (raw.ValueKind != JsonValueKind.Object || Str("yontem") == "google") return null;
            // An int32 JSON number is preferred, then a numeric string, else 0: "port": 587 gives
            // 587, "port": "465" gives 465, and a missing port gives 0.
            int port = raw.TryGetProperty("port", out JsonElement number) && number.ValueKind == JsonValueKind.Number
                && number.TryGetInt32(out int exactPort)
                    ? exactPort : int.TryParse(Str("port"), out int legacy) ? legacy : 0;
            // An empty saglayici becomes "diger".
            string provider = Str("saglayici");
            var account = new MailAccount(provider.Length == 0 ? "diger" : provider, Str("host"), port,
                Str("guvenlik"), Str("kullanici"),
                MailAddressRules.Clean(Str("gonderenAd")), Str("gonderenEposta"), "cetele-goc");
            // An account that MailAccountRules rejects gives null instead of a partial account.
            return MailAccountRules.IsValid(account) ? (account, password) : null;

            // Missing or non-string fields read as an empty string.
            string Str(string name) => raw.TryGetProperty(name, out JsonElement text)
                                       && text.ValueKind == JsonValueKind.String ? text.GetString()! : "";
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Ek dosyalarının ilk 12 baytını okur.</summary>
    static IEnumerable<byte[]> Headers(IReadOnlyList<string> files)
    {
        // Lazy iterator: each file is opened only when enumerated, and AttachmentKeyMatches reads
        // them all once through ToList.
        foreach (string file in files)
        {
            var header = new byte[12];
            int count;
            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                count = source.ReadAtLeast(header, header.Length, false);
            yield return header[..count];
        }
    }

    /// <summary>Anahtarın HMAC kimliği CTD2 başlıklı ek dosyalarından biriyle tutarsa anahtar doğrudur; ek yoksa sınama atlanır.</summary>
    public static bool AttachmentKeyMatches(string hexKey, IEnumerable<byte[]> headers)
    {
        // The format check comes before the lazy headers are enumerated, so a malformed key never
        // opens any file.
        if (!AttachmentKey().IsMatch(hexKey)) return false;
        var files = headers.ToList();
        // With no attachments there is nothing to compare against, so the key is accepted.
        if (files.Count == 0) return true;
        byte[] key = Convert.FromHexString(hexKey);
        try
        {
            // The identity is the first 8 bytes of an HMAC-SHA256 of a fixed label under the key;
            // a header matches when bytes 0–3 are "CTD2" and bytes 4–11 equal the identity, and
            // one match is enough.
            var identity = HMACSHA256.HashData(key, "cetele-dekont-anahtar-kimligi"u8)[..8];
            return files.Any(h => h.Length >= 12
                                  && h.AsSpan(0, 4).SequenceEqual("CTD2"u8) && h.AsSpan(4, 8).SequenceEqual(identity));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // ============================================= marker

    public static string MarkerJson(string kind, int files, int attachments,
        IReadOnlyList<(string File, IReadOnlyDictionary<string, long> Counts)> tables,
        IReadOnlyList<string> unresolved)
    {
        using var stream = new MemoryStream();
        // Relaxed escaping keeps non-ASCII characters such as "ş" in "Arşiv" unescaped in property
        // names.
        using (var w = new Utf8JsonWriter(stream, new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("kaynak_turu", kind);
            w.WriteNumber("dosya_sayisi", files);
            w.WriteNumber("ek_dosya_sayisi", attachments);
            w.WriteStartObject("tablolar");
            foreach ((string file, IReadOnlyDictionary<string, long> counts) in tables)
            {
                w.WriteStartObject(file);
                // Counts are sorted by table name in ordinal order, so equal counts always produce
                // identical text.
                foreach ((string name, long value) in counts.OrderBy(c => c.Key, StringComparer.Ordinal))
                    w.WriteNumber(name, value);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteStartArray("cozulemeyen");
            foreach (string item in unresolved) w.WriteStringValue(item);
            w.WriteEndArray();
            // Always false here; RestoreAnswer accepts only a marker in this state.
            w.WriteBoolean("dogrulandi", false);
            w.WriteEndObject();
        }
        // The inner using block disposes and flushes the writer before the stream bytes are read.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Çözülemeyen anahtarlar ve kopyadan okunan bekleyen posta hesabı.</summary>
    readonly record struct MovedSecrets(IReadOnlyList<string> Unresolved, (MailAccount Account, string Password)? Mail);

    /// <summary>Kopyalanacak dosya: kaynak yolu, kopyadaki göreli yolu ve boyutu.</summary>
    sealed record Entry(string From, string To, long Size);
}
