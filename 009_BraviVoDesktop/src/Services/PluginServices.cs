/*
 * Connects the plugin core to the desktop shell through three adapters. HttpPluginSource fetches
 * the plugin catalog, package files and detached signatures through a ReleaseDownloader limited to
 * PluginTrust's allowed hosts, and it builds and disposes a new downloader on every call.
 * LoggedNotifier turns plugin notifications into diagnostic log entries. WpfPluginWindows runs
 * every folder and file picker on the WPF dispatcher and parents it to the active visible window
 * or the main window. Its backup pickers propose a per-plugin start folder, and ShowFolderAsync
 * hands a folder path to the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Plugins;
using BraviVo.Windows;

namespace BraviVo.Desktop.Services;

/// <summary>
/// The version given to the constructor is passed to each downloader it creates, and no downloader
/// or connection state is kept between calls.
/// </summary>
internal sealed class HttpPluginSource(string version) : IPluginSource
{
    /// <summary>
    /// The tuple from GetAsync for PluginTrust.CatalogUrl is passed back unchanged, so any
    /// interpretation of it is left to the caller.
    /// </summary>
    public async Task<(string, byte[])> CatalogAsync(CancellationToken cancellationToken)
    {
        using var downloader = new ReleaseDownloader(version: version, allowedHosts: PluginTrust.AllowedHosts,
            messageTag: "EKLENTI");
        return await downloader.GetAsync(PluginTrust.CatalogUrl, 262144, cancellationToken);
    }

    public async Task<string> DownloadAsync(PluginCatalogEntry entry, string path, IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // The package URL is checked before any network object is built, and a rejected URL comes
        // back as the code string "EKLENTI_PAKET_AD" instead of an exception, so callers handle it
        // like any other string result from DownloadAsync.
        if (!PluginTrust.IsPackageUrl(entry.PackageUrl)) return "EKLENTI_PAKET_AD";
        using var downloader = new ReleaseDownloader(version: version, allowedHosts: PluginTrust.AllowedHosts,
            messageTag: "EKLENTI");
        // The expected size and SHA-256 come from the catalog entry. The digest is lower-cased
        // first, so a catalog that writes "AB12…" hands the downloader the same text as one that
        // writes "ab12…".
        return await downloader.DownloadAsync(entry.PackageUrl, path, entry.Size,
            entry.Sha256.ToLowerInvariant(), progress, cancellationToken);
    }

    /// The detached signature, fetched over the same host allow-list the
    /// catalog and the package use (PluginTrust).
    public async Task<(string, byte[])> SignatureAsync(
        PluginCatalogEntry entry, CancellationToken cancellationToken)
    {
        using var downloader = new ReleaseDownloader(version: version,
            allowedHosts: PluginTrust.AllowedHosts, messageTag: "EKLENTI");
        return await downloader.GetAsync(entry.SignatureUrl, 16384, cancellationToken);
    }
}

/// Plugin notifications land in the diagnostic log.
internal sealed class LoggedNotifier(IDiagnosticLog log) : IPluginNotifier
{
    /// <summary>
    /// Nothing is shown on screen. The entry is written at Info level with source "eklenti:" plus
    /// the plugin id, and the title code and count form the message.
    /// </summary>
    public void Show(string pluginId, string titleCode, int count) =>
        log.Write(DiagnosticLevel.Info, "eklenti:" + pluginId, $"Bildirim {titleCode} {count}");
}

/// WPF folder/file pickers for plugins. Every prompt is owned by the active
/// window and runs on the UI thread.
internal sealed class WpfPluginWindows(
    Func<string, string> pluginName,
    Func<string, string>? backupFolder = null)
    : IPluginFolderPicker, IPluginFileDialogs, IPluginBackupWindows
{
    /// <summary>
    /// Can be called from any thread. InvokeAsync queues the delegate on the UI thread and its task
    /// completes when the dialog returns. With no running Application there is no dispatcher, and
    /// the result is default at once, which is null for the string pickers and so reads the same as
    /// a cancelled pick.
    /// </summary>
    private static Task<T> OnUi<T>(Func<T> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null ? Task.FromResult<T>(default!) : dispatcher.InvokeAsync(show).Task;
    }

    /// <summary>
    /// Prefers the window that is both active and visible, falls back to MainWindow, and can still
    /// be null when no application is running.
    /// </summary>
    private static Window? Owner => Application.Current?.Windows.OfType<Window>()
                                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                                    ?? Application.Current?.MainWindow;

    /// <summary>
    /// The wording and flow belong to PluginFolderPrompt.Ask, which receives the plugin's display
    /// name and forWrite. This class supplies only the callback that opens one OpenFolderDialog
    /// with the given title and returns the chosen folder, or null on cancel.
    /// </summary>
    public Task<string?> PickFolderAsync(string pluginId, bool forWrite, CancellationToken cancellationToken) =>
        OnUi(() => PluginFolderPrompt.Ask(new WpfDialogs(), pluginName(pluginId), forWrite, title =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Multiselect = false, Title = title };
            return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
        }));

    /// <summary>
    /// The description and the pattern are the same joined list, so extensions ["csv", "txt"] give
    /// the filter "*.csv;*.txt|*.csv;*.txt".
    /// </summary>
    public Task<string?> PickFileToOpenAsync(string pluginId, IReadOnlyList<string> extensions, CancellationToken cancellationToken) =>
        OnUi<string?>(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                Filter = string.Join(";", extensions.Select(e => "*." + e)) + "|" +
                         string.Join(";", extensions.Select(e => "*." + e)),
            };
            return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
        });

    /// <summary>
    /// For extension "pdf" the filter is "*.pdf|*.pdf". A null suggestedName becomes an empty file
    /// name, AddExtension appends DefaultExt when the typed name has none, and OverwritePrompt asks
    /// before an existing file is replaced.
    /// </summary>
    public Task<string?> PickFileToSaveAsync(string pluginId, long totalBytes, string extension, string? suggestedName,
        CancellationToken cancellationToken)
        => OnUi<string?>(() =>
        {
            // Deliberately no InitialDirectory.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = extension,
                OverwritePrompt = true,
                Filter = "*." + extension + "|*." + extension,
                FileName = suggestedName ?? "",
            };
            return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
        });

    /// Pusula's own backup folder, created on demand, scoped to this plugin. It is
    /// proposed, never forced: the person can still save somewhere else.
    private string? StartFolder(string pluginId)
    {
        // Without a backupFolder function, no start folder is proposed and the dialog opens at its
        // default location.
        if (backupFolder is null) return null;
        // CreateDirectory creates any missing levels and also succeeds for an existing folder,
        // returning its absolute path. Path, permission and argument errors yield null, so the
        // picker still opens without a start folder.
        try { return Directory.CreateDirectory(backupFolder(pluginId)).FullName; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public Task<string?> PickBackupToSaveAsync(string pluginId, string suggestedName, CancellationToken cancellationToken) =>
        OnUi<string?>(() =>
        {
            // Unlike a plugin's own document export, this one is Pusula's: the
            // person wants Pusula's backup folder, not a blank Documents view.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "ctyedek",
                OverwritePrompt = true,
                Filter = "*.ctyedek|*.ctyedek",
                FileName = suggestedName,
            };
            // Runs inside the UI delegate, so the folder is created or confirmed each time the
            // picker opens, and InitialDirectory is set only when that succeeded.
            if (StartFolder(pluginId) is { } folder) dialog.InitialDirectory = folder;
            return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
        });

    public Task<string?> PickBackupToOpenAsync(string pluginId, CancellationToken cancellationToken) =>
        OnUi<string?>(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                Filter = "*.ctyedek|*.ctyedek",
            };
            // Uses the same per-plugin start folder as the save picker, so the person is shown
            // where backups were proposed to be saved.
            if (StartFolder(pluginId) is { } folder) dialog.InitialDirectory = folder;
            return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
        });

    /// Opens a folder in the person's file manager.
    public Task<bool> ShowFolderAsync(string pluginId, string folder, CancellationToken cancellationToken)
    {
        // A missing folder returns false without starting any process.
        if (!Directory.Exists(folder)) return Task.FromResult(false);
        try
        {
            // UseShellExecute makes the shell open the folder path with its default handler.
            // Disposing the Process object only releases its handle, and true is returned once the
            // start call returns, without waiting.
            using var process = Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A shell or process start failure becomes false, while other exception types still
            // propagate to the caller.
            return Task.FromResult(false);
        }
    }
}
