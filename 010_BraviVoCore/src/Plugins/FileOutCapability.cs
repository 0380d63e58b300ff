/*
 * Handles a plugin's request to export a file: the "kaydet" operation validates the size and
 * extension, asks the user for a save path, and opens an in-memory upload with its first chunk.
 * "kaydet_parca" appends later chunks, which must be in order. Each plugin has at most one open
 * upload, keyed by plugin id and guarded by a random token and an expiry time. Shared state lives
 * in one dictionary behind a lock, and PluginStopped drops a plugin's entry.
 */
using System.Security.Cryptography;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Eklentinin DIŞARI dosya yazması (Hafif v1). Plugins §B.13.
/// Kenar: sabit adlandırma YOK — kullanıcı KAYDET penceresinden yolu seçer.
/// Yalnız sabit uzantı listesi + boyut limiti geçerlidir.
/// Parçalar bellekte birikir.
/// </summary>
public sealed partial class FileOutCapability : ICapabilityHandler
{
    public string Permission => "dosya.disa_ver";

    public FileOutCapability(IPluginFileDialogs dialogs, Func<DateTimeOffset>? now = null)
    {
        _dialogs = dialogs;
        _now = now;
    }

    /// <summary>
    /// One pending upload per plugin id, with ordinal keys; starting a new "kaydet" replaces any
    /// earlier entry for that plugin.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly IPluginFileDialogs _dialogs;
    private readonly Func<DateTimeOffset>? _now;
    /// <summary>
    /// Uses the injected clock when one is given, otherwise UTC now.
    /// </summary>
    private DateTimeOffset Now => _now?.Invoke() ?? DateTimeOffset.UtcNow;

    private sealed class Pending
    { public long Total; public DateTimeOffset Expires; public string Token = "", Path = ""; public MemoryStream Data = new(); }

    public async Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        if (call.Operation == "kaydet")
        {
            var p = new CapabilityParameters(call.Parameters, "toplam", "uzanti", "ad");
            var total = p.ReadLong("toplam", 1, PluginPermissionCatalog.MaxFileBytes, required: true);
            var ext = p.Str("uzanti", 8, required: true, s => PluginFileNames.IsAllowedExtension(s, PluginPermissionCatalog.ExportExtensions) && !s.StartsWith('.'));
            var name = p.Str("ad", 100, required: false, s => ext is not null && PluginFileNames.IsSafe(s, PluginPermissionCatalog.ExportExtensions) && string.Equals(Path.GetExtension(s).TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
            // The first chunk must be non-empty and no larger than the declared total; for
            // example, total 1000 with a 1200-byte body is refused.
            if (!p.Ok || total is null || ext is null || call.Body.Length == 0 || call.Body.Length > total)
                return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");
            var picked = await _dialogs.PickFileToSaveAsync(call.PluginId, total.Value, ext, name, cancellationToken); // pencerede donar
            if (picked is null) return CapabilityOutcome.Refuse("YETENEK_VAZGECILDI"); // cancel, hata degil
            // The extension is checked again on the path the user actually picked, not only on the
            // requested one.
            if (!PluginFileNames.IsAllowedExtension(Path.GetExtension(picked), PluginPermissionCatalog.ExportExtensions))
                return CapabilityOutcome.Refuse("YETENEK_UZANTI"); // MUTLAK: secim listeyle gizlenmis olabilir
            // The token is 16 random bytes, base64 with padding trimmed and '+' and '/' swapped,
            // giving 22 URL-safe characters that fit the 40-character limit on "dosya_jeton".
            var pending = new Pending
            {
                Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                Path = Path.GetFullPath(picked), Total = total.Value, Expires = Now + FileInCapability.Lifetime,
            };
            pending.Data.Write(call.Body);
            lock (_gate) _pending[call.PluginId] = pending;
            return Continue(call.PluginId, pending);
        }
        if (call.Operation == "kaydet_parca")
        {
            var p = new CapabilityParameters(call.Parameters, "dosya_jeton", "ofset");
            var token = p.Str("dosya_jeton", 40, required: true);
            var offset = p.ReadLong("ofset", 0, PluginPermissionCatalog.MaxFileBytes, required: true);
            if (!p.Ok || token is null || offset is null || call.Body.Length == 0) return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");
            Pending? pending;
            lock (_gate)
            {
                // A missing, mismatched or expired token removes the plugin's entry, so the upload
                // must be restarted with "kaydet".
                if (!_pending.TryGetValue(call.PluginId, out pending) || pending.Token != token || pending.Expires < Now)
                { _pending.Remove(call.PluginId); return CapabilityOutcome.Refuse("EKLENTI_JETON"); }
                // Chunks must be strictly sequential and stay within the total: after a 400-byte
                // first chunk of 1000, the next needs offset 400 and at most 600 bytes.
                if (pending.Data.Length != offset || pending.Data.Length + call.Body.Length > pending.Total)
                    return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");
                pending.Data.Write(call.Body);
            }
            return Continue(call.PluginId, pending);
        }
        return CapabilityOutcome.Refuse("EKLENTI_ISLEM_YOK");
    }

    public void PluginStopped(string pluginId)
    {
        lock (_gate) _pending.Remove(pluginId);
    }
}
