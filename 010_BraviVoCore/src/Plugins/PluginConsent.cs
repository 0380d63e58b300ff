using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Core.Plugins;

// Eklentinin izin **yaşam döngüsü**, kaydı üzerinde.
// Burada jeton YOKtur: `PluginCapabilities.Grant`'ın `HashSet`'i oturum süreli kalır;
// yeniden açılışta durumu veren tek şey bilerek seçilmiş bu katmandır. Kapatıp açmak, verilen
// rızaları "Hayır"a çevirmez — yanıt dosyada durur, "soru" yalnızca onu okuyan arayüzün sonucudur.
// Geri alma da bir satırdır; önceki satırlar silinmez.
public sealed record PluginPermissionRecord(
    string PluginId, string Version, string Permission, PluginPermissionDecision Decision,
    PluginPermissionSource Source, int TextVersion, DateTimeOffset At);

// Süreçte veritabanı olmadan kullanım: testler ve bellekte çalışan motor için. Üretimde
// `FilePluginPermissionStore` aynı **sözleşmeyi** — yalnız-ekleme satırları, akışta karar türetilir,
// "varsayılan yok" — yerelden sağlar.
public sealed class InMemoryPluginPermissionStore : IPluginPermissionStore
{
    /// <summary>
    /// Records are kept in append order; the current decision for a plugin and permission is always
    /// the last matching record, so nothing is ever removed or rewritten here.
    /// </summary>
    private readonly List<PluginPermissionRecord> _records = new();
    private readonly object _gate = new();

    public bool IsGranted(string pluginId, string permission)
    {
        lock (_gate)
        {
            // With no record at all the answer is false: there is no default grant.
            var l = Latest(pluginId, permission);
            return l is not null && l.Decision == PluginPermissionDecision.Granted;
        }
    }

    public IReadOnlyList<string> Granted(string pluginId)
    {
        lock (_gate)
        {
            // A permission counts only if its latest record is Granted; an earlier grant followed
            // by Revoked or Refused drops it. Output is sorted ordinally so callers see a stable
            // order.
            return _records.Where(r => r.PluginId == pluginId)
                .Select(r => r.Permission).Distinct()
                .Where(p =>
                {
                    var l = Latest(pluginId, p);
                    return l is not null && l.Decision == PluginPermissionDecision.Granted;
                })
                .Order(StringComparer.Ordinal).ToList();
        }
    }

    public void Append(PluginPermissionRecord record)
    {
        lock (_gate)
        {
            _records.Add(record);
        }
    }

    public IReadOnlyList<PluginPermissionRecord> History(string pluginId)
    {
        lock (_gate)
        {
            return _records.Where(r => r.PluginId == pluginId).ToList();
        }
    }

    /// <summary>
    /// Callers must hold _gate; this scans the whole list, so cost grows with history length.
    /// </summary>
    private PluginPermissionRecord? Latest(string pluginId, string permission) =>
        _records.LastOrDefault(r => r.PluginId == pluginId && r.Permission == permission);
}

// JSONL, yalnız ekleme: satır silmek yok, düzenlemek yok. Yazma tek fsync + tek satır; açılışta
// okunamayan (ör. çöküp yarım kalmış) satır sessizce düşürülür.
public sealed class FilePluginPermissionStore : IPluginPermissionStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly object _gate = new();
    private readonly InMemoryPluginPermissionStore _memory = new();

    public FilePluginPermissionStore(string path)
    {
        _path = path;
        // A missing file means an empty history, not an error.
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadLines(path))
        {
            PluginPermissionRecord? r;
            try
            {
                r = JsonSerializer.Deserialize<PluginPermissionRecord>(line, Json);
            }
            catch (JsonException)
            {
                continue; // yarım / bozuk satır: yok say
            }
            // Bozuk/elle dokunulmuş dosya belleğe boş/bilinmeyen izin adı da getirmesin.
            if (r is not null && r.PluginId is not null && r.Permission is not null
                && r.Version is not null && PluginPermissionCatalog.IsRecorded(r.Permission))
                _memory.Append(r);
        }
    }

    public bool IsGranted(string pluginId, string permission) => _memory.IsGranted(pluginId, permission);
    public IReadOnlyList<string> Granted(string pluginId) => _memory.Granted(pluginId);
    public IReadOnlyList<PluginPermissionRecord> History(string pluginId) => _memory.History(pluginId);

    public void Append(PluginPermissionRecord record)
    {
        lock (_gate)
        {
            // File and memory are updated under one lock, so concurrent appends keep the same
            // order in both.
            var full = Path.GetFullPath(_path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var line = JsonSerializer.Serialize(record, Json) + "\n";
            var bytes = System.Text.Encoding.UTF8.GetBytes(line);
            using (var s = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.Read))
            {
                // Önceki çökmeden kalma son satır sınırı değilse, yeni satır yarım birleşmesin diye
                // önce satır sınırına indir; sonra ekle. (Açılışta bu satır zaten düşürülürdü.)
                if (s.Length > 0)
                {
                    // If the last byte is not a newline, a line was cut short; writing one first
                    // keeps the new record on its own line instead of being glued to the broken
                    // one.
                    s.Seek(-1, SeekOrigin.End);
                    if (s.ReadByte() != (byte)'\n') s.WriteByte((byte)'\n');
                }
                s.Seek(0, SeekOrigin.End);
                s.Write(bytes);
                // Flush(true) forces the bytes to disk before the record enters memory; if the
                // write throws, memory is left unchanged.
                s.Flush(true);
            }
            _memory.Append(record);
        }
    }
}

