namespace BraviVo.Core.Plugins;

using System.IO;
using System.Text;
using System.Text.Json;

/// <summary>
/// Layout: plugins/&lt;id&gt;/surumler/&lt;version&gt;/ immutable code, beside it THAT PLUGIN'S OWN data directory
/// plugins/&lt;id&gt;/veri/, and plugins/&lt;id&gt;/etkin.json, the active-version pointer, written last.
/// Integrity is verified per activation.
/// </summary>
public sealed partial class PluginStore {
    public const string PointerFile = "etkin.json";
    public const string VersionsFolder = "surumler";
    public const string DataFolder = "veri";
    public const string StagingFolder = ".hazirlik"; // plugins/.hazirlik (under the single-instance lock)
    public const string StagingFiles = "dosyalar";   // plugins/.hazirlik/<dir>/dosyalar: extraction target
    public const string JournalFile = "eklenti-islem.json";
    public const string LockFile = ".kilit";
    public const string CatalogFile = "katalog.json";
    public const string SignatureStateFile = "imza-durumu.json";
    public const string SchemaClaimsFile = "sema-sahipleri.json";
    public const string DeletionFolder = ".silinecek"; // plugins/.silinecek/<id>.json: data deletion decided at uninstall
    public const string FailedFile = "basarisiz.json"; // last start-verification failure (version, time) for the detail view
    public const int KeptVersions = 2; // current + one previous
    public const string ResetStage = "sifirla";

    private readonly IReadOnlyDictionary<string, UpdateSigningKey>? _keys;
    private readonly Func<IReadOnlyCollection<string>> _revoked;
    private readonly Func<DateTimeOffset> _now;

