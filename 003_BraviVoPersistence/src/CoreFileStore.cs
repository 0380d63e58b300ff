/*
 * Keeps application settings, catalog anti-rollback rows and release state in one JSON settings
 * file, and keeps history events in a separate file with one event per line, both inside one
 * folder. Open builds the store, then either imports legacy data, writes a fresh file or reads the
 * existing one, and falls back to an in-memory store on failure. Settings and catalog rows live in
 * two sorted maps guarded by one lock. Each save changes a map and then rewrites the whole
 * settings file through a temp file and replace. Plan, consent and journal calls are passed to an
 * in-memory store and are not written to disk.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Persistence;

/// <summary>Core-owned non-authoritative file store (DB-04A).</summary>
public sealed class CoreFileStore : IAppStore, IUpdateStateStore
{
    /// <summary>
    /// A file whose sema number is above this makes TryRead report Newer, and Open then returns a
    /// newer-schema memory store; a number below this is treated as damaged.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string SettingsFileName = "ayarlar.json";
    public const string EventsFileName = "gecmis.jsonl";
    /// <summary>
    /// Upper bound on the events kept by loading, purging and legacy import, applied after the
    /// retention cutoff.
    /// </summary>
    private const int MaxEvents = 200;
    /// <summary>
    /// Appending triggers a purge only once the events file exceeds 262144 bytes, so trimming does
    /// not run on every append.
    /// </summary>
    private const long CompactAtBytes = 256 * 1024;
    /// <summary>
    /// When the store opens, corrupt copies whose timestamp suffix is older than this many days are
    /// deleted.
    /// </summary>
    public const int CorruptCopyRetentionDays = 30;
    /// <summary>
    /// Release state is stored in the values map under this key, beside the settings keys; TryRead
    /// keeps it as the only non-settings key.
    /// </summary>
    private const string ReleaseStateKey = "update.releaseState";

    private readonly IClock _clock;
    /// <summary>
    /// Time of a legacy import. It survives rereads and every Write stores it as icAktarildi; it
    /// stays null when nothing was imported.
    /// </summary>
    private string? _importedAt;
    public string FolderPath { get; }
    public string SettingsPath => Path.Combine(FolderPath, SettingsFileName);
    public string EventsPath => Path.Combine(FolderPath, EventsFileName);
    /// <summary>
    /// Set to "store.recreated" whenever a damaged or missing primary forces a rebuild from the
    /// backup or from empty.
    /// </summary>
    public string Status { get; private set; } = "store.ok";
    public bool ImportedLegacy { get; private set; }

    /// <summary>
    /// One lock serializes file access and map changes across the public methods. Monitor locks are
    /// reentrant, so LoadEvents can reach LoadSettings through Cutoff while it holds the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Plans, consents and journal entries are delegated here, so they last only as long as this
    /// object.
    /// </summary>
    private readonly InMemoryAppStore _plans = new("store.memory");
    /// <summary>
    /// Holds the raw JSON text for each key; ordinal sorting gives the written file a stable key
    /// order.
    /// </summary>
    private readonly SortedDictionary<string, string> _values = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, CatalogRow> _catalogs = new(StringComparer.Ordinal);

    private CoreFileStore(string folder, IClock clock)
    {
        FolderPath = folder;
        _clock = clock;
    }

    public static string DefaultDirectory => AppIdentity.DataPath("cekirdek");

    /// <summary>Never throws; failures honestly degrade to a memory store (Core-owned path).</summary>
    public static IAppStore Open(string directory, IClock clock, string? legacyDatabase = null)
    {
        try
        {
            // The directory is resolved to an absolute path once, so SettingsPath and EventsPath
            // stay fixed even if the working directory changes later.
            var store = new CoreFileStore(Path.GetFullPath(directory), clock);
            Directory.CreateDirectory(store.FolderPath);
            // Load runs before the cleanup. Any file Load quarantines gets the current stamp, so
            // the cleanup keeps it.
            store.Load(legacyDatabase);
            store.RemoveOldCorruptCopies();
            return store;
        }
        catch (CoreNewerSchemaException)
        {
            // A newer-schema file is left on disk untouched, because this memory store never
            // writes it.
            return new InMemoryAppStore("store.newer_schema");
        }
        catch (Exception)
        {
            // Other failures, such as a failed import readback or an IO or permission error, also
            // degrade to memory, which keeps Open from throwing.
            return new InMemoryAppStore("store.unavailable");
        }
    }

    /// <summary>
    /// Picks one of three starts: import legacy data, write an empty file, or read the existing
    /// files. Events are trimmed afterwards in every case.
    /// </summary>
    private void Load(string? legacyDatabase)
    {
        // Import the old engine database only into a clean store (both Core files absent, plus sanity).
        if (!File.Exists(SettingsPath) && !File.Exists(SettingsPath + ".bak"))
        {
            // A legacy database is imported only when the reader returns data. Otherwise Write
            // creates a file holding just sema and two empty maps.
            if (legacyDatabase is not null
                && LegacySqliteReader.Read(legacyDatabase) is { } legacy)
            {
                Import(legacy);
            }
            else
            {
                Write();
            }
        }
        else
        {
            ReadSettingsFile();
        }

        PurgeEvents();
    }

    private void ReadSettingsFile()
    {
        // The primary is tried before the .bak left by the previous replace. The first candidate
        // that reads Ok wins, and TryRead has already copied its content into the maps.
        foreach (var candidate in new[] { SettingsPath, SettingsPath + ".bak" })
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            switch (TryRead(candidate))
            {
                case ReadResult.Ok:
                    // The state came from the backup, so the damaged primary, if there is one, is
                    // renamed aside and a new primary is written from the backup's content.
                    if (candidate != SettingsPath)
                    {
                        Status = "store.recreated";
                        Quarantine(SettingsPath);
                        Write();
                    }

                    return;
                // A newer schema in either slot stops loading at once, even if it is only the
                // backup.
                case ReadResult.Newer:
                    throw new CoreNewerSchemaException();
            }
        }

        // Primary and backup both unusable: keep the damaged copy aside, start empty.
        Quarantine(SettingsPath);
        Quarantine(SettingsPath + ".bak");
        _values.Clear();
        _catalogs.Clear();
        Status = "store.recreated";
        Write();
    }

    private ReadResult TryRead(string path)
    {
        try
        {
            // Files larger than 1 MiB are refused before parsing, which keeps memory use bounded.
            if (new FileInfo(path).Length > 1024 * 1024)
            {
                return ReadResult.Damaged;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("sema", out var schema)
                || !schema.TryGetInt32(out var schemaNumber))
            {
                return ReadResult.Damaged;
            }

            if (schemaNumber > SchemaVersion)
            {
                return ReadResult.Newer;
            }
            // An older sema number is treated as damaged, because no migration runs here.
            if (schemaNumber < SchemaVersion
                || !root.TryGetProperty("degerler", out var valuesElement)
                || valuesElement.ValueKind != JsonValueKind.Object)
            {
                return ReadResult.Damaged;
            }

            // Values are staged in local maps and copied into the fields only after the whole file
            // has parsed, so a failure midway leaves the previous state intact.
            var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in valuesElement.EnumerateObject())
            {
                // Unknown keys are dropped. The raw JSON text of each kept value is stored as it
                // is, and validation happens later in SettingsCodec.
                if (SettingsCodec.Keys.Contains(item.Name) || item.Name == ReleaseStateKey)
                {
                    values[item.Name] = item.Value.GetRawText();
                }
            }

            var catalogs = new SortedDictionary<string, CatalogRow>(StringComparer.Ordinal);
            if (root.TryGetProperty("kataloglar", out var catalogsElement)
                && catalogsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in catalogsElement.EnumerateObject())
                {
                    // An invalid row is skipped on its own and the other catalogs are still
                    // loaded.
                    var row = ParseCatalog(item.Value);
                    if (row is not null)
                    {
                        catalogs[item.Name] = row;
                    }
                }
            }

            _values.Clear();
            foreach (var (key, value) in values)
            {
                _values[key] = value;
            }

            _catalogs.Clear();
            foreach (var (key, value) in catalogs)
            {
                _catalogs[key] = value;
            }

            _importedAt = root.TryGetProperty("icAktarildi", out var imported)
                && imported.ValueKind == JsonValueKind.String ? imported.GetString() : null;
            return ReadResult.Ok;
        }
        catch (Exception exception) when (exception is JsonException or IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            return ReadResult.Damaged;
        }
    }

    /// <summary>
    /// A row needs a positive numeric sequence and a 64-character lowercase hex digest, and missing
    /// text fields become empty. For example, sequence 0 or an uppercase digest returns null, and
    /// the caller drops the row.
    /// </summary>
    private static CatalogRow? ParseCatalog(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!value.TryGetProperty("sequence", out var sequenceElement)
            || sequenceElement.ValueKind != JsonValueKind.Number
            || !sequenceElement.TryGetInt64(out var sequence) || sequence <= 0)
        {
            return null;
        }

        var digest = StringOf("digest");
        return digest is null || digest.Length != 64 || !digest.All(char.IsAsciiHexDigitLower)
            ? null
            : new CatalogRow(
                sequence,
                StringOf("keyId") ?? "",
                digest,
                StringOf("verifiedAt") ?? "",
                StringOf("expiresAt") ?? "");

        string? StringOf(string name) => value.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    /// <summary>
    /// Settings are decoded and then re-encoded, so only valid known keys survive. Release state is
    /// kept only if it parses, and a catalog row needs a known name, a positive sequence and a
    /// lowercase 64-hex digest.
    /// </summary>
    private void Import(LegacyData legacy)
    {
        var settings = SettingsCodec.Decode(legacy.Settings);
        _values.Clear();
        _catalogs.Clear();
        foreach (var (key, value) in SettingsCodec.Encode(settings))
        {
            _values[key] = value;
        }

        if (legacy.ReleaseStateJson is { } release && ParseReleaseState(release) is not null)
        {
            _values[ReleaseStateKey] = release;
        }

        foreach (var catalog in legacy.Catalogs)
        {
            if (catalog.Catalog is "packages" or "providers"
                && catalog.Sequence > 0
                && catalog.Digest.Length == 64
                && catalog.Digest.All(char.IsAsciiHexDigitLower))
            {
                _catalogs[catalog.Catalog] = new CatalogRow(
                    catalog.Sequence, catalog.KeyId, catalog.Digest, catalog.VerifiedAt, catalog.ExpiresAt);
            }
        }

        // Keep the newest 200 events inside retention, written oldest first.
        var cutoff = _clock.UtcNow.AddDays(-settings.RetentionDays);
        // The cutoff uses the imported settings' retention. Reverse turns the descending pick back
        // into ascending order; for example, 250 events inside retention leave the 200 newest.
        var preserved = legacy.Events
            .Where(e => e.At >= cutoff)
            .OrderByDescending(e => e.At)
            .Take(MaxEvents)
            .Reverse()
            .ToList();
        // Events are written before the settings file. If a crash happens in between, no settings
        // file exists, so the next Open imports again and replaces the events file.
        ReplaceEventsFile(preserved.Select(EventLine));
        _importedAt = Iso(_clock.UtcNow);
        Write();

        // Old database remains untouched on any mismatch (verified with readback).
        if (TryRead(SettingsPath) != ReadResult.Ok
            || !SettingsCodec.Encode(SettingsCodec.Decode(_values.Where(p => SettingsCodec.Keys.Contains(p.Key))))
                .SequenceEqual(SettingsCodec.Encode(settings))
            || ReadEvents().Count != preserved.Count)
        {
            throw new IOException("CORE_IMPORT_VERIFY_FAILED");
        }

        ImportedLegacy = true;
    }

    /// <summary>
    /// Serializes the whole state on each call. Each raw value is parsed back into a node, so the
    /// file nests real JSON values instead of quoted strings.
    /// </summary>
    private void Write()
    {
        var valuesObject = new System.Text.Json.Nodes.JsonObject();
        foreach (var (key, raw) in _values)
        {
            valuesObject[key] = System.Text.Json.Nodes.JsonNode.Parse(raw);
        }

        var catalogs = new System.Text.Json.Nodes.JsonObject();
        foreach (var (name, row) in _catalogs)
        {
            catalogs[name] = new System.Text.Json.Nodes.JsonObject
            {
                ["sequence"] = row.Sequence,
                ["keyId"] = row.KeyId,
                ["digest"] = row.Digest,
                ["verifiedAt"] = row.VerifiedAt,
                ["expiresAt"] = row.ExpiresAt,
            };
        }

        var document = new System.Text.Json.Nodes.JsonObject
        {
            ["sema"] = SchemaVersion,
            ["degerler"] = valuesObject,
            ["kataloglar"] = catalogs,
        };
        if (_importedAt is not null)
        {
            document["icAktarildi"] = _importedAt;
        }

        // keepBackup turns the replaced primary into the .bak that ReadSettingsFile falls back to.
        AtomicWrite(SettingsPath, Encoding.UTF8.GetBytes(document.ToJsonString(new JsonSerializerOptions { WriteIndented = true })), keepBackup: true);
    }

    /// <summary>
    /// The content is fully written and flushed to a .tmp sibling first. File.Replace then swaps it
    /// in and moves the old file to the backup name, or Move is used when no target exists yet. A
    /// crash before the swap leaves the old file whole, and FileMode.Create overwrites the stale
    /// .tmp next time.
    /// </summary>
    internal static void AtomicWrite(string path, byte[] content, bool keepBackup)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(content);
            stream.Flush(flushToDisk: true);
        }

        if (File.Exists(path))
        {
            File.Replace(temporary, path, keepBackup ? path + ".bak" : null, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(temporary, path);
        }
    }

    /// <summary>
    /// Each event becomes one JSON object with exactly four string fields, code and text redacted;
    /// ReadEvents requires the same four keys.
    /// </summary>
    private static string EventLine(HistoryEvent e) => JsonSerializer.Serialize(new Dictionary<string, string>
    {
        ["kod"] = DiagnosticLine.Redact(e.Code),
        ["an"] = Iso(e.At),
        ["metin"] = DiagnosticLine.Redact(e.Text),
        ["tur"] = e.Kind.ToString(),
    });

    public IReadOnlyList<HistoryEvent> LoadEvents()
    {
        lock (_gate)
        {
            var cutoff = Cutoff();
            // Returns events newest first, unlike the ascending order in the file.
            return ReadEvents()
                .Where(e => e.At >= cutoff)
                .OrderByDescending(e => e.At)
                .Take(MaxEvents)
                .ToList();
        }
    }

    /// <summary>
    /// Lines are checked one by one and bad ones are skipped, so one damaged line does not lose the
    /// rest. A timestamp without an offset is taken as UTC.
    /// </summary>
    private List<HistoryEvent> ReadEvents()
    {
        var result = new List<HistoryEvent>();
        if (!File.Exists(EventsPath))
        {
            return result;
        }

        foreach (var line in File.ReadLines(EventsPath, Encoding.UTF8))
        {
            if (line.Length == 0)
            {
                continue;
            }

            try
            {
                var item = JsonSerializer.Deserialize<Dictionary<string, string>>(line);
                if (item is null || item.Count != 4
                    || !item.TryGetValue("kod", out var code)
                    || !item.TryGetValue("metin", out var text)
                    || !item.TryGetValue("an", out var at)
                    || !item.TryGetValue("tur", out var tur))
                {
                    continue;
                }

                if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp))
                {
                    continue;
                }

                // IsDefined rejects numeric strings such as "99", which TryParse would accept.
                if (!Enum.TryParse<EventKind>(tur, out var kind) || !Enum.IsDefined(kind))
                {
                    continue;
                }

                // isDemo is always false for rows loaded from disk.
                result.Add(new HistoryEvent(stamp, code, text, kind, IsDemo: false));
            }
            catch (JsonException)
            {
                // skip corrupt line
            }
        }

        return result;
    }

    public void AppendEvent(HistoryEvent historyEvent)
    {
        if (historyEvent.IsDemo)
        {
            return;
        }

        lock (_gate)
        {
            // Written without a byte-order mark, the same as ReplaceEventsFile, so the first line
            // also parses.
            File.AppendAllText(EventsPath, EventLine(historyEvent) + "\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (new FileInfo(EventsPath).Length > CompactAtBytes)
            {
                PurgeEvents();
            }
        }
    }

    public void ClearEvents()
    {
        lock (_gate)
        {
            // Goes through the same wipe-and-replace path and leaves an empty file.
            ReplaceEventsFile(Array.Empty<string>());
        }
    }

    /// <summary>Bounded purge: 200 newest inside retention; compaction keeps bytes bounded.</summary>
    private void PurgeEvents()
    {
        // Load calls this without holding the lock and AppendEvent calls it while holding it;
        // reentrancy makes both work.
        lock (_gate)
        {
            if (!File.Exists(EventsPath))
            {
                return;
            }

            var cutoff = Cutoff();
            // Picks the 200 newest events inside retention, then orders them oldest first for the
            // file.
            var kept = ReadEvents()
                .Where(e => e.At >= cutoff)
                .OrderByDescending(e => e.At)
                .Take(MaxEvents)
                .OrderBy(e => e.At)
                .ToList();
            // Rewrites only when the counts differ, for example 210 valid lines trimmed to 200.
            // Invalid non-empty lines count here but not in kept, so their presence also triggers
            // a rewrite that drops them.
            var currentCount = File.ReadLines(EventsPath).Count(l => l.Length > 0);
            if (kept.Count != currentCount)
            {
                ReplaceEventsFile(kept.Select(EventLine));
            }
        }
    }

    /// <summary>Write-temp + atomic replace; prior bytes cleared best effort before removal.</summary>
    private void ReplaceEventsFile(IEnumerable<string> lines)
    {
        var temporary = EventsPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            foreach (var line in lines)
            {
                stream.Write(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(line + "\n"));
            }

            stream.Flush(flushToDisk: true);
        }

        // best-effort old content wipe before replacing (sparse runs cannot zero freed clusters)
        if (File.Exists(EventsPath))
        {
            try
            {
                // The old file is overwritten with zeros in place, chunk by chunk, before it is
                // replaced.
                using var stream = new FileStream(EventsPath, FileMode.Open, FileAccess.Write, FileShare.None);
                var buffer = new byte[8192];
                var remaining = stream.Length;
                while (remaining > 0)
                {
                    // The last chunk is cut to the bytes that remain. For example, 10000 bytes are
                    // written as 8192 and then 1808, after which remaining goes negative and the
                    // loop ends.
                    stream.Write(buffer, 0, (int)Math.Min(remaining, buffer.Length));
                    remaining -= buffer.Length;
                }

                stream.Flush(flushToDisk: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // cannot clear; replacement proceeds
            }
        }

        // overwrite: true puts the new content in place of the zeroed file; no backup is kept for
        // events.
        File.Move(temporary, EventsPath, overwrite: true);
    }

    /// <summary>
    /// Reads retention from the current settings on each call. For example, 30 days keeps events at
    /// or after the same instant thirty days earlier.
    /// </summary>
    private DateTimeOffset Cutoff() => _clock.UtcNow.AddDays(-LoadSettings().RetentionDays);

    /// <summary>Partial patch semantics: saved values over defaults, invalid fields ignored.</summary>
    public AppSettings LoadSettings()
    {
        lock (_gate)
        {
            // Only settings keys are passed, so the release-state entry stays out of decoding.
            return SettingsCodec.Decode(_values.Where(p => SettingsCodec.Keys.Contains(p.Key)));
        }
    }

    /// <summary>
    /// Merges the encoded keys over the stored ones, so any key the encoding omits keeps its value,
    /// and then persists.
    /// </summary>
    public void SaveSettings(AppSettings settings)
    {
        lock (_gate)
        {
            foreach (var (key, value) in SettingsCodec.Encode(settings))
            {
                _values[key] = value;
            }

            Write();
        }
    }

    public CatalogState? LoadCatalogState(string catalog = "packages")
    {
        lock (_gate)
        {
            return _catalogs.TryGetValue(catalog, out var row)
                ? new CatalogState(catalog, row.Sequence, row.Digest)
                : null;
        }
    }

    /// <summary>Only a verified, expiry-checked catalog may advance anti-rollback state (DB-01).</summary>
    public void SaveCatalogState(CatalogVerification verification)
    {
        // Checked before locking. An untrusted result, an unknown catalog name, a missing digest
        // or a missing expiry throws, and nothing is stored.
        if (!verification.Trusted || verification.Catalog is not ("packages" or "providers")
            || verification.Sha256 is null || verification.ExpiresAt is null)
        {
            throw new InvalidOperationException("CATALOG_STATE_REQUIRES_TRUSTED_CATALOG");
        }

        lock (_gate)
        {
            // The verification time recorded is the clock's current time, not a time carried in
            // the verification.
            _catalogs[verification.Catalog] = new CatalogRow(
                verification.Sequence,
                verification.KeyId ?? "",
                verification.Sha256,
                Iso(_clock.UtcNow),
                Iso(verification.ExpiresAt.Value));
            Write();
        }
    }

    public CatalogState? LoadReleaseState()
    {
        lock (_gate)
        {
            return _values.TryGetValue(ReleaseStateKey, out var raw) ? ParseReleaseState(raw) : null;
        }
    }

    private static CatalogState? ParseReleaseState(string json)
    {
        try
        {
            // GetString on a non-string digest throws InvalidOperationException, which is caught,
            // so malformed input and wrong types both give null.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return root.TryGetProperty("sequence", out var sequenceElement)
                && sequenceElement.TryGetInt64(out var sequence) && sequence > 0
                && root.TryGetProperty("digest", out var digestElement)
                && digestElement.GetString() is { Length: 64 } digest
                && digest.All(char.IsAsciiHexDigitLower)
                    ? new CatalogState("releases", sequence, digest)
                    : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Only a verified signed release manifest may advance release state.</summary>
    public void SaveReleaseState(CatalogVerification verification)
    {
        // Unlike catalog state, release state needs no expiry, only trust, the "releases" name and
        // a digest.
        if (!verification.Trusted || verification.Catalog != "releases" || verification.Sha256 is null)
        {
            throw new InvalidOperationException("RELEASE_STATE_REQUIRES_TRUSTED_MANIFEST");
        }

        lock (_gate)
        {
            // Stored as compact JSON text under the release key; Write later parses it back into a
            // nested node.
            _values[ReleaseStateKey] = JsonSerializer.Serialize(new
            {
                sequence = verification.Sequence,
                digest = verification.Sha256,
            });
            Write();
        }
    }

    /// <summary>
    /// Plans go only to the memory store, so InterruptedPlanIds sees only plans recorded since this
    /// store opened.
    /// </summary>
    public void RecordPlan(RepairPlan plan, string state) => _plans.RecordPlan(plan, state);

    public void RecordConsent(Consent consent) => _plans.RecordConsent(consent);

    public void RecordJournal(JournalEntry entry) => _plans.RecordJournal(entry);

    public void SetPlanState(string planId, string state) => _plans.SetPlanState(planId, state);

    public IReadOnlyList<string> InterruptedPlanIds() => _plans.InterruptedPlanIds();

    /// <summary>Rename to .corrupt-<timestamp> (collision-safe).</summary>
    private void Quarantine(string file)
    {
        if (!File.Exists(file))
        {
            return;
        }

        // A second quarantine of the same file within one second gets the suffix -1, then -2, so
        // no copy is overwritten.
        var stamp = _clock.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var target = $"{file}.corrupt-{stamp}";
        var suffix = 1;
        while (File.Exists(target))
        {
            target = $"{file}.corrupt-{stamp}-{suffix}";
            suffix++;
        }

        File.Move(file, target);
    }

    private void RemoveOldCorruptCopies()
    {
        try
        {
            var cutoff = _clock.UtcNow.AddDays(-CorruptCopyRetentionDays);
            foreach (var file in Directory.EnumerateFiles(FolderPath, "*.corrupt-*"))
            {
                var name = Path.GetFileName(file);
                // Reads the 14 characters right after .corrupt-, so names with a -1 suffix still
                // parse. Names that are too short or do not parse are kept.
                var index = name.IndexOf(".corrupt-", StringComparison.Ordinal) + ".corrupt-".Length;
                if (name.Length >= index + 14
                    && DateTimeOffset.TryParseExact(name.Substring(index, 14),
                        "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp)
                    && stamp < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // best-effort safety cleanup
        }
    }

    /// <summary>
    /// Formats times as UTC with milliseconds and Z, and is used for event, import and catalog
    /// times.
    /// </summary>
    private static string Iso(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Timestamps are kept as the ISO strings that Iso wrote, not parsed back into DateTimeOffset.
    /// </summary>
    private sealed record CatalogRow(long Sequence, string KeyId, string Digest, string VerifiedAt, string ExpiresAt);

    private sealed class CoreNewerSchemaException : Exception
    {
    }

    private enum ReadResult
    {
        Ok,
        Damaged,
        Newer,
    }
}