public sealed record PluginConsentDelta(
    IReadOnlyList<string> NewPermissions, IReadOnlyList<string> NewlyRequired,
    IReadOnlyList<string> NewDataAccess, bool BackgroundOpened)
{
    public bool NeedsConsent =>
        NewPermissions.Count > 0 || NewlyRequired.Count > 0 || NewDataAccess.Count > 0 || BackgroundOpened;
}

public static class PluginConsentPolicy
{
    public static PluginConsentDelta Compare(PluginManifest installed, PluginManifest candidate)
    {
        // Maps each installed permission code to whether it was required, to detect both brand-new
        // codes and optional-to-required changes.
        var had = installed.Permissions.ToDictionary(p => p.Code, p => p.Required, StringComparer.Ordinal);
        var newPerms = candidate.Permissions.Where(p => !had.ContainsKey(p.Code))
            .Select(p => p.Code).Order(StringComparer.Ordinal).ToList();
        var newReq = candidate.Permissions.Where(p => p.Required && had.TryGetValue(p.Code, out var r) && !r)
            .Select(p => p.Code).Order(StringComparer.Ordinal).ToList();
        // Access rights are compared as "dependency|object|right" strings; for example
        // ("a","x","read") becomes "a|x|read", so a new right on a known object still counts as
        // new.
        var access = new HashSet<string>(installed.Dependencies.SelectMany(d =>
            d.Access.SelectMany(a => a.Rights.Select(r => d.Id + "|" + a.Object + "|" + r))), StringComparer.Ordinal);
        var newAccess = candidate.Dependencies.SelectMany(d =>
                d.Access.SelectMany(a => a.Rights.Select(r => d.Id + "|" + a.Object + "|" + r)))
            .Where(x => !access.Contains(x)).Order(StringComparer.Ordinal).ToList();
        return new PluginConsentDelta(
            newPerms, newReq, newAccess, candidate.Lifecycle.Background && !installed.Lifecycle.Background);
    }

    public static bool MayApplyWithoutPrompt(PluginConsentDelta delta) => !delta.NeedsConsent;

    public static bool RecordDecision(IPluginPermissionStore store, PluginManifest candidate,
        IReadOnlySet<string> granted, PluginPermissionSource source, DateTimeOffset now, int textVersion = 0)
    {
        // If any required permission is missing from the granted set, nothing is written, so a
        // partial consent never reaches the store.
        if (candidate.Permissions.Any(p => p.Required && !granted.Contains(p.Code))) return false;
        foreach (var p in candidate.Permissions)
        {
            // Every declared permission gets a row, so an optional one the user left unchecked is
            // recorded as Denied rather than having no record.
            var d = granted.Contains(p.Code) ? PluginPermissionDecision.Granted : PluginPermissionDecision.Denied;
            store.Append(new PluginPermissionRecord(
                candidate.Id, candidate.Version, p.Code, d, source, textVersion, now));
        }
        return true;
    }

    public static bool Set(IPluginPermissionStore store, PluginManifest manifest, string permission,
        bool on, DateTimeOffset now, int textVersion = 0)
    {
        var p = manifest.Permissions.FirstOrDefault(x => x.Code == permission);
        // Unknown permissions are rejected, and a required one cannot be switched off from
        // settings.
        if (p is null || (!on && p.Required)) return false;
        store.Append(new PluginPermissionRecord(manifest.Id, manifest.Version, permission,
            on ? PluginPermissionDecision.Granted : PluginPermissionDecision.Revoked,
            PluginPermissionSource.Settings, textVersion, now));
        return true;
    }
}
