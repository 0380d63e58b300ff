using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// The catalog's desktop apps on Windows: what the uninstall keys and the install folder show, the
/// verified package download and its silent installer, removal through the app's own uninstaller,
/// and the pending-operation file that lets the next session see an operation it did not finish.
/// </summary>
public sealed class DesktopAppEngine
{
    private const string PendingFile = "bekleyen-islem.json";

    private readonly string _workDirectory;
    private readonly string _productVersion;
    private readonly HttpMessageHandler? _handler;

    public DesktopAppEngine(string workDirectory, string productVersion, HttpMessageHandler? handler = null)
    {
        _workDirectory = workDirectory;
        _productVersion = productVersion;
        _handler = handler;
        // The defaults start real processes and read the registry. Both can be replaced through
        // init.
        RunInstaller = RunAndWaitAsync;
        ReadUninstallKey = ReadRegistry;
    }

    public static string DefaultWorkDirectory => AppIdentity.DataPath("uygulamalar");

    /// <summary>Launcher seam: runs an installer or uninstaller and returns its exit code.</summary>
    internal Func<ProcessStartInfo, CancellationToken, Task<int>> RunInstaller { get; init; }

    /// <summary>Reader seam: an uninstall key's values in one scope, or null when it is absent.</summary>
    internal Func<AppScope, string, IReadOnlyDictionary<string, string>?> ReadUninstallKey { get; init; }

    private sealed record Pending(string AppId, AppOperation Operation, int ProcessId);

    public Task<AppObservation> ObserveAsync(AppEntry app, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var copies = new List<InstalledCopy>();
        var broken = new List<BrokenCopy>();
        // A copy can exist in each scope, and each is reported on its own.
        foreach (var scope in (AppScope[])[AppScope.CurrentUser, AppScope.AllUsers])
        {
            if (ReadUninstallKey(scope, app.Identity.UninstallKey) is not { } key) continue;
            var version = key.GetValueOrDefault("DisplayVersion");
            // InstallLocation is sometimes stored with surrounding quotes.
            var folder = key.GetValueOrDefault("InstallLocation")?.Trim('"');
            var program = folder is null ? null : Path.Combine(folder, app.Identity.Executable);
            var release = AppStatusEvaluator.ReleaseVersion(version);
            // A key whose program is missing counts as broken, not absent.
            if (program is null || !File.Exists(program))
            {
                broken.Add(new BrokenCopy(scope, "APP_PROGRAM_MISSING", version));
                continue;
            }
            var programVersion = FileVersionInfo.GetVersionInfo(program).ProductVersion;
            // A readable program with an unreadable version, or with no adapter, is still broken.
            // Its file version is recorded.
            if (release is null || app.Adapter is not { } adapter)
            {
                broken.Add(new BrokenCopy(scope, "APP_VERSION_UNREADABLE", version, true, programVersion));
                continue;
            }
            copies.Add(new InstalledCopy(scope, release, folder!, program,
                Path.Combine(folder!, AppAdapters.UninstallerFile(adapter, app.Identity)),
                AppAdapters.UninstallerArguments(adapter, scope), version));
        }
        // Process lookup needs names without an extension. The app counts as running if any name
        // set matches.
        var running = app.Identity.NameSets.Any(names => Running(Path.GetFileNameWithoutExtension(names.Executable)));
        var installerRunning = app.Adapter is { } a && AppAdapters.InstallerLock(a, app.Identity) is { } lockName
            && NamedLock.Exists(lockName);
        bool? updaterReady = null;
        // Only the first copy is checked, CurrentUser before AllUsers. The value stays null when
        // no copy exists or the adapter has no updater config. A missing config file is passed on
        // as null.
        if (copies.FirstOrDefault() is { } copy && app.Adapter is { } kind && AppAdapters.UpdaterConfigFile(kind) is { } config)
        {
            var path = Path.Combine(copy.Folder, config);
            updaterReady = AppAdapters.UpdaterReadsFeed(File.Exists(path) ? File.ReadAllText(path) : null, app.UpdateFeed);
        }
        return Task.FromResult(new AppObservation(copies, broken, running, installerRunning, updaterReady,
            DesktopShortcut(app)));
    }

