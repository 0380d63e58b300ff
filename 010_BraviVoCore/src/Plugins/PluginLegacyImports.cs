using System.Globalization;
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>
/// The import of a previous install's data into a bundled plugin's folder.
///
/// The state that drives it is recorded in a small file in the plugin's own
/// folder. When the previous data is refused, the data folder is set aside
/// under a name for the day rather than deleted, and such a folder is kept
/// at least thirty days before a sweep removes it.
/// </summary>
public sealed class PluginLegacyImports
{
    // Where the state that drives the import is recorded, relative to this
    // plugin's folder. A plugin without a state file has nothing to pend
    // and <see cref="Read"/> reports that.
    public const string PluginId = "cetele";
    public const string StateFile = "goc-durum.json";
    public const string DataFolder = "veri";
    public const string Database = "caritakip.db";
    public const string MarkerFile = "cetele-gocu.json";
    public const string StagingFolder = "veri.tasiniyor";
    // The prefix of the folder the previous install is kept in, named for the
    // day it was set aside, so several can sit side by side and the real
    // data folder is at its old name again.
    public const string SetAsidePrefix = "veri.geri-alindi-";
    // The suffix of the record written beside each set-aside folder, never
    // in the folder itself, carrying nothing but the moment it was set
    // aside. A folder with no record, or with one dated in the future, gets
    // a fresh record and waits the whole period from then.
    public const string SetAsideRecordSuffix = ".zaman.json";

    // The state file is one line of a few short fields; this cap is only a
    // guard against a wrong-sized file being swallowed whole.
    private const long MaxStateBytes = 4096;

    // <summary>
    // How long a set-aside folder is kept before it is gone for good.
    // </summary>
    public static readonly TimeSpan SetAsideKept = TimeSpan.FromDays(30);

