/*
 * Handles the three operations of the yedek.klasor permission: a mirror sync, showing the plugin's
 * backup folder, and returning that folder's path. Every call first needs a known operation, then
 * parameters that CapabilityParameters accepts and an empty body, before any mirror or window work
 * runs. The mirror owns the folder and the sync, while the windows service only displays the
 * folder.
 */
namespace BraviVo.Core.Plugins;

/// <summary>yedek.klasor</summary>
public sealed class BackupFolderCapability(
    IPluginBackupMirror mirror,
    IPluginBackupWindows windows,
    Func<DateTimeOffset>? now = null) : ICapabilityHandler
{
    public string Permission => "yedek.klasor";

    public async Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        // The operation is checked before the parameters, so an unknown operation is refused with
        // EKLENTI_ISLEM_YOK even when its parameters or body would also fail.
        if (call.Operation is not ("otomatik_esitle" or "klasor_goster" or "yol"))
            return CapabilityOutcome.Refuse("EKLENTI_ISLEM_YOK");

        if (!new CapabilityParameters(call.Parameters).Ok || call.Body.Length != 0)
            return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");

        switch (call.Operation)
        {
            case "otomatik_esitle":
            {
                // When an injected clock is given, it fixes the time passed to the mirror;
                // otherwise UTC now is used.
                var at = now?.Invoke() ?? DateTimeOffset.UtcNow;
                // Mirror is synchronous, so it runs on the thread pool; the token only prevents it
                // from starting if cancellation comes first.
                var outcome = await Task.Run(() => mirror.Mirror(call.PluginId, at), cancellationToken);
                return outcome.Code is null
                    ? CapabilityOutcome.Done(new { ekli = outcome.Added, kaldirilan = outcome.Removed })
                    : CapabilityOutcome.Fail("YETENEK_YEDEK_KLASOR");
            }

            case "klasor_goster":
            {
                // The && short-circuits: if the folder cannot be ensured, no window is opened and
                // the call fails.
                var shown = mirror.EnsureFolder(call.PluginId)
                            && await windows.ShowFolderAsync(call.PluginId, mirror.Folder(call.PluginId), cancellationToken);
                return shown ? CapabilityOutcome.Done() : CapabilityOutcome.Fail("YETENEK_YEDEK_KLASOR");
            }

            // Only yol reaches here after the check at the top; it returns the path without
            // calling EnsureFolder.
            default:
                return CapabilityOutcome.Done(new { yol = mirror.Folder(call.PluginId) });
        }
    }

    /// <summary>
    /// This handler keeps no per-plugin state, so a stopped plugin needs no cleanup.
    /// </summary>
    public void PluginStopped(string pluginId)
    {
    }
}