    /// <summary>Downloads the pinned package from the official host, checks it and runs it silently.</summary>
    public async Task<AppRunResult> InstallAsync(AppEntry app, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (app.Package is not { } package || app.Adapter is not { } adapter) return new AppRunResult("APP_NO_PACKAGE");
        // A null host set means the URL is not an allowed official location for this app and
        // version.
        if (OfficialUriPolicy.AppPackageHosts(app.Id, package.Version, package.Url) is not { } hosts)
            return new AppRunResult("DOWNLOAD_URL_NOT_ALLOWED");
        Directory.CreateDirectory(_workDirectory);
        var file = Path.Combine(_workDirectory, package.FileName);
        try
        {
            progress?.Report(new InstallProgress(InstallStage.Downloading, 0));
            // The downloader fetches only from these hosts.
            using (var downloader = new ReleaseDownloader(_productVersion, hosts, "DOWNLOAD", _handler))
            {
                var failure = await downloader.DownloadAsync(package.Url!, file, package.Size, package.Sha256,
                    new OfficialInstaller.SyncProgress(f => progress?.Report(new InstallProgress(InstallStage.Downloading, f))),
                    cancellationToken);
                if (failure is not null) return new AppRunResult(failure);
            }
            progress?.Report(new InstallProgress(InstallStage.Verifying));
            // The installer is checked and started while this handle holds it, so it can't be
            // swapped between the check and the start.
            using var held = HeldFile.Open(file);
            // The hash is checked again on the held file, so the bytes that run are the bytes
            // checked.
            if (!held.HasSha256(package.Sha256, package.Size))
                return new AppRunResult("DOWNLOAD_HASH_MISMATCH");
            progress?.Report(new InstallProgress(InstallStage.Running));
            var start = new ProcessStartInfo(held.Path) { UseShellExecute = false, WorkingDirectory = _workDirectory };
            foreach (var argument in AppAdapters.InstallerArguments(adapter)) start.ArgumentList.Add(argument);
            var exit = await Run(app, AppOperation.Install, start, cancellationToken);
            // A null exit means the installer did not start. Otherwise the exit code is mapped to
            // an outcome.
            return new AppRunResult(exit is null ? "APP_START_FAILED" : "APP_INSTALLER_EXITED",
                exit is { } code ? AppAdapters.Outcome(code) : null, exit, package.Sha256);
        }
        finally
        {
            // The download is removed on every path. A failed delete is left for CleanUpAsync.
            try { File.Delete(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs the copy's own uninstaller quietly.</summary>
    public async Task<AppRunResult> UninstallAsync(AppEntry app, InstalledCopy copy, CancellationToken cancellationToken)
    {
        if (app.Adapter is not { } adapter) return new AppRunResult("APP_UNINSTALLER_START_FAILED");
        // A missing uninstaller is reported as a start failure before a pending record is written.
        if (!File.Exists(copy.Uninstaller)) return new AppRunResult("APP_UNINSTALLER_START_FAILED");
        var start = new ProcessStartInfo(copy.Uninstaller) { UseShellExecute = false, WorkingDirectory = copy.Folder };
        foreach (var argument in AppAdapters.QuietUninstallerArguments(adapter, copy.Scope)) start.ArgumentList.Add(argument);
        var exit = await Run(app, AppOperation.Uninstall, start, cancellationToken);
        return exit is { } code
            ? new AppRunResult("APP_UNINSTALLER_EXITED", AppAdapters.Outcome(code), code)
            : new AppRunResult("APP_UNINSTALLER_START_FAILED");
    }

    public Task<string> OpenAsync(AppEntry app, InstalledCopy copy)
    {
        try
        {
            // The started app is not tracked. Its handle is released at once.
            Process.Start(new ProcessStartInfo(copy.Executable) { UseShellExecute = false, WorkingDirectory = copy.Folder })?.Dispose();
            return Task.FromResult("APP_STARTED");
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            return Task.FromResult(error is Win32Exception { NativeErrorCode: 1223 } ? "APP_START_CANCELLED" : "APP_START_FAILED");
        }
    }

    public Task<string> RemoveDesktopShortcutAsync(AppEntry app)
    {
        if (DesktopShortcut(app) is not { } path) return Task.FromResult("SHORTCUT_NOT_FOUND");
        try
        {
            File.Delete(path);
            return Task.FromResult("SHORTCUT_REMOVED");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult("SHORTCUT_REMOVE_FAILED");
        }
    }

    /// <summary>The version the official host announces for the app.</summary>
    public async Task<(string, AppReleaseInfo?)> LatestReleaseAsync(AppEntry app, CancellationToken cancellationToken)
    {
        if (OfficialUriPolicy.AppVersionFeed(app.Id) is not { } feed) return ("APP_FEED_FAILED", null);
        // Timeouts and HTTP errors become APP_FEED_FAILED. Cancellation by the caller still
        // propagates.
        try
        {
            // A handler created here is disposed with the client. A supplied one is not. Redirects
            // are off.
            using var client = new HttpClient(_handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, _handler is null)
            { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > AppReleaseFeed.MaxBytes)
                return ("APP_FEED_FAILED", null);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // For a feed path /a/b/feed.json the segments are "/", "a/", "b/" and "feed.json", so
            // the folder is "b".
            var folder = new Uri(feed).Segments[^2].TrimEnd('/');
            return AppReleaseFeed.Parse(body, folder) is { } info ? ("APP_FEED_OK", info) : ("APP_FEED_FAILED", null);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return ("APP_FEED_FAILED", null);
        }
    }

    /// <summary>An operation a previous session started and did not see through.</summary>
    public Task<PendingAppOperation?> PendingAsync()
    {
        var pending = ReadPending();
        // The record also reports whether its process is still alive.
        return Task.FromResult(pending is null ? null
            : new PendingAppOperation(pending.AppId, pending.Operation, Alive(pending.ProcessId)));
    }

    /// <summary>Waits out a still-running operation of a previous session, then forgets it.</summary>
    public async Task FinishPendingAsync(CancellationToken cancellationToken)
    {
        if (ReadPending() is not { } pending) return;
        while (Alive(pending.ProcessId)) await Task.Delay(1000, cancellationToken);
        File.Delete(Path.Combine(_workDirectory, PendingFile));
    }

    /// <summary>Removes downloads an interrupted session left behind.</summary>
    public Task CleanUpAsync()
    {
        // Nothing is deleted while an operation is pending, so its installer is never removed
        // while in use.
        if (Directory.Exists(_workDirectory) && ReadPending() is null)
        {
            foreach (var file in Directory.EnumerateFiles(_workDirectory, "*.exe"))
            {
                try { File.Delete(file); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
        return Task.CompletedTask;
    }

    private async Task<int?> Run(AppEntry app, AppOperation operation, ProcessStartInfo start, CancellationToken cancellationToken)
    {
        var pending = Path.Combine(_workDirectory, PendingFile);
        Directory.CreateDirectory(_workDirectory);
        // The record is written before the start with this process's id, and removed in the
        // finally block whatever the outcome.
        File.WriteAllText(pending, JsonSerializer.Serialize(new Pending(app.Id, operation, Environment.ProcessId)));
        try
        {
            return await RunInstaller(start, cancellationToken);
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            File.Delete(pending);
        }
    }

    private static async Task<int> RunAndWaitAsync(ProcessStartInfo start, CancellationToken cancellationToken)
    {
        // A null Process becomes InvalidOperationException, which Run turns into a null exit.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("APP_START_FAILED");
        // Cancelling stops the wait but does not end the installer.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    private Pending? ReadPending()
    {
        var path = Path.Combine(_workDirectory, PendingFile);
        try
        {
            // An unreadable or malformed record reads as no pending operation.
            return File.Exists(path) ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(path)) : null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool Alive(int processId)
    {
        // A record from this process is never a previous session's running operation.
        if (processId == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    private static bool Running(string name)
    {
        var processes = Process.GetProcessesByName(name);
        // Only the count is needed, so every handle is released.
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// The first name set with a shortcut on the current user's desktop wins.
    /// </summary>
    private static string? DesktopShortcut(AppEntry app) =>
        app.Identity.NameSets
            .Select(names => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), names.ShortcutName + ".lnk"))
            .FirstOrDefault(File.Exists);

    private static IReadOnlyDictionary<string, string>? ReadRegistry(AppScope scope, string uninstallKey)
    {
        var hive = scope == AppScope.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        // The 64-bit view is read whatever the process's bitness.
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + uninstallKey);
        // Only string values are kept, with value names compared case-insensitively. A missing key
        // returns null.
        return key?.GetValueNames().Where(n => key.GetValue(n) is string)
            .ToDictionary(n => n, n => (string)key.GetValue(n)!, StringComparer.OrdinalIgnoreCase);
    }
}