    public PluginStore(string root, IReadOnlyDictionary<string, UpdateSigningKey>? keys = null, Func<IReadOnlyCollection<string>>? revoked = null,
                       Func<DateTimeOffset>? now = null) {
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        _keys = keys;
        _revoked = revoked ?? (() => Array.Empty<string>());
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public string Root { get; }
    public string PluginFolder(string id) => Path.Combine(Root, Checked(id));
    public string VersionFolder(string id, string version) => Path.Combine(PluginFolder(id), VersionsFolder, version);
    public string DataDirectory(string id) => Path.Combine(PluginFolder(id), DataFolder);
    public string PointerPath(string id) => Path.Combine(PluginFolder(id), PointerFile);
    public string JournalPath => Path.Combine(Root, JournalFile);
    public string CatalogPath => Path.Combine(Root, CatalogFile);
    public string SignatureStatePath => Path.Combine(Root, SignatureStateFile);
    public string SchemaClaimsPath => Path.Combine(Root, SchemaClaimsFile);
    private string DeletionPath(string id) => Path.Combine(Root, DeletionFolder, Checked(id) + ".json");

    // Schema ownership: a schema code belongs to one plugin at a time. The claim is DURABLE
    // (sema-sahipleri.json): it survives uninstall, so a different plugin cannot take the code
    // while the previous owner's data may still remain.

    // Claim registry: sema-sahipleri.json (schema code -> {kimlik, ad}). A missing or
    // unreadable file simply means no claims.
    public IReadOnlyList<PluginSchemaClaim> SchemaClaims() {
        try {
            if (!File.Exists(SchemaClaimsPath)) {
                return Array.Empty<PluginSchemaClaim>();
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(SchemaClaimsPath));
            var claims = new List<PluginSchemaClaim>();
            foreach (var prop in doc.RootElement.EnumerateObject()) {
                // A missing "kimlik" throws KeyNotFoundException and makes the whole file count as
                // having no claims, not just that entry.
                string id = prop.Value.GetProperty("kimlik").GetString()!;
                string? name = prop.Value.TryGetProperty("ad", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                if (id != null && PluginManifestValidator.IsPluginId(id) && IsSchemaCode(prop.Name)) {
                    claims.Add(new PluginSchemaClaim(prop.Name, id, name ?? id));
                }
            }
            return claims;
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException) {
            return Array.Empty<PluginSchemaClaim>(); // unreadable => no claims (treated as unclaimed)
        }
    }

    public string? SchemaOwner(string schema) {
        string? id = SchemaClaims().FirstOrDefault(c => c.Schema == schema)?.Id;
        // With no recorded claim, an installed plugin that declares the schema in its manifest
        // counts as the owner.
        if (id is null) {
            // no claim: an installed plugin's own manifest declares its schema
            var owner = List().FirstOrDefault(p => p.Manifest.Data.Schema == schema);
            if (owner is null) {
                return null;
            }
            id = owner.Id;
        }
        return id;
    }
    private void WriteClaims(IEnumerable<PluginSchemaClaim> claims) => WriteAtomic(SchemaClaimsPath, Json(w => {
        foreach (var c in claims.OrderBy(c => c.Schema, StringComparer.Ordinal)) {
            w.WriteStartObject(c.Schema);
            w.WriteString("kimlik", c.Id);
            w.WriteString("ad", c.Name);
            w.WriteEndObject();
        }
    }));

    // Claims the manifest's schema code for its plugin; false when another plugin owns the code.
    public bool ClaimSchema(PluginManifest manifest) {
        var claims = SchemaClaims().ToList();
        var current = claims.FirstOrDefault(c => c.Schema == manifest.Data.Schema);
        // A claim by another plugin wins even if this manifest declares the same code; an existing
        // claim is rewritten only when the display name changed.
        if (current is not null && current.Id != manifest.Id) {
            return false;
        }
        if (current is not null && current.Name == manifest.Name) {
            return true; // already claimed with the same name: nothing to write
        }
        claims.RemoveAll(c => c.Schema == manifest.Data.Schema);
        claims.Add(new PluginSchemaClaim(manifest.Data.Schema, manifest.Id, manifest.Name));
        // A failed write still returns true: the plugin does own the code, and the claim is
        // written again on the next open.
        try {
            WriteClaims(claims);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // the claim is written on a later open
        }
        return true;
    }

    private void ReleaseSchema(string id, string schema) {
        var claims = SchemaClaims();
        var remaining = claims.Where(c => !(c.Schema == schema && c.Id == id)).ToList();
        // Nothing to release leaves the file untouched.
        if (remaining.Count == claims.Count) {
            return;
        }
        try {
            WriteClaims(remaining);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // the claim lingers
        }
    }

    // ---- pending data deletion: one marker file per plugin ----
    // Stage "sifirla" (ResetStage): the plugin's data is erased by ResetData; the pointer and
    // versions stay. Stage "dosya": the whole plugin folder is removed at the next host startup
    // (Recover), together with its keys and its schema claim.
    public void MarkForDeletion(PluginDeletion deletion) => WriteAtomic(DeletionPath(deletion.Id), Json(w => {
        w.WriteString("kimlik", deletion.Id); w.WriteString("sema", deletion.Schema);
        w.WriteString("ad", deletion.Name); w.WriteString("asama", deletion.Stage);
    }));

    public IReadOnlyList<PluginDeletion> PendingDeletions() {
        string folder = Path.Combine(Root, DeletionFolder);
        if (!Directory.Exists(folder)) {
            return Array.Empty<PluginDeletion>();
        }
        return Directory.EnumerateFiles(folder, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
            .Where(PluginManifestValidator.IsPluginId).Select(PendingDeletion).OfType<PluginDeletion>().ToList();
    }

    public void ClearDeletion(string id) => TryDeleteFile(DeletionPath(id));

    // Erases a resetting plugin's data (veri, veri.* copies and its protected keys); the pointer and
    // the versions stay. Returns an error code when no reset is pending or the erase did not complete.
    public string? ResetData(string id) {
        var pending = PendingDeletion(id);
        if (pending is null || pending.Stage != ResetStage) {
            return "EKLENTI_VERI_SILINEMEDI";
        }
        TryDeleteTree(DataDirectory(id), PluginFolder(id));
        foreach (var leftover in DataCopies(id)) {
            if (leftover is DirectoryInfo dir) {
                TryDeleteTree(dir.FullName, PluginFolder(id));
            } else {
                TryDeleteFile(leftover.FullName);
            }
        }
        // verify the outcome: data folder, copies and keys must all be gone
        if (Directory.Exists(DataDirectory(id)) || DataCopies(id).Count > 0 || RemoveKey(id) is not null) {
            return "EKLENTI_VERI_SILINEMEDI";
        }
        ClearDeletion(id);
        return null;
    }

    // "veri.*" entries beside the data folder (copies set aside by data operations). A linked or
    // missing plugin folder, or one that cannot be listed, yields none.
    private List<FileSystemInfo> DataCopies(string id) {
        try {
            var folder = new DirectoryInfo(PluginFolder(id));
            // A linked plugin folder yields no copies, so nothing is deleted through the link.
            if (!folder.Exists || folder.LinkTarget is not null) {
                return [];
            }
            return folder.EnumerateFileSystemInfos("veri.*")
                .Where(e => e.Name.StartsWith("veri.", StringComparison.Ordinal)).ToList();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return [];
        }
    }

    // Completes a file-stage deletion: the plugin folder, its keys and its schema claim go.
    public string? FinishDeletion(string id) {
        var deletion = PendingDeletion(id);
        if (deletion is null || deletion.Stage != "dosya") {
            return "EKLENTI_KALDIRMA";
        }
        // The folder goes first and the keys next; the schema claim is released and the marker
        // cleared only when both succeeded, so a partial removal is retried at the next startup.
        string? remove = RemoveAll(id);
        if (remove is not null) {
            return remove;
        }
        remove = RemoveKey(id);
        if (remove is not null) {
            return remove;
        }
        ReleaseSchema(id, deletion!.Schema);
        ClearDeletion(id);
        return null;
    }

    // Remove the plugin's protected key(s) under "gizli": exact "<id>.dpapi" plus any
    // "<id>.dpapi.*" files. Returns EKLENTI_KALDIRMA when a file could not be deleted or the
    // folder cannot be listed.
    private string? RemoveKey(string id) {
        var folder = new DirectoryInfo(Path.Combine(Root, "gizli"));
        try {
            if (!folder.Exists) {
                return null;
            }
            // A linked key folder is reported as a failure rather than deleted through.
            if (folder.LinkTarget is not null) {
                return "EKLENTI_KALDIRMA"; // link: never follow/delete out of it
            }
            string key = Checked(id) + ".dpapi";
            bool clean = true;
            // Matches "<id>.dpapi" exactly or "<id>.dpapi." followed by more, so one plugin's keys
            // are never confused with those of an id that merely starts the same way.
            foreach (var file in folder.EnumerateFiles().Where(f => f.Name == key || f.Name.StartsWith(key + ".", StringComparison.Ordinal))) {
                try {
                    file.Delete();
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    clean = false;
                }
            }
            return clean ? null : "EKLENTI_KALDIRMA";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return "EKLENTI_KALDIRMA"; // cannot even list => cannot prove removal happened
        }
    }

    public IReadOnlyList<PluginLeftover> Leftovers() {
        var installed = List().Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var pendingByPlugin = PendingDeletions().ToDictionary(d => d.Id, StringComparer.Ordinal);
        var leftovers = new List<PluginLeftover>();
        // every schema code claimed by a plugin that is no longer installed
        foreach (var claim in SchemaClaims().Where(c => !installed.Contains(c.Id))) {
            leftovers.Add(new PluginLeftover(claim.Id, claim.Schema, claim.Name, pendingByPlugin.ContainsKey(claim.Id)));
        }
        // a pending deletion of a plugin that is no longer installed and has no claim listed above
        foreach (var deletion in pendingByPlugin.Values.Where(d => !installed.Contains(d.Id))
                 .Where(d => leftovers.All(l => l.Id != d.Id))) {
            leftovers.Add(new PluginLeftover(deletion.Id, deletion.Schema, deletion.Name, true));
        }
        return leftovers.OrderBy(l => l.Id, StringComparer.Ordinal).ToList();
    }

    // a schema code: 2-31 characters, a lowercase letter first, then lowercase letters, digits or underscores
    private static bool IsSchemaCode(string code) => code is not null
        && code.Length is >= 2 and <= 31 && code[0] is >= 'a' and <= 'z'
        && code.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');

    private static string Checked(string id) =>
        PluginManifestValidator.IsPluginId(id) ? id : throw new ArgumentException("EKLENTI_KIMLIK", nameof(id));

    // Single-instance lock on the store: FileShare.None, the file is deleted on close.
    public IDisposable? TryLock() {
        try {
            Directory.CreateDirectory(Root);
            // FileShare.None makes a second opener fail with IOException, which means null here;
            // DeleteOnClose removes the lock file when it is disposed.
            return new FileStream(Path.Combine(Root, LockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    public PluginJournal? ReadJournal() {
        try {
            if (!File.Exists(JournalPath)) {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(JournalPath));
            var root = doc.RootElement;
            var journal = new PluginJournal(root.GetProperty("islem").GetString()!, root.GetProperty("kimlik").GetString()!,
                root.GetProperty("surum").GetString()!, root.GetProperty("asama").GetString()!, root.GetProperty("zaman").GetDateTimeOffset());
            // An entry whose id or version is invalid is ignored entirely, so Recover never builds
            // paths from it.
            return PluginManifestValidator.IsPluginId(journal.Id) && ReleaseFiles.IsReleaseVersion(journal.Version) ? journal : null;
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException or FormatException) {
            return null;
        }
    }

    private void WriteJournal(PluginJournal? journal) {
        if (journal is null) {
            TryDeleteFile(JournalPath);
            return;
        }
        WriteAtomic(JournalPath, Json(w => {
            w.WriteString("islem", journal.Operation);
            w.WriteString("kimlik", journal.Id);
            w.WriteString("surum", journal.Version);
            w.WriteString("asama", journal.Stage);
            w.WriteString("zaman", journal.At);
        }));
    }

    // Startup recovery: undoes an interrupted placement, clears staging and finishes file-stage deletions.
    public PluginJournal? Recover() {
        var journal = ReadJournal();
        if (journal is not null) {
            // If the pointer already names the journalled version, the placement committed and
            // only the journal is left to clear; otherwise a "yerlestir" entry means the folder
            // was moved but never activated.
            if (ReadPointer(journal.Id)?.Version == journal.Version) {
                // pointer already names the new version: the placement completed.
            } else if (journal.Stage == "yerlestir") {
                TryDeleteTree(VersionFolder(journal.Id, journal.Version), PluginFolder(journal.Id));
            }
            WriteJournal(null);
        }
        // Staging is always wiped at startup; this relies on the single-instance lock so that no
        // other instance is extracting into it.
        TryDeleteTree(Path.Combine(Root, StagingFolder), Root);
        // Only "dosya" deletions finish here; "sifirla" markers stay until ResetData runs.
        foreach (var deletion in PendingDeletions().Where(d => d.Stage == "dosya")) {
            FinishDeletion(deletion.Id);
        }
        return journal;
    }

    public string NewStaging(string id, string version) {
        // A random suffix keeps parallel or repeated stagings of the same id and version apart.
        string folder = Path.Combine(Root, StagingFolder, Checked(id) + "-" + version + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, StagingFiles));
        return folder;
    }

    public void DiscardStaging(string staging) {
        string root = Path.Combine(Root, StagingFolder);
        TryDeleteTree(staging, root);
    }

    public PluginPointer? ReadPointer(string id) {
        try {
            string path = PointerPath(id);
            // A pointer larger than 4096 bytes counts as missing, so a corrupt or padded file
            // cannot force a large read.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            string version = root.GetProperty("surum").GetString()!;
            string? manifest = root.GetProperty("eklenti_json_sha256").GetString();
            string? previous = root.TryGetProperty("onceki", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            // The manifest hash must be 64 characters, the length of a lowercase hex SHA-256; any
            // invalid field makes the pointer unreadable, and so the plugin counts as not
            // installed.
            if (!ReleaseFiles.IsReleaseVersion(version) || manifest is null || manifest.Length != 64 || (previous is not null && !ReleaseFiles.IsReleaseVersion(previous))) {
                return null;
            }
            return new PluginPointer(version, manifest, previous, root.GetProperty("zaman").GetDateTimeOffset()) {
                VerifiedAt = root.TryGetProperty("dogrulama_zamani", out var v) && v.ValueKind == JsonValueKind.String ? v.GetDateTimeOffset() : null,
                PreviousVerifiedAt = previous is not null && root.TryGetProperty("onceki_dogrulama_zamani", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetDateTimeOffset() : null
            };
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException or FormatException) {
            return null;
        }
    }

    private void WritePointer(string id, PluginPointer pointer) {
        WriteAtomic(PointerPath(id), Json(w => {
            w.WriteString("surum", pointer.Version);
            w.WriteString("eklenti_json_sha256", pointer.ManifestSha256);
            if (pointer.Previous is null) {
                w.WriteNull("onceki");
            } else {
                w.WriteString("onceki", pointer.Previous);
            }
            w.WriteString("zaman", pointer.At);
            if (pointer.VerifiedAt is { } verifiedAt) {
                w.WriteString("dogrulama_zamani", verifiedAt);
            }
            // The previous verification time is written only along with a previous version,
            // matching how ReadPointer ignores it otherwise.
            if (pointer.Previous is not null && pointer.PreviousVerifiedAt is { } previousVerifiedAt) {
                w.WriteString("onceki_dogrulama_zamani", previousVerifiedAt);
            }
        }));
    }

    public IReadOnlyList<PluginInstalled> List() {
        var result = new List<PluginInstalled>();
        if (!Directory.Exists(Root)) {
            return result;
        }
        foreach (string folder in Directory.EnumerateDirectories(Root)) {
            string name = Path.GetFileName(folder);
            if (!PluginManifestValidator.IsPluginId(name)) {
                continue;
            }
            var installed = Installed(name);
            if (installed is not null) {
                result.Add(installed);
            }
        }
        return result.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
    }

    public PluginInstalled? Installed(string id) {
        var pointer = ReadPointer(id);
        if (pointer is null) {
            return null;
        }
        var manifest = ReadManifest(VersionFolder(id, pointer.Version), out string sha);
        // The plugin counts as installed only if the manifest in the active folder matches the
        // pointer's id, version and hash; any mismatch hides the plugin from List.
        return manifest is not null && manifest.Id == id && manifest.Version == pointer.Version && sha == pointer.ManifestSha256
            ? new PluginInstalled(id, manifest, pointer) : null;
    }

    public static PluginManifest? ReadManifest(string folder, out string sha256) {
        sha256 = "";
        try {
            string path = Path.Combine(folder, "eklenti.json");
            if (!File.Exists(path) || new FileInfo(path).Length > PluginManifestValidator.MaxManifestBytes) {
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // The hash covers the raw file bytes, so it is computed before parsing and matches the
            // pointer even when the JSON itself is invalid.
            sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            var parsed = PluginManifestValidator.Parse(bytes);
            return parsed.Ok ? parsed.Manifest : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    public PluginOpenResult Open(string id) {
        var pointer = ReadPointer(id);
        if (pointer is null) {
            return new(false, "EKLENTI_KURULU_DEGIL", null);
        }
        string folder = VersionFolder(id, pointer.Version);
        // verify the full version-folder chain: no reparse point anywhere between the root and the files
        try {
            // Walks from the version folder up through each parent while the path is no shorter
            // than Root, so the root and every folder between it and the code are checked; a
            // reparse point anywhere in that chain could redirect loading to files outside the
            // store.
            for (var dir = new DirectoryInfo(folder); dir is not null && dir.FullName.Length >= Root.Length; dir = dir.Parent) {
                if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0) {
                    return new(false, "EKLENTI_KOD_BUTUNLUK", null);
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return new(false, "EKLENTI_KOD_BUTUNLUK", null);
        }
        var manifest = ReadManifest(folder, out string sha256);
        if (manifest is null || manifest.Id != id || manifest.Version != pointer.Version || sha256 != pointer.ManifestSha256) {
            return new(false, "EKLENTI_KOD_BUTUNLUK", null);
        }
        var files = new List<FileStream>();
        // the opened streams are handed over with the result: what is verified is what runs
        var check = PluginPackage.VerifyFiles(folder, manifest, _keys, _revoked(), files, pointer.CheckedAt, null);
        if (!check.Ok) {
            foreach (var stream in files) {
                stream.Dispose();
            }
            return new(false, "EKLENTI_KOD_BUTUNLUK", null);
        }
        // the schema code must belong to this plugin
        if (!ClaimSchema(manifest)) {
            foreach (var stream in files) {
                stream.Dispose();
            }
            return new(false, "EKLENTI_SEMA_AYRILMIS", null);
        }
        var installation = new PluginInstallation(manifest, sha256, folder, DataDirectory(id));
        Directory.CreateDirectory(DataDirectory(id));
        return new(true, "EKLENTI_KOD_TAMAM", new PluginOpened(installation, check.Files, files));
    }

    // Whether the active version's signed SHA256SUMS.txt still verifies against the signing keys and
    // the revoked list. Any missing, oversized or unreadable file means it does not stand.
    public bool SignatureStands(string id, IReadOnlyCollection<string> revoked) {
        var pointer = ReadPointer(id);
        if (pointer is null) {
            // With no pointer there is no active code to verify, so nothing is reported as
            // revoked.
            return true;
        }
        try {
            string folder = VersionFolder(id, pointer.Version);
            string sums = Path.Combine(folder, "SHA256SUMS.txt");
            string signature = Path.Combine(folder, "SHA256SUMS.txt.imza");
            if (!File.Exists(sums) || !File.Exists(signature)) {
                return false;
            }
            if (new FileInfo(sums).Length > PluginTrust.MaxSumsBytes || new FileInfo(signature).Length > PluginTrust.MaxSignatureBytes) {
                return false;
            }
            string text;
            try {
                // Strict UTF-8 decoding rejects invalid bytes; the hash is then taken over the
                // re-encoded text.
                text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(sums));
            } catch (DecoderFallbackException) {
                return false;
            }
            string sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            return UpdateSignature.VerifyPackage(File.ReadAllBytes(signature), sha256, PluginTrust.SumsLogicalName(id, pointer.Version), _keys, revoked, null, pointer.CheckedAt);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    // Moves the staged files into the version folder and switches the pointer to it; the previous
    // version is kept for rollback and older ones are pruned.
    public string? Place(string staging, PluginManifest manifest, string operation, DateTimeOffset? verifiedAt = null) {
        string id = manifest.Id;
        string selectedPath = Path.Combine(staging, StagingFiles);
        string destination = VersionFolder(id, manifest.Version);
        var currentPointer = ReadPointer(id);
        var selectedManifest = ReadManifest(selectedPath, out string selectedSha256);
        if (selectedManifest is null || selectedManifest.Id != id || selectedManifest.Version != manifest.Version) {
            return "EKLENTI_HAZIRLIK_BOZUK";
        }
        try {
            // The journal is written before anything moves, with stage "yerlestir"; if the process
            // dies before the pointer is switched, Recover sees a pointer that does not name this
            // version and deletes the half-placed folder.
            WriteJournal(new PluginJournal(operation, id, manifest.Version, "yerlestir", _now()));
            Directory.CreateDirectory(Path.Combine(PluginFolder(id), VersionsFolder));
            if (Directory.Exists(destination)) {
                // Reinstalling the version that is already active: the pointer is removed first,
                // so it never names a folder that is being deleted and rebuilt.
                if (currentPointer?.Version == manifest.Version) {
                    DeletePointer(id);
                }
                TryDeleteTree(destination, PluginFolder(id));
                // A destination that survived deletion cannot be replaced by the move, so
                // placement stops instead of mixing old and new files.
                if (Directory.Exists(destination)) {
                    return "EKLENTI_YERLESTIRME";
                }
            }
            Directory.Move(selectedPath, destination);
            // The previous slot moves only when the active version actually changes. Example:
            // active 1.2 with previous 1.1, installing 1.3 gives 1.3 with previous 1.2;
            // reinstalling 1.2 keeps previous 1.1 and its verification time.
            bool changed = currentPointer is not null && currentPointer.Version != manifest.Version;
            string? nextPrevious = changed ? currentPointer!.Version : currentPointer?.Previous;
            DateTimeOffset? nextPreviousCheck = changed ? currentPointer!.CheckedAt : currentPointer?.PreviousVerifiedAt;
            var committedAt = _now();
            // The pointer is written only after the code is in place, so a reader never sees a
            // pointer to a missing folder; the journal is cleared afterwards, and Prune runs last
            // because it reads the new pointer to decide what to keep.
            WritePointer(id, new PluginPointer(manifest.Version, selectedSha256, nextPrevious, committedAt) {
                VerifiedAt = verifiedAt ?? committedAt,
                PreviousVerifiedAt = nextPreviousCheck
            });
            WriteJournal(null);
            Prune(id);
            return null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return "EKLENTI_YERLESTIRME";
        }
    }

    // Rollback to the retained previous version: the current version's code is removed, data stays.
    public string? Revert(string id) {
        var current = ReadPointer(id);
        string? previous = current?.Previous;
        if (previous is null) {
            return "EKLENTI_ONCEKI_YOK";
        }
        var manifest = ReadManifest(VersionFolder(id, previous), out string sha256);
        if (manifest is null || manifest.Version != previous) {
            return "EKLENTI_ONCEKI_YOK"; // kept version vanished (e.g. manual deletion): not revertable any more
        }
        // The reverted pointer has no previous version, so a second revert is not possible; the
        // old previous verification time becomes the active one.
        WritePointer(id, new PluginPointer(previous, sha256, null, _now()) { VerifiedAt = current!.PreviousVerifiedAt });
        // The pointer is switched before the newer code is removed, so a failed delete leaves an
        // unused folder, never a pointer to missing code.
        TryDeleteTree(VersionFolder(id, current!.Version), PluginFolder(id));
        return null;
    }

    private void Prune(string id) {
        var pointer = ReadPointer(id);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        // With no readable pointer, nothing is kept and every version folder is deleted.
        if (pointer is not null) {
            keep.Add(pointer.Version);
            if (pointer.Previous is not null) {
                keep.Add(pointer.Previous);
            }
        }
        string versions = Path.Combine(PluginFolder(id), VersionsFolder);
        if (!Directory.Exists(versions)) {
            return;
        }
        foreach (string folder in Directory.EnumerateDirectories(versions)) {
            if (!keep.Contains(Path.GetFileName(folder))) {
                TryDeleteTree(folder, PluginFolder(id));
            }
        }
    }

    // Removes the pointer and the code of ALL versions; veri and the keys remain under plugins/<id>.
    public string? RemoveCode(string id) {
        DeletePointer(id);
        TryDeleteTree(Path.Combine(PluginFolder(id), VersionsFolder), PluginFolder(id));
        // Success is judged by the versions folder being gone; veri and the keys are not touched.
        return Directory.Exists(Path.Combine(PluginFolder(id), VersionsFolder)) ? "EKLENTI_KALDIRMA" : null;
    }

    public string? RemoveAll(string id) {
        DeletePointer(id);
        TryDeleteTree(PluginFolder(id), Root);
        return Directory.Exists(PluginFolder(id)) ? "EKLENTI_KALDIRMA" : null;
    }

    public bool HasData(string id) => Directory.Exists(DataDirectory(id));

    public string? FailedVersion(string id) {
        try {
            string path = Path.Combine(PluginFolder(id), FailedFile);
            if (!File.Exists(path) || new FileInfo(path).Length > 1024) {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            string? version = doc.RootElement.GetProperty("surum").GetString();
            return ReleaseFiles.IsReleaseVersion(version) ? version : null;
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException) {
            return null;
        }
    }

    public void MarkFailed(string id, string version) {
        try {
            WriteAtomic(Path.Combine(PluginFolder(id), FailedFile), Json(w => {
                w.WriteString("surum", version);
                w.WriteString("zaman", _now());
            }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // the failure marker is informational only
        }
    }

    private void DeletePointer(string id) => TryDeleteFile(PointerPath(id));

    public static byte[] Json(Action<Utf8JsonWriter> body) {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true })) {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static void WriteAtomic(string path, byte[] bytes) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name beside the target, flushed to disk and then moved over it, so
        // readers see either the old file or the whole new one.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }

    private static void TryDeleteFile(string path) {
        try {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // the file is left in place
        }
    }

    private void TryDeleteTree(string path, string within) {
        try {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string bound = Path.GetFullPath(within).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both bounds are required: the path must lie under the caller's folder and strictly
            // under Root, so a bad id or version can never delete Root itself or anything outside
            // it.
            if (!full.StartsWith(bound, StringComparison.OrdinalIgnoreCase) || !full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            var dir = new DirectoryInfo(full);
            if (!dir.Exists) {
                return;
            }
            DeleteNoFollow(dir);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // whatever could not be erased is left in place
        }
    }

    // Delete a tree NEVER following a reparse point: a junction/linked directory is unlinked
    // in place — deletion must not traverse into reparse targets (that would
    // erase files outside the tree)
    private static void DeleteNoFollow(DirectoryInfo dir) {
        // A linked directory is removed as a link only, without enumerating it, so files in its
        // target are untouched.
        if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) {
            dir.Delete(false);
            return;
        }
        foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos()) {
            if (entry is DirectoryInfo sub) {
                DeleteNoFollow(sub);
            } else {
                // Read-only files would make Delete fail, so the attribute is cleared first.
                if ((entry.Attributes & FileAttributes.ReadOnly) != 0) {
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                }
                entry.Delete();
            }
        }
        dir.Delete(false);
    }

    public static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes);
}