    // The one shape the program gives a set-aside folder: this prefix, the
    // day and an optional counter. Matched case-sensitively and with nothing
    // before or after, so a folder that merely contains the words is never
    // given up.
    private static readonly System.Text.RegularExpressions.Regex SetAsideName
        = new(@"\Av" + "eri" + @"\.geri-alindi-[0-9]{8}(?:-[0-9]{1,4})?\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // The plugin's folder, resolved for an id each time it is needed.
    private readonly Func<string, string> _pluginFolder;
    /// <summary>
    /// Every date and age comparison goes through this clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    // The ids whose import is being prepared right now.
    private readonly HashSet<string> _preparing;
    private readonly object _gate;

    public PluginLegacyImports(Func<string, string> pluginFolder,
        Func<DateTimeOffset>? now = null)
    {
        _pluginFolder = pluginFolder;
        // Without an injected clock, local time is used, so day names follow the local calendar.
        _now = now ?? (static () => DateTimeOffset.Now);
        _preparing = new HashSet<string>(StringComparer.Ordinal);
        _gate = new object();
    }

    // <summary>
    // Whether the import applies to this plugin id at all.
    // </summary>
    public static bool Applies(string id)
    {
        return id == PluginId;
    }

    public string StatePath(string id)
    {
        return Path.Combine(_pluginFolder(id), StateFile);
    }

    public string DataDirectory(string id)
    {
        return Path.Combine(_pluginFolder(id), DataFolder);
    }

    public string StagingDirectory(string id)
    {
        return Path.Combine(_pluginFolder(id), StagingFolder);
    }

    // <summary>
    // Reads the recorded answer and stage back, rejecting anything outside
    // a small fixed list; nothing outside it can mean "run this", so a
    // damaged or hand written file cannot reach that branch.
    // </summary>
    public PluginImportState Read(string id)
    {
        lock (_gate)
        {
            return ReadCore(id);
        }
    }

    private PluginImportState ReadCore(string id)
    {
        try
        {
            var path = StatePath(id);
            // A missing or oversized file reads as no state rather than an error.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxStateBytes)
            {
                return PluginImportState.None;
            }

            // Malformed JSON throws JsonException, which is caught below and read as no state.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object)
            {
                return PluginImportState.None;
            }
            // Only a literal true counts as invalid. Any other value, or no field, reads as false.
            var invalid = r.TryGetProperty("gecersiz", out var rInvalid)
                && rInvalid.ValueKind == JsonValueKind.True;
            return new PluginImportState(
                S("yanit", "kopyala", "bos"),
                S("asama", "dogrulama-bekliyor", "tamam", "red"),
                invalid,
                S("kaynak_turu", CeteleImport.SourceKinds));

            // A field that is missing, not a string, or not one of the listed values reads as
            // null.
            string? S(string name, params string[] allowed)
            {
                if (!r.TryGetProperty(name, out var v)
                    || v.ValueKind != JsonValueKind.String
                    || !allowed.Contains(v.GetString()))
                {
                    return null;
                }
                return v.GetString();
            }
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException
            || ex is JsonException)
        {
            return PluginImportState.None;
        }
    }

    // <summary>
    // Records the state, atomically: a temp write and a rename, so a power
    // cut between the two never leaves a half written file to be read back
    // on the next start.
    // </summary>
    public bool Write(string id, PluginImportState state)
    {
        lock (_gate)
        {
            return WriteCore(id, state);
        }
    }

    private bool WriteCore(string id, PluginImportState state)
    {
        var path = StatePath(id);
        var temporary = path + ".gecici";
        try
        {
            // The plugin folder may not exist yet on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(temporary, FileMode.Create,
                FileAccess.Write, FileShare.None))
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                if (state.Answer is null) w.WriteNull("yanit");
                else w.WriteString("yanit", state.Answer);
                if (state.Stage is null) w.WriteNull("asama");
                else w.WriteString("asama", state.Stage);
                w.WriteBoolean("gecersiz", state.Invalid);
                if (state.SourceKind is null) w.WriteNull("kaynak_turu");
                else w.WriteString("kaynak_turu", state.SourceKind);
                w.WriteEndObject();
            }
            // The rename replaces any existing state file in one step, so readers see either the
            // old file or the new one.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException)
        {
            // If removing the temp file fails, that is ignored; the next write recreates it with
            // FileMode.Create.
            try { File.Delete(temporary); }
            catch (Exception ey) when (
                ey is IOException || ey is UnauthorizedAccessException)
            {
            }
            return false;
        }
    }

    // <summary>
    // Whether this plugin still waits for its import: the recorded state is
    // invalid, or nothing has been answered and there is no database yet.
    // </summary>
    public bool Pending(string id)
    {
        if (!Applies(id))
        {
            return false;
        }
        var state = Read(id);
        // An invalid state is pending whatever answer is recorded.
        if (state.Invalid)
        {
            return true;
        }
        if (state.Answer is not null)
        {
            // An answer already recorded leaves nothing pending.
            return false;
        }
        // When there is no answer and no database file in the data folder, the import is still
        // pending.
        return !File.Exists(Path.Combine(DataDirectory(id), Database));
    }

    // <summary>
    // Whether the import of this plugin is being prepared right now.
    // </summary>
    public bool IsPreparing(string id)
    {
        lock (_gate)
        {
            return _preparing.Contains(id);
        }
    }

    // <summary>
    // Marks the import of this plugin as being prepared, or returns null when
    // it already is. Disposing the result releases the mark, once.
    // </summary>
    public IDisposable? TryBegin(string id)
    {
        lock (_gate)
        {
            // Add returns false when the id is already marked, so only one caller at a time holds
            // the mark.
            return _preparing.Add(id) ? new Held(this, id) : null;
        }
    }

    // <summary>
    // Why the plugin may not start yet, or null when it may: its import is
    // being prepared or still pending.
    // </summary>
    public string? StartRefusal(string id)
    {
        // The refusal applies while preparing or pending, and only to the plugin the import
        // applies to.
        if (!Applies(id) || (!IsPreparing(id) && !Pending(id)))
        {
            return null;
        }
        return "GOC_BEKLIYOR";
    }

    // <summary>
    // Reads the stage the plugin reported against the recorded one. A stage
    // that shows the data open completes the import in the same step, under
    // this gate, so a second report finds nothing to act on twice.
    // </summary>
    public PluginImportVerdict StageSeen(string id, string stage, string code)
    {
        if (!Applies(id))
        {
            return PluginImportVerdict.None;
        }
        lock (_gate)
        {
            var state = ReadCore(id);
            // Reports are acted on only while the recorded stage awaits verification and the state
            // is not invalid. Once the stage is "tamam", a repeated report returns None.
            if (state.Stage != "dogrulama-bekliyor" || state.Invalid)
            {
                return PluginImportVerdict.None;
            }
            if (stage == "depo-aciliyor" || stage == "hazir")
            {
                // The stage moves to "tamam" inside the same lock as the read, so two reports
                // cannot both confirm.
                WriteCore(id, state with { Stage = "tamam" });
                return PluginImportVerdict.Confirmed;
            }
            // Only a stop with this exact code counts as unverified. Every other stage or code is
            // ignored.
            return stage == "durdu" && code == "GOC_DOGRULANAMADI"
                ? PluginImportVerdict.Rejected
                : PluginImportVerdict.None;
        }
    }

    // <summary>
    // Moves the data folder aside under a name for the day, with a counter
    // when that name is taken, and records the refusal. Returns an error
    // code, and marks the state invalid, when the folder cannot be moved.
    // </summary>
    public string? SetAside(string id)
    {
        lock (_gate)
        {
            var state = ReadCore(id);
            var data = DataDirectory(id);
            try
            {
                if (Directory.Exists(data))
                {
                    var name = SetAsidePrefix
                        + _now().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    var target = Path.Combine(_pluginFolder(id), name);
                    // The first attempt uses the bare day name. Later attempts add "-2", "-3" and
                    // so on. A file with the candidate name also counts as taken, because the move
                    // could not land on it.
                    var counter = 2;
                    while (Directory.Exists(target) || File.Exists(target))
                    {
                        target = Path.Combine(_pluginFolder(id), name + "-" + counter);
                        counter++;
                    }
                    Directory.Move(data, target);
                    // The record is written after the move and beside the folder. If writing it
                    // fails, the folder has no record, and the next sweep gives it one and starts
                    // its wait from then.
                    WriteSetAsideRecord(target + SetAsideRecordSuffix, _now());
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException)
            {
                // When the move fails, the state is flagged invalid, so Pending reports true and
                // RepairInvalid tries the set-aside again.
                WriteCore(id, state with { Invalid = true });
                return "GOC_DOGRULANAMADI";
            }
            // The answer is cleared and the stage becomes "red", while the source kind is kept.
            // With the data folder moved away there is no database, so Pending now reports true
            // again.
            WriteCore(id, new PluginImportState(null, "red", false, state.SourceKind));
            return null;
        }
    }

    // <summary>
    // Sets the data folder aside again when the recorded state is invalid.
    // </summary>
    public string? RepairInvalid(string id)
    {
        if (!Read(id).Invalid)
        {
            return null;
        }
        // The set-aside is retried only for an invalid state. A valid state returns null and
        // nothing is moved.
        return SetAside(id);
    }

    // <summary>
    // Deletes the set-aside folders whose time is up and the records left
    // without a folder. Links are never followed.
    // </summary>
    public PluginSetAsideSweep SweepSetAside(string id)
    {
        if (!Applies(id))
        {
            return default;
        }
        lock (_gate)
        {
            var deleted = 0;
            var left = 0;
            try
            {
                var folder = new DirectoryInfo(_pluginFolder(id));
                if (!folder.Exists
                    || folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return default;
                }
                var now = _now();
                foreach (var dir in folder.EnumerateDirectories(SetAsidePrefix + "*"))
                {
                    // Only names of the exact set-aside shape qualify, since the enumeration
                    // pattern alone would also accept other names with the prefix. A link is never
                    // treated as a set-aside folder.
                    if (!SetAsideName.IsMatch(dir.Name)
                        || dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }
                    var record = dir.FullName + SetAsideRecordSuffix;
                    var at = ReadSetAsideRecord(record);
                    // A record that is missing, unreadable, or dated more than a day ahead of now
                    // is rewritten with the current time, so that folder waits the full period
                    // from this sweep on. The one day of slack means a small clock difference does
                    // not reset the wait.
                    if (at is null || at.Value > now.AddDays(1))
                    {
                        WriteSetAsideRecord(record, now);
                    }
                    else if (now - at.Value >= SetAsideKept)
                    {
                        if (DeleteTree(dir))
                        {
                            // The record is removed only after its folder is gone. A folder that
                            // could only be partly deleted keeps its date, counts as left, and is
                            // tried again on the next sweep.
                            TryDelete(record);
                            deleted++;
                        }
                        else
                        {
                            left++;
                        }
                    }
                }
                // This second pass removes records whose folder no longer exists, including
                // records left when a folder was deleted but its record could not be.
                foreach (var file in folder.EnumerateFiles(
                    SetAsidePrefix + "*" + SetAsideRecordSuffix))
                {
                    // This strips the record suffix to get the folder name. For example,
                    // "veri.geri-alindi-YYYYMMDD-2.zaman.json" gives
                    // "veri.geri-alindi-YYYYMMDD-2", which must match the shape before its record
                    // is touched.
                    var name = file.Name.Substring(0,
                        file.Name.Length - SetAsideRecordSuffix.Length);
                    if (SetAsideName.IsMatch(name)
                        && !Directory.Exists(Path.Combine(folder.FullName, name)))
                    {
                        TryDelete(file.FullName);
                    }
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            return new PluginSetAsideSweep(deleted, left);
        }
    }

    private static DateTimeOffset? ReadSetAsideRecord(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaxStateBytes)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("kenara_alindi", out var v)
                && v.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(v.GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            {
                return at;
            }
            return null;
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException
            || ex is JsonException)
        {
            return null;
        }
    }

    private static void WriteSetAsideRecord(string path, DateTimeOffset at)
    {
        var temporary = path + ".gecici";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create,
                FileAccess.Write, FileShare.None))
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("kenara_alindi",
                    at.ToString("o", CultureInfo.InvariantCulture));
                w.WriteEndObject();
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException)
        {
            TryDelete(temporary);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    // Deletes a folder and everything in it, removing links rather than
    // following them; false when anything could not be deleted.
    private static bool DeleteTree(DirectoryInfo dir)
    {
        try
        {
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                // Links are deleted as entries and never descended into, so nothing outside the
                // folder is removed.
                if (entry is DirectoryInfo sub
                    && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if (!DeleteTree(sub))
                    {
                        // The first failure stops the walk. What was already deleted stays
                        // deleted, and the folder counts as left.
                        return false;
                    }
                    continue;
                }
                if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    // A read-only file would otherwise make Delete fail, leaving the folder in
                    // place.
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                }
                entry.Delete();
            }
            dir.Delete();
            return true;
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed class Held : IDisposable
    {
        private PluginLegacyImports _owner;
        private string _id;
        private int _done;

        public Held(PluginLegacyImports owner, string id)
        {
            _owner = owner;
            _id = id;
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose remove the mark, even when Dispose is
            // called concurrently.
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                lock (_owner._gate)
                {
                    _owner._preparing.Remove(_id);
                }
            }
        }
    }
}
