/*
 * Windows implementations of the presentation layer's service interfaces. The update, desktop-app
 * and official-installer adapters pass each call straight to a core engine, adding only this
 * process's id and start time or facts about the OS platform. The browser, support-channel and
 * helper adapters do their own work through the shell, the registry, the clipboard and Explorer.
 * Most outcomes come back as short code strings or booleans. DefaultBrowserLauncher.Open is the
 * exception: it throws when the policy rejects the URL.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using BraviVo.Core;
using BraviVo.Presentation;
using BraviVo.Windows;

namespace BraviVo.Desktop.Services;

/// <summary>The program's own update on Windows: the engine's steps, for this process.</summary>
internal sealed class WindowsAppUpdater(AppUpdateEngine engine) : IAppUpdater
{
    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) => engine.CheckAsync(cancellationToken);

    public Task<UpdateStageResult> PrepareAsync(ReleaseOffer offer, IProgress<double>? progress, CancellationToken cancellationToken)
        => engine.PrepareAsync(offer, progress, cancellationToken);

    // The updater waits for this process by id and start time before it replaces the tree.
    public string Apply(UpdateStageResult staged) => engine.Apply(staged, Environment.ProcessId, UpdaterExit.CurrentProcessStart());

    public UpdateOutcome TakeLastOutcome() => engine.TakeLastOutcome()!;
}

/// <summary>The catalog's desktop apps on this Windows.</summary>
internal sealed class WindowsDesktopApps(DesktopAppEngine engine) : IDesktopApps
{
    /// <summary>
    /// Computed once per instance from three values: an X64 flag, the OS architecture name in
    /// lowercase (X64 becomes "x64", Arm64 becomes "arm64"), and the Windows build number taken
    /// from the OS version.
    /// </summary>
    public AppPlatform Platform { get; } = new(RuntimeInformation.OSArchitecture == Architecture.X64,
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Environment.OSVersion.Version.Build);

    public Task<AppObservation> ObserveAsync(AppEntry app, CancellationToken cancellationToken) => engine.ObserveAsync(app, cancellationToken);

    public Task<AppRunResult> InstallAsync(AppEntry app, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        => engine.InstallAsync(app, progress, cancellationToken);

    public Task<AppRunResult> UninstallAsync(AppEntry app, InstalledCopy copy, CancellationToken cancellationToken)
        => engine.UninstallAsync(app, copy, cancellationToken);

    public Task<string> OpenAsync(AppEntry app, InstalledCopy copy) => engine.OpenAsync(app, copy);

    public Task<string> RemoveDesktopShortcutAsync(AppEntry app) => engine.RemoveDesktopShortcutAsync(app);

    public async Task<(string, AppReleaseInfo)> LatestReleaseAsync(AppEntry app, CancellationToken cancellationToken)
        => (await engine.LatestReleaseAsync(app, cancellationToken))!;

    public Task<PendingAppOperation?> PendingAsync() => engine.PendingAsync();

    public Task FinishPendingAsync(CancellationToken cancellationToken) => engine.FinishPendingAsync(cancellationToken);

    public Task CleanUpAsync() => engine.CleanUpAsync();
}

/// <summary>Official helper installers through the verified installer service.</summary>
internal sealed class WindowsOfficialInstaller(OfficialInstaller installer) : IOfficialInstaller
{
    public Task<PackageRunResult> InstallAsync(InstallerPackage package, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken, bool removeInstalled = false)
        => installer.InstallAsync(package, progress, cancellationToken, removeInstalled);

    public Task<PackageRunResult> LaunchBundledAsync(InstallerPackage package, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
        => installer.LaunchBundledAsync(package, progress, cancellationToken);
}

/// <summary>Opens allow-listed official pages in the default browser, or in the one a helper needs.</summary>
internal sealed class DefaultBrowserLauncher(HelperCatalog helpers) : IPortalLauncher
{
    public void Open(string allowlistedUrl)
    {
        // The allow-list check runs before any process starts, so a rejected URL never reaches the
        // shell. The exception message is a code, not prose.
        if (!OfficialUriPolicy.IsAllowedBrowserUri(allowlistedUrl))
            throw new ArgumentException("LAUNCH_URL_NOT_ALLOWED", nameof(allowlistedUrl));
        // Shell execution hands the URL to the user's default handler. Disposing the returned
        // Process only releases its handle and leaves the browser running, and a null return (no
        // new process) is tolerated.
        Process.Start(new ProcessStartInfo(allowlistedUrl) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>The browser is found through its App Paths entry (e.g. "chrome" → chrome.exe).</summary>
    public bool OpenIn(string browser, string allowlistedUrl)
    {
        // A browser may be launched only if some catalog helper names it in its Browser field,
        // compared ordinally and so case-sensitively. An unknown browser or a disallowed URL
        // returns false without touching the registry.
        if (!OfficialUriPolicy.IsAllowedBrowserUri(allowlistedUrl)
            || !helpers.Helpers.Any(h => string.Equals(h.Browser, browser, StringComparison.Ordinal)))
            return false;
        // Only "edge" is renamed, to msedge.exe. Every other name gets ".exe" appended as it is,
        // so "chrome" looks up chrome.exe.
        var exe = (browser == "edge" ? "msedge" : browser) + ".exe";
        // The per-user hive is tried before the machine hive, so a per-user install takes
        // precedence. The first hive whose entry points to an existing file decides the outcome.
        foreach (var hive in (RegistryKey[])[Registry.CurrentUser, Registry.LocalMachine])
        {
            using var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            // The default value holds the executable path, possibly wrapped in quotes, which are
            // trimmed before the existence check and the start. A missing key, a non-string value
            // or an absent file moves on to the next hive.
            if (key?.GetValue(null) is not string path || !File.Exists(path.Trim('"'))) continue;
            try
            {
                // The executable is started directly, with the URL as a single ArgumentList entry.
                // No shell is involved, and the URL stays one argument even if it contains spaces.
                var start = new ProcessStartInfo(path.Trim('"')) { UseShellExecute = false };
                start.ArgumentList.Add(allowlistedUrl);
                Process.Start(start)?.Dispose();
                return true;
            }
            catch (Win32Exception)
            {
                // A start failure ends the search with false, and the other hive is not tried.
                return false;
            }
        }
        return false;
    }
}

/// <summary>Support channels on Windows: shell links, the clipboard, Explorer and the data folder.</summary>
internal sealed class WindowsSupportChannels(string productVersion) : ISupportChannels
{
    /// <summary>
    /// The contact URI goes to the shell's default handler with no check here. Any exception from
    /// the start reaches the caller.
    /// </summary>
    public void Open(string contactUri) => Process.Start(new ProcessStartInfo(contactUri) { UseShellExecute = true })?.Dispose();

    public bool Copy(string text)
    {
        try
        {
            // WPF's clipboard can raise COMException while another process holds it open, and that
            // case is reported as false.
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>Reports are saved under the data folder, named with this version.</summary>
    public string SaveReport(string fileName, byte[] content)
    {
        // Path.GetFileName drops any directory part of the requested name, so "..\a\report.txt" is
        // written as report.txt inside this version's folder. An existing file with that name is
        // overwritten, and the full path is returned.
        var folder = AppIdentity.DataPath("destek", productVersion);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        File.WriteAllBytes(path, content);
        return path;
    }

    public bool CopyFile(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            // The file goes on the clipboard as a one-item file drop list, so a paste in Explorer
            // yields the file itself rather than its path as text.
            Clipboard.SetFileDropList([path]);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    public void RevealFile(string path)
    {
        try
        {
            // Explorer gets "/select,<path>" as a single argument, so it opens the containing
            // folder with the file selected. A failure to start Explorer is ignored.
            var start = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            start.ArgumentList.Add("/select," + path);
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception)
        {
        }
    }

    public string? DataFolder => AppIdentity.DataRoot;

    public bool OpenDataFolder()
    {
        try
        {
            // The folder is created first so the shell has a directory to open, even before
            // anything has been saved.
            Directory.CreateDirectory(AppIdentity.DataRoot);
            Process.Start(new ProcessStartInfo(AppIdentity.DataRoot) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>Starts an installed helper program and shows its licence file.</summary>
internal sealed class WindowsHelperService(HelperCatalog helpers) : IHelperService
{
    public Task<string> StartAsync(string helperId, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here. The rest runs synchronously, and every result is an
        // already-completed task carrying a code.
        cancellationToken.ThrowIfCancellationRequested();
        // Program returns a path only for a catalog helper whose resolved file exists.
        if (Program(helperId) is not { } program) return Task.FromResult("HELPER_NOT_FOUND");
        // Only a program signed by the catalog's publisher is started.
        try
        {
            // The program is checked and started while this handle holds it.
            using var held = HeldFile.Open(program);
            // Online Authenticode verification runs on the held handle, then the signer hash is
            // compared with the helper's pinned publisher hashes. A helper with no pins gets an
            // empty list, which CheckPublisher answers with PUBLISHER_UNPINNED, so that helper is
            // never started.
            var (trusted, code) = Authenticode.CheckPublisher(Authenticode.VerifyOnline(held.Handle, held.Path, null),
                helpers.Find(helperId).PublisherSha256 ?? []);
            // On rejection the Authenticode or pin code is returned unchanged, for example
            // NOT_SIGNED or PUBLISHER_PIN_MISMATCH.
            if (!trusted) return Task.FromResult(code);
            // The helper starts through the shell, with its own folder as the working directory.
            Process.Start(new ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(program) })?.Dispose();
            return Task.FromResult("HELPER_STARTED");
        }
        catch (Win32Exception error)
        {
            // Native error 1223 is reported as a cancelled start. Any other Win32 failure is
            // reported as a failed start.
            return Task.FromResult(error.NativeErrorCode == 1223 ? "HELPER_START_CANCELLED" : "HELPER_START_FAILED");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // IO and access errors are treated as the helper not being found. These include the
            // file disappearing or becoming locked between the lookup and the open.
            return Task.FromResult("HELPER_NOT_FOUND");
        }
    }

    public string RevealLicenseFile(string helperId)
    {
        // Both an installed program and a licence entry in the catalog are required.
        if (Program(helperId) is not { } program || helpers.Find(helperId).License is not { } license)
            return "HELPER_LICENSE_FILE_NOT_FOUND";
        // The licence file name is resolved against the program's folder and normalised. For
        // example, program C:\Program Files\Tool\tool.exe with File "LICENSE.txt" gives C:\Program
        // Files\Tool\LICENSE.txt.
        var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(program)!, license.File));
        if (!File.Exists(path)) return "HELPER_LICENSE_FILE_NOT_FOUND";
        var start = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        start.ArgumentList.Add("/select," + path);
        Process.Start(start)?.Dispose();
        return "HELPER_LICENSE_FILE_SHOWN";
    }

    private string? Program(string helperId)
    {
        // Returns null when the helper is unknown, lacks a root or relative path, has a relative
        // path that IsSafeProgramPath rejects, or has a root folder that resolves to an empty
        // string. Any root other than LocalAppData and ProgramFilesX86 maps to Program Files.
        if (helpers.Find(helperId) is not { Root: { } root, RelativePath: { } relative }
            || !HelperCatalogLoader.IsSafeProgramPath(relative)
            || Environment.GetFolderPath(root switch
            {
                HelperRoot.LocalAppData => Environment.SpecialFolder.LocalApplicationData,
                HelperRoot.ProgramFilesX86 => Environment.SpecialFolder.ProgramFilesX86,
                _ => Environment.SpecialFolder.ProgramFiles,
            }) is not { Length: > 0 } folder)
            return null;
        // The combined path is normalised before the existence check, and a missing file also
        // yields null.
        var path = Path.GetFullPath(Path.Combine(folder, relative));
        return File.Exists(path) ? path : null;
    }
}
