/*
 * Lets a plugin export, deliver and import large backup files through file pickers and a handoff
 * service. Export takes two calls. yedek_disa_ver asks the user for a save target and returns a
 * token bound to the plugin, the session and the full path. yedek_teslim then redeems that token,
 * and the handoff service delivers the plugin's file to the target. Import picks a file and
 * receives it under a fresh token name. Pending export tokens live in one dictionary guarded by
 * _gate; they are pruned by expiry and a per-plugin cap, and cleared when the plugin stops.
 */
using System.IO;

namespace BraviVo.Core.Plugins;

/// <summary>yedek.buyuk</summary>
public sealed class LargeBackupCapability(
    IPluginBackupWindows windows,
    IPluginHandoff handoff,
    Func<DateTimeOffset>? now = null) : ICapabilityHandler
{
    /// <summary>Bozulmus bir evrede kesif akabildigi icin sayinin da sinir icinde kalmasi gerekir.</summary>
    public const int MaxPending = 8;

    public string Permission => "yedek.buyuk";

    /// <summary>Cektirilmis bir yedek en fazla bu kadar bekleyebilir.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// This is the only extension passed to the file-name check for the suggested export name.
    /// </summary>
    private static readonly IReadOnlyList<string> BackupOnly = ["ctyedek"];

    private sealed class Pending(string session, string target, DateTimeOffset expires)
    {
        public string Session { get; } = session;
        public string Target { get; } = target;
        public DateTimeOffset Expires { get; } = expires;
        /// <summary>
        /// Busy is set while a delivery for this token runs, so a second redeem is refused and
        /// Prune skips the entry.
        /// </summary>
        public bool Busy;
    }

    /// <summary>
    /// The key combines plugin and token, so a token issued to one plugin cannot be redeemed by
    /// another.
    /// </summary>
    private readonly Dictionary<(string PluginId, string Token), Pending> _pending = [];
    private readonly object _gate = new();
    private DateTimeOffset Now => now?.Invoke() ?? DateTimeOffset.UtcNow;

    public async Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        switch (call.Operation)
        {
            case "yedek_disa_ver":
            {
                var p = new CapabilityParameters(call.Parameters, "ad");
                var name = p.Str("ad", 100, required: true, s => PluginFileNames.IsSafe(s, BackupOnly));
                if (!p.Ok || name is null || call.Body.Length != 0)
                    return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");

                var chosen = await windows.PickBackupToSaveAsync(call.PluginId, name, cancellationToken);
                if (chosen is null) return CapabilityOutcome.Refuse("YETENEK_VAZGECILDI");
                // The picker's result is checked again, and a path without the .ctyedek extension
                // is refused.
                if (!IsBackup(chosen)) return CapabilityOutcome.Refuse("YETENEK_UZANTI");

                var token = PluginHandoffNames.NewId();
                lock (_gate)
                {
                    // Prune runs before the insert, so that counting the new entry the plugin
                    // holds at most MaxPending idle entries.
                    Prune(call.PluginId);
                    _pending[(call.PluginId, token)] = new Pending(call.Session, Path.GetFullPath(chosen), Now + Lifetime);
                }
                return CapabilityOutcome.Done(new { token });
            }

            case "yedek_teslim":
            {
                var p = new CapabilityParameters(call.Parameters, "teslim");
                var token = p.Str("teslim", 64, required: true, PluginHandoffNames.IsId);
                if (!p.Ok || token is null || call.Body.Length != 0)
                    return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");

                Pending? pending;
                lock (_gate)
                {
                    // An expired entry is removed and refused just like an unknown one; Remove on
                    // a missing key does nothing.
                    if (!_pending.TryGetValue((call.PluginId, token), out pending) || pending.Expires < Now)
                    {
                        _pending.Remove((call.PluginId, token));
                        return CapabilityOutcome.Refuse("EKLENTI_JETON");
                    }
                    // A wrong session or an entry already being delivered is refused, but the
                    // entry is kept so the session that owns it can still use it.
                    if (pending.Session != call.Session || pending.Busy)
                        return CapabilityOutcome.Refuse("EKLENTI_JETON");
                    // Busy is set inside the lock, so when two redeems run at once only one
                    // proceeds.
                    pending.Busy = true;
                }

                PluginTransfer outcome;
                try
                {
                    outcome = await handoff.DeliverAsync(call.PluginId, token + ".ctyedek",
                        pending.Target, PluginPermissionCatalog.LargeBackupBytes, cancellationToken);
                }
                finally
                {
                    // Busy is cleared in finally, so a delivery that throws or is cancelled does
                    // not leave the token blocked.
                    lock (_gate) pending.Busy = false;
                }

                // Success or a refusal code uses up the token; any other failure leaves it for a
                // retry within its lifetime.
                var mapped = IsRefusal(outcome.Code);
                if (outcome.Ok || mapped)
                    lock (_gate) _pending.Remove((call.PluginId, token));

                return outcome.Ok
                    ? CapabilityOutcome.Done(new { bytes = outcome.Bytes })
                    : mapped ? CapabilityOutcome.Refuse(outcome.Code) : CapabilityOutcome.Fail(outcome.Code);
            }

            case "yedek_ice_al":
            {
                if (!new CapabilityParameters(call.Parameters).Ok || call.Body.Length != 0)
                    return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");

                var chosen = await windows.PickBackupToOpenAsync(call.PluginId, cancellationToken);
                if (chosen is null) return CapabilityOutcome.Refuse("YETENEK_VAZGECILDI");
                if (!IsBackup(chosen)) return CapabilityOutcome.Refuse("YETENEK_UZANTI");

                var token = PluginHandoffNames.NewId();
                // The import token names the received file and is returned to the caller, but it
                // is not stored in _pending.
                var outcome = await handoff.ReceiveAsync(call.PluginId, chosen, token + ".ctyedek",
                    PluginPermissionCatalog.LargeBackupBytes, cancellationToken);
                return outcome.Ok
                    ? CapabilityOutcome.Done(new { name = Path.GetFileName(chosen), token, bytes = outcome.Bytes })
                    : IsRefusal(outcome.Code) ? CapabilityOutcome.Refuse(outcome.Code)
                    : CapabilityOutcome.Fail(outcome.Code);
            }

            default:
                return CapabilityOutcome.Refuse("EKLENTI_ISLEM_YOK");
        }
    }

    private static bool IsBackup(string path) => string.Equals(Path.GetExtension(path),
        ".ctyedek", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These codes are reported as refusals, and every other failure code is passed on as a
    /// failure.
    /// </summary>
    private static bool IsRefusal(string code) => code is "YETENEK_DOSYA_BUYUK" or "YETENEK_YOL" or "YETENEK_UZANTI";

    /// <summary>Suresi dolmus kayitlari atar; eklentinin mesgul olmayan kayitlarindan en eskileri, yenisiyle
    /// birlikte sinir asilmayacak kadar siler. Mesgul kayitlar sayima girmez.</summary>
    private void Prune(string pluginId)
    {
        // Expired entries of every plugin are dropped here, not just the caller's.
        foreach (var key in _pending.Where(kv => kv.Value.Expires < Now).Select(kv => kv.Key).ToList())
            _pending.Remove(key);

        var keep = _pending.Where(kv => kv.Key.PluginId == pluginId && !kv.Value.Busy)
            .OrderBy(kv => kv.Value.Expires).Select(kv => kv.Key).ToList();
        // Removes the idle entries with the earliest expiry so one slot stays free. With 9 idle
        // entries, 9 - 8 + 1 = 2 are removed, which leaves 7 plus the new one. With 3 idle
        // entries, Max turns -4 into 0.
        foreach (var key in keep.Take(Math.Max(0, keep.Count - MaxPending + 1)))
            _pending.Remove(key);
    }

    public void PluginStopped(string pluginId)
    {
        // Drops every token of the stopped plugin, busy ones included; a delivery still running
        // then finishes, and its later Remove finds nothing.
        lock (_gate)
            foreach (var key in _pending.Keys.Where(k => k.PluginId == pluginId).ToList())
                _pending.Remove(key);
    }
}
