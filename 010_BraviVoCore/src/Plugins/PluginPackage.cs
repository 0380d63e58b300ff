/*
 * Checks and unpacks zipped plugin packages, then verifies an unpacked folder against its signed
 * SHA-256 list and file rules. Extract runs RejectPath over every archive name and checks count,
 * size and compression ratio before it writes any file. VerifyFiles first reads the list and its
 * signature file, lists the folder through Files, and hands both to PluginTrust. It then re-runs
 * RejectPath and RejectContent on each listed file and compares hashes. PluginPermissionCatalog
 * maps permission codes to their operations and byte limits, and hides deferred codes unless they
 * are switched on.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Core.Plugins;

public static class PluginPackage
{
    public const int MaxFiles = 4000;
    /// <summary>
    /// 200L &lt;&lt; 20 is 209,715,200 bytes, the total declared size allowed for all files in one
    /// archive.
    /// </summary>
    public const long MaxUnpackedBytes = 200L << 20;
    /// <summary>
    /// 32L &lt;&lt; 20 is 33,554,432 bytes, checked per entry in Extract and per file in
    /// VerifyFiles.
    /// </summary>
    public const long MaxFileBytes = 32L << 20;
    /// <summary>
    /// Counts path segments split on '/', so "kod/a/b.py" has depth 3 and a path with 13 segments
    /// is refused.
    /// </summary>
    public const int MaxDepth = 12;
    /// <summary>
    /// An entry may unpack to at most this many times its compressed size: 1,000 compressed bytes
    /// allow up to 200,000 unpacked bytes.
    /// </summary>
    public const int MaxRatio = 200;
    /// <summary>
    /// Files leaves this name out of the package listing, and VerifyFiles reads it as the signature
    /// over the SHA-256 list.
    /// </summary>
    public const string SignatureFile = "SHA256SUMS.txt.imza";
    /// <summary>
    /// A segment equal to this name, in any letter case, is refused at every depth by RejectPath.
    /// </summary>
    public const string HostPrefix = "__pusula";

    // Uzantı reddi: .node (native eklenti) de DLL/SO ile aynı şekilde reddedilir.
    private static readonly string[] ForbiddenExtensions =
    {
        ".pyc",
        ".pyo",
        ".pyd",
        ".dll",
        ".exe",
        ".so",
        ".dylib",
        ".bat",
        ".cmd",
        ".ps1",
        ".vbs",
        ".js.map",
        ".lnk",
        ".scr",
        ".msi",
        ".node",
    };

    /// <summary>
    /// Returns an error code for the first rule a package path breaks, or null when it passes. Both
    /// Extract and VerifyFiles call it, so a change here affects unpacking and verification alike.
    /// </summary>
    public static string RejectPath(string path)
    {
        // The general relative-path check runs first, so the segment rules below only see paths
        // that it has accepted.
        if (!ReleasePackage.IsSafeRelativePath(path))
        {
            return "EKLENTI_PAKET_YOL";
        }

        // Paths always use '/' here, because callers pass zip entry names or names from the hash
        // list.
        var segments = path.Split('/');
        if (segments.Length > MaxDepth)
        {
            return "EKLENTI_PAKET_YOL";
        }

        // A segment starting with '.' is refused at any depth, so "kod/.gizli/a.py" fails as well
        // as ".env".
        if (
            segments.Any(s =>
                s.StartsWith('.')
                || s.Equals("__pycache__", StringComparison.OrdinalIgnoreCase)
                || s.Equals(HostPrefix, StringComparison.OrdinalIgnoreCase)
            )
        )
        {
            return "EKLENTI_PAKET_YASAKLI_ICERIK";
        }

        // Lowercasing first makes the extension match ignore case, so "LIB.DLL" is refused like
        // "lib.dll".
        var lower = path.ToLowerInvariant();
        if (ForbiddenExtensions.Any(lower.EndsWith))
        {
            return "EKLENTI_PAKET_YASAKLI_ICERIK";
        }

        // .md dosyaları yalnız yasal/ ve kilavuz/ altında kabul edilir.
        if (
            lower.EndsWith(".md", StringComparison.Ordinal)
            && segments[0] is not ("yasal" or "kilavuz")
        )
        {
            return "EKLENTI_PAKET_YASAKLI_ICERIK";
        }

        return null;
    }

    // İlk baytlar: ZIP başlığı her koşulda reddedilir; MZ / ELF yalnız kind=dotnet
    // iken ve kod/ altındaysa kabul edilir.
    public static string RejectContent(string path, ReadOnlySpan<byte> head, string runtimeKind)
    {
        // head holds at most the first 8 bytes that VerifyFiles reads, so a file shorter than a
        // signature simply fails to match it.
        var isBinary =
            head.StartsWith("MZ"u8) || head.StartsWith("\u007fELF"u8);
        // Both a local-file header and an end-of-central-directory header count as a nested zip,
        // which is refused whatever the runtime kind.
        if (head.StartsWith("PK\u0003\u0004"u8) || head.StartsWith("PK\u0005\u0006"u8))
        {
            return "EKLENTI_PAKET_YASAKLI_ICERIK";
        }

        // Example: an MZ file at "kod/x.bin" passes only when runtimeKind is "dotnet", while the
        // same bytes at "veri/x.bin" fail under every kind.
        if (
            isBinary
            && (
                runtimeKind != "dotnet"
                || !path.StartsWith("kod/", StringComparison.Ordinal)
            )
        )
        {
            return "EKLENTI_PAKET_YASAKLI_ICERIK";
        }

        return null;
    }

    // Paketi klasöre açar; hata kodu ya da null döner. Her ad RejectPath'ten geçer; sayı, boyut ve
    // sıkıştırma oranı sınırları hiçbir dosya yazılmadan denetlenir.
    public static string? Extract(string zip, string folder)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // Folder entries carry no data; folders are created from the file paths.
            var files = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToList();
            // This uses the sizes the entries declare; the copy loop below later checks that the
            // actual bytes do not go past them.
            if (files.Count > MaxFiles || files.Sum(e => e.Length) > MaxUnpackedBytes)
            {
                return "EKLENTI_PAKET_COK_BUYUK";
            }

            // The comparison ignores case, so "Kod/A.py" after "kod/a.py" is refused as a path
            // clash.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in files)
            {
                var badPath = RejectPath(entry.FullName);
                if (badPath != null)
                {
                    return badPath;
                }

                // Names that differ only in case would land on the same file on Windows.
                if (!seen.Add(entry.FullName))
                {
                    return "EKLENTI_PAKET_YOL";
                }

                // Math.Max stops a declared compressed size of 0 from allowing nothing at all: it
                // is treated as 1, so such an entry may unpack to at most 200 bytes.
                if (entry.Length > MaxFileBytes || entry.Length > Math.Max(entry.CompressedLength, 1) * MaxRatio)
                {
                    return "EKLENTI_PAKET_COK_BUYUK";
                }
            }

            // Extraction starts only once every entry has passed the loop above, so a rejected
            // name or size leaves nothing written.
            var root = Path.GetFullPath(folder);
            var buffer = new byte[81920];
            foreach (var entry in files)
            {
                var target = Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = entry.Open();
                // FileMode.CreateNew throws IOException if the target already exists, and that
                // ends up as the write-failure code below.
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // An entry that unpacks larger than it declares is refused.
                    total += read;
                    // Example: an entry that declares 1,000 bytes but yields 1,500 stops on the
                    // first read that pushes the total past 1,000.
                    if (total > entry.Length)
                    {
                        return "EKLENTI_PAKET_COK_BUYUK";
                    }

                    output.Write(buffer, 0, read);
                }
            }

            return null;
        }
        catch (InvalidDataException)
        {
            // A damaged archive or entry header makes the zip library throw InvalidDataException,
            // which is mapped to the corrupt-package code.
            return "EKLENTI_PAKET_BOZUK";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write and permission errors, including an existing target file, come back as an
            // error code, not as an exception.
            return "EKLENTI_HAZIRLIK_YAZILAMADI";
        }
    }

    // Dizindeki dosyaların göreli yollarını '/' ayraçla verir; özet listesi ve imza
    // dosyası sayılmaz. Bir yeniden ayrıştırma noktası (bağlantı) bulunursa null döner.
    public static IReadOnlyList<string> Files(string directory)
    {
        // The trailing separator makes the slice below begin just after the root, so "/p/kod/a.py"
        // under "/p" becomes "kod/a.py".
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var paths = new List<string>();
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            // The first link found ends the walk with null, whether it is a file or a folder, and
            // VerifyFiles turns that null into a forbidden-content error.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }

            if (entry is not FileInfo file)
            {
                continue;
            }

            var rel = file.FullName[root.Length..].Replace(Path.DirectorySeparatorChar, '/');
            // Only the two names at the root are skipped; a file with the same name in a subfolder
            // is still listed.
            if (rel is "SHA256SUMS.txt" or SignatureFile)
            {
                continue;
            }

            paths.Add(rel);
        }

        return paths;
    }

    // hold verilirse doğrulanan dosyaların akışları açık bırakılıp listeye eklenir;
    // kapatmak çağıranın işidir.
    public static PluginFilesCheck VerifyFiles(
        string directory,
        PluginManifest manifest,
        IReadOnlyDictionary<string, UpdateSigningKey> keys,
        IReadOnlyCollection<string> revoked,
        List<FileStream> hold = null,
        DateTimeOffset? at = null,
        UpdateSignatureState state = null
    )
    {
        // Steps run in a set order: list files, size limits, strict decoding, folder listing,
        // signature check, then the per-file checks, and the first failure returns.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            var manifestPath = Path.Combine(root, "SHA256SUMS.txt");
            var detailsPath = Path.Combine(root, SignatureFile);
            // Both the hash list and its signature file must exist before anything is read.
            if (!File.Exists(manifestPath) || !File.Exists(detailsPath))
            {
                return PluginFilesCheck.Fail("EKLENTI_LISTE_YOK");
            }

            if (new FileInfo(manifestPath).Length > PluginTrust.MaxSumsBytes || new FileInfo(detailsPath).Length > PluginTrust.MaxSignatureBytes)
            {
                return PluginFilesCheck.Fail("EKLENTI_LISTE_BICIM");
            }

            string body;
            try
            {
                // The decoder throws on invalid UTF-8 rather than replacing bytes, so a malformed
                // list is refused, not read with altered text.
                body = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(manifestPath));
            }
            catch (DecoderFallbackException)
            {
                return PluginFilesCheck.Fail("EKLENTI_LISTE_BICIM");
            }

            // This listing goes to PluginTrust together with the list body, and links in the
            // folder are refused before that call.
            var paths = Files(root);
            if (paths == null)
            {
                return PluginFilesCheck.Fail("EKLENTI_PAKET_YASAKLI_ICERIK");
            }

            var verdict = PluginTrust.VerifyInnerList(body, File.ReadAllBytes(detailsPath), manifest, paths, keys, revoked, at, state);
            if (!verdict.Ok)
            {
                return PluginFilesCheck.Fail(verdict.Code);
            }

            // The list is parsed again here to get path and hash pairs; these are the pairs
            // returned on success.
            var entries = PluginTrust.ParseSums(body);
            // One 8-byte buffer is reused for every file; only the bytes actually read go to
            // RejectContent.
            var prefix = new byte[8];
            foreach (var (rel, expected) in entries)
            {
                var badPath = RejectPath(rel);
                if (badPath != null)
                {
                    return PluginFilesCheck.Fail(badPath);
                }

                // FileShare.Read lets other readers open the file but blocks writers while the
                // stream is open, which matters for streams kept in hold.
                var stream = new FileStream(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
                var kept = false;
                try
                {
                    if (stream.Length > MaxFileBytes)
                    {
                        return PluginFilesCheck.Fail("EKLENTI_PAKET_COK_BUYUK");
                    }

                    var read = stream.Read(prefix, 0, prefix.Length);
                    var badContent = RejectContent(rel, prefix.AsSpan(0, read), manifest.Runtime.Kind);
                    if (badContent != null)
                    {
                        return PluginFilesCheck.Fail(badContent);
                    }

                    // The hash is computed from the start, after the header read moved the
                    // position.
                    stream.Position = 0;
                    // The hex digest is compared ignoring case, so an upper-case hash in the list
                    // still matches.
                    if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return PluginFilesCheck.Fail("EKLENTI_DOSYA_OZETI");
                    }

                    // A kept stream is owned by the caller; on a later failure, streams already
                    // added to hold stay there open.
                    if (hold != null)
                    {
                        hold.Add(stream);
                        kept = true;
                    }
                }
                finally
                {
                    // Every stream not handed to hold is disposed, including on early returns from
                    // inside the try block.
                    if (!kept)
                    {
                        stream.Dispose();
                    }
                }
            }

            return new PluginFilesCheck(true, "EKLENTI_DOSYALAR_TAMAM", entries);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors during any step, such as a listed file that does not exist,
            // come back as one read-failure code.
            return PluginFilesCheck.Fail("EKLENTI_DOSYA_OKUNAMADI");
        }
    }
}

/// <summary>
/// Carries the verdict and, on success, the verified path and hash pairs.
/// </summary>
public sealed record PluginFilesCheck(bool Ok, string Code, IReadOnlyList<(string Path, string Sha256)> Files)
{
    /// <summary>
    /// Failures always carry an empty file list, so callers can read Files without checking for
    /// null.
    /// </summary>
    public static PluginFilesCheck Fail(string code) => new(false, code, Array.Empty<(string, string)>());
}

public sealed record PluginOperationSpec(string Name, bool NeedsUserAction);

/// <summary>
/// Groups the operations of one permission code with its per-minute number and byte limit;
/// Notification and Secret use 0 as their limit.
/// </summary>
public sealed record PluginPermissionSpec(
    string Code,
    IReadOnlyList<PluginOperationSpec> Operations,
    int PerMinute,
    long MaxFileBytes
)
{
    /// <summary>
    /// Matching is exact and case-sensitive; an unknown operation name gives null.
    /// </summary>
    public PluginOperationSpec Find(string operation) => Operations.FirstOrDefault(o => o.Name == operation);
}

public static class PluginPermissionCatalog
{
    public const long MaxFileBytes = 32L << 20; // 33_554_432 bayt
    public const int ChunkBytes = 4 << 20;      // 4_194_304 bayt
    public static readonly IReadOnlyList<string> AllowedExtensions = ["pdf", "xlsx", "csv", "txt", "json", "xml"];
    public static readonly IReadOnlyList<string> ImportOnlyExtensions = ["xls"];
    public static readonly IReadOnlyList<string> ExportOnlyExtensions = ["jpg", "jpeg", "png", "heic"];
    /// <summary>
    /// The import list holds the six shared extensions plus "xls", seven in all, and the export
    /// list holds the same six plus four image types, ten in all.
    /// </summary>
    public static readonly IReadOnlyList<string> ImportExtensions = [.. AllowedExtensions, .. ImportOnlyExtensions];
    public static readonly IReadOnlyList<string> ExportExtensions = [.. AllowedExtensions, .. ExportOnlyExtensions];
    public const long DocumentBytes = 8 << 20;
    public const long LargeBackupBytes = 512L << 20;
    public const long MirrorFileBytes = 256L << 20;
    public const long MailAttachmentBytes = 10L << 20;

    public const string Notification = "bildirim.goster";
    public const string FolderRead = "klasor.oku";
    public const string FolderWrite = "klasor.yaz";
    public const string FileIn = "dosya.ice_al";
    public const string FileOut = "dosya.disa_ver";
    public const string Document = "belge.yazdir";
    public const string Secret = "gizli.sakla";
    public const string LargeBackup = "yedek.buyuk";
    public const string BackupFolder = "yedek.klasor";
    public const string Mail = "eposta.gonder";
    public const string Background = "arkaplan.calis";
    public const string ExternalLink = "baglanti.ac";

    // Çalışma zamanı kapıları; izin kataloğunda satırları yoktur.
    public static readonly IReadOnlySet<string> HostGates = new HashSet<string>(StringComparer.Ordinal) { Background, ExternalLink };

    /// <summary>
    /// Ten permission codes have rows here; Background and ExternalLink do not and are known only
    /// through HostGates.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PluginPermissionSpec> AllSpecs = new Dictionary<string, PluginPermissionSpec>(StringComparer.Ordinal)
    {
        [Notification] = new(Notification, [new PluginOperationSpec("bildirim_goster", false)], 6, 0),
        [FolderRead] = new(
            FolderRead,
            [
                new PluginOperationSpec("klasor_sec", true),
                new PluginOperationSpec("listele", false),
                new PluginOperationSpec("oku", false),
            ],
            600,
            MaxFileBytes
        ),
        [FolderWrite] = new(
            FolderWrite,
            [new PluginOperationSpec("klasor_sec", true), new PluginOperationSpec("yaz", false)],
            600,
            MaxFileBytes
        ),
        [FileIn] = new(
            FileIn,
            [
                new PluginOperationSpec("sec_ve_oku", true),
                new PluginOperationSpec("oku_parca", false),
            ],
            600,
            MaxFileBytes
        ),
        [FileOut] = new(
            FileOut,
            [
                new PluginOperationSpec("kaydet", true),
                new PluginOperationSpec("kaydet_parca", false),
            ],
            600,
            MaxFileBytes
        ),
        [Document] = new(
            Document,
            [
                new PluginOperationSpec("pdf_uret", false),
                new PluginOperationSpec("pdf_kaydet", true),
                new PluginOperationSpec("onizle", true),
            ],
            30,
            DocumentBytes
        ),
        [Secret] = new(Secret, [new PluginOperationSpec("anahtar_al", false)], 6, 0),
        [LargeBackup] = new(
            LargeBackup,
            [
                new PluginOperationSpec("yedek_disa_ver", true),
                new PluginOperationSpec("yedek_teslim", false),
                new PluginOperationSpec("yedek_ice_al", true),
            ],
            6,
            LargeBackupBytes
        ),
        [Mail] = new(
            Mail,
            [
                new PluginOperationSpec("durum", false),
                new PluginOperationSpec("hesap_ac", true),
                new PluginOperationSpec("hesap_sil", true),
                new PluginOperationSpec("dene", true),
                new PluginOperationSpec("toplu_onay", true),
                new PluginOperationSpec("gonder", false),
            ],
            30,
            MailAttachmentBytes
        ),
        [BackupFolder] = new(
            BackupFolder,
            [
                new PluginOperationSpec("otomatik_esitle", false),
                new PluginOperationSpec("klasor_goster", true),
                new PluginOperationSpec("yol", false)
            ],
            2,
            MirrorFileBytes
        ),
    };

    // Ertelenmiş izinler kapalıyken kataloğun dağıtılan alt kümesi.
    private static readonly IReadOnlyDictionary<string, PluginPermissionSpec> ShippedSpecs = AllSpecs
        .Where(p => !PluginDeferredPermissions.Codes.Contains(p.Key))
        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>
    /// The flag is read on every access, while ShippedSpecs was built once from the deferred codes,
    /// so switching the flag changes which set callers see.
    /// </summary>
    public static IReadOnlyDictionary<string, PluginPermissionSpec> Specs => PluginDeferredPermissions.Enabled ? AllSpecs : ShippedSpecs;

    /// <summary>
    /// Host gates are not capabilities, so "arkaplan.calis" returns false here, and a code left out
    /// by the deferred set is false while that set is off.
    /// </summary>
    public static bool IsCapability(string permission) => Specs.ContainsKey(permission);

    /// <summary>
    /// Accepts any code in the current catalog plus the two host gates, so "baglanti.ac" is
    /// recorded even though it has no spec.
    /// </summary>
    public static bool IsRecorded(string permission) => IsCapability(permission) || HostGates.Contains(permission);
}
