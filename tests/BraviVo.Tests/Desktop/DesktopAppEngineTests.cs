/*
 * Tests for installing, updating, removing and recovering catalog desktop apps through
 * DesktopAppEngine. Each engine works in one work folder. Its installer hook records every start,
 * snapshots the pending record while the run is in progress, and then edits the uninstall-key
 * dictionary the engine reads. Publish puts setup bytes on the feed and returns a catalog entry
 * pinning their size and SHA-256. Status chains ObserveAsync into AppStatusEvaluator, so the tests
 * assert on the evaluated state.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;
using BraviVo.Stubs;
using BraviVo.Windows;
using Xunit;

namespace BraviVo.Tests.Desktop;

/// <summary>
/// The catalog's desktop apps through the engine: the official host is the stand-in feed, the uninstall keys a
/// dictionary, and the started setup or uninstaller writes or clears its key as the real one would.
/// </summary>
public sealed class DesktopAppEngineTests : IDisposable
{
    /// <summary>
    /// Only the uninstall key named Key returns data; any other key reads as absent.
    /// </summary>
    private const string Id = "cari-takip", Key = "cari-takip-test";
    private readonly UpdateFeedServer _feed = new();
    private readonly string _root = Directory.CreateTempSubdirectory("uygulamalar-").FullName;
    private readonly Dictionary<AppScope, Dictionary<string, string>> _registry = [];
    private readonly List<ProcessStartInfo> _started = [];
    /// <summary>
    /// Records the pending record as PendingAsync returns it during the run, plus the raw file
    /// text, which a later test writes back to simulate an interrupted session.
    /// </summary>
    private readonly List<(PendingAppOperation?, string)> _pendingInRun = [];
    private readonly DesktopAppEngine _engine;

    /// <summary>
    /// The RunInstaller closure reads _engine only when it runs, which is after this assignment.
    /// </summary>
    public DesktopAppEngineTests() => _engine = Engine();

    private string Work => Path.Combine(_root, "is");

    private DesktopAppEngine Engine() => new(Work, "1.4.0", _feed.Handler())
    {
        ReadUninstallKey = (scope, key) => key == Key ? _registry.GetValueOrDefault(scope) : null,
        RunInstaller = (start, _) =>
        {
            _started.Add(start);
            _pendingInRun.Add((_engine!.PendingAsync().Result, File.ReadAllText(Path.Combine(Work, "bekleyen-islem.json"))));
            var setup = File.ReadAllText(start.FileName);   // a stand-in setup names its version; an uninstaller is empty
            // Clear removes every scope, so an uninstall leaves nothing installed. A setup's
            // version is its last word: "Çetele kurulumu 1.2.0" gives "1.2.0".
            if (setup.Length == 0) _registry.Clear();
            else Installed(AppScope.CurrentUser, setup.Split(' ')[^1]);
            return Task.FromResult(0);
        },
    };

    /// <summary>The official host serves this version's setup (or other bytes); the entry pins it.</summary>
    private AppEntry Publish(string version, byte[]? served = null)
    {
        // Size and digest are always taken from these bytes, so serving other bytes tests the
        // pinning.
        var setup = Encoding.UTF8.GetBytes("Çetele kurulumu " + version);
        var url = OfficialUriPolicy.AppPackageUrl(Id, version)!;
        // The feed serves by URL path, so publishing again under the same version overwrites the
        // file.
        _feed.Files[new Uri(url).AbsolutePath] = served ?? setup;
        return new AppEntry(Id, "Çetele", "", AppOpening.SeparateWindow, "https://cetele.bravivo.tr/", AppAdapter.ElectronNsis,
            new DesktopIdentity(Key, "Çetele", false, "BraviVo", "Cetele.exe", "Çetele", "Çetele", "tr.bravivo.cetele", "Çetele", "BraviVo", true),
            new AppPackage(version, url, setup.Length, Convert.ToHexStringLower(SHA256.HashData(setup)), "bravivo.tr", new(2026, 11, 1), "Windows 11"),
            OfficialUriPolicy.AppUpdateFeed(Id)!, "%APPDATA%\\Cetele", "", 19041);
    }

    private string Installed(AppScope scope, string version, bool program = true)
    {
        // One folder per scope, named after the enum value.
        var folder = Directory.CreateDirectory(Path.Combine(_root, scope.ToString())).FullName;
        // Leaving out Cetele.exe lets a test produce a broken copy.
        if (program) File.WriteAllText(Path.Combine(folder, "Cetele.exe"), "program");
        // The uninstaller is an empty file, which RunInstaller treats as an uninstall.
        File.WriteAllText(Path.Combine(folder, "Uninstall Çetele.exe"), "");
        // InstallLocation is stored wrapped in quotes.
        _registry[scope] = new() { ["DisplayVersion"] = version, ["InstallLocation"] = "\"" + folder + "\"" };
        return folder;
    }

    private async Task<AppStatus> Status(AppEntry app) => AppStatusEvaluator.Evaluate(app, await _engine.ObserveAsync(app, default));

    [Fact]
    public async Task An_app_is_installed_from_the_official_download_updated_from_the_feed_and_removed()
    {
        var app = Publish("1.2.0");
        Assert.Equal(AppInstallation.NotInstalled, (await Status(app)).Installation);

        var run = await _engine.InstallAsync(app, null, default);
        Assert.Equal(new AppRunResult("APP_INSTALLER_EXITED", InstallOutcome.Succeeded, 0, app.Package.Sha256), run);
        // The first run is the downloaded setup with silent, per-user arguments.
        Assert.Equal("/S /currentuser --no-desktop-shortcut", string.Join(' ', _started[0].ArgumentList));
        Assert.Equal(new PendingAppOperation(Id, AppOperation.Install, false), _pendingInRun[0].Item1);
        // After a finished run the engine leaves neither the download nor bekleyen-islem.json
        // behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Work));   // the download and the pending record are gone
        var status = await Status(app);
        Assert.Equal((AppInstallation.Installed, "1.2.0", AppUpdate.UpToDate), (status.Installation, status.Copy!.Version, status.Update));

        // The version feed announces 1.3.0 and the catalog pins it: without an updater reading the feed, the
        // pinned setup is installed over the copy.
        _feed.Files["/indir/cari-takip/surum.json"] = """{"uygulama":"cari-takip","surum":"1.3.0","notlar":"Yenilikler"}"""u8.ToArray();
        Assert.Equal(("APP_FEED_OK", new AppReleaseInfo("1.3.0", null, "Yenilikler")), await _engine.LatestReleaseAsync(app, default));
        app = Publish("1.3.0");
        // This copy has no resources/app-update.yml, so the update path is a verified reinstall of
        // the pinned setup rather than the product's updater.
        Assert.Equal((AppUpdate.Available, AppUpdatePath.VerifiedReinstall), ((await Status(app)).Update, (await Status(app)).UpdatePath));
        Assert.Equal(InstallOutcome.Succeeded, (await _engine.InstallAsync(app, null, default)).Outcome);
        var copy = (await Status(app)).Copy!;
        Assert.Equal("1.3.0", copy.Version);

        var removed = await _engine.UninstallAsync(app, copy, default);
        Assert.Equal(new AppRunResult("APP_UNINSTALLER_EXITED", InstallOutcome.Succeeded, 0), removed);
        // The uninstaller from the observed copy is run with its own argument order, "/currentuser
        // /S".
        Assert.Equal((copy.Uninstaller, "/currentuser /S"), (_started[^1].FileName, string.Join(' ', _started[^1].ArgumentList)));
        Assert.Equal(AppOperation.Uninstall, _pendingInRun[^1].Item1!.Operation);
        Assert.Equal(AppInstallation.NotInstalled, (await Status(app)).Installation);
    }

    [Fact]
    public async Task Only_the_pinned_file_from_the_official_url_is_run_and_only_this_apps_feed_is_an_offer()
    {
        // "1.3.1" has the same length as "1.3.0", so the size matches and only the hash fails.
        var app = Publish("1.3.0", served: Encoding.UTF8.GetBytes("Çetele kurulumu 1.3.1"));
        Assert.Equal(new AppRunResult("DOWNLOAD_HASH_MISMATCH"), await _engine.InstallAsync(app, null, default));
        // The entry from this call is dropped, so app still pins the 1.3.0 setup, and the longer
        // served file fails on size.
        Publish("1.3.0", served: Encoding.UTF8.GetBytes("Çetele kurulumu 1.3.0 ve fazlası"));
        Assert.Equal(new AppRunResult("DOWNLOAD_SIZE_MISMATCH"), await _engine.InstallAsync(app, null, default));
        var asked = _feed.Requests.Count;
        var foreign = app with { Package = app.Package with { Url = "https://bravivo.tr.example/indir/cari-takip/Cetele-Kurulum-1.3.0.exe" } };
        // A look-alike host is refused before any request, so the request count is unchanged.
        Assert.Equal(new AppRunResult("DOWNLOAD_URL_NOT_ALLOWED"), await _engine.InstallAsync(foreign, null, default));
        Assert.Equal(asked, _feed.Requests.Count);
        Assert.Empty(_started);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Work));

        // A version file naming a different app is not accepted as this app's release.
        _feed.Files["/indir/cari-takip/surum.json"] = """{"uygulama":"z-raporu","surum":"9.0.0"}"""u8.ToArray();
        Assert.Equal(("APP_FEED_FAILED", (AppReleaseInfo?)null), await _engine.LatestReleaseAsync(app, default));
    }

    [Fact]
    public async Task A_copy_is_broken_without_its_program_or_a_release_version_and_its_own_updater_takes_updates()
    {
        var app = Publish("1.3.0");
        // The registry entry exists but the program file does not.
        Installed(AppScope.AllUsers, "1.2.0", program: false);
        Assert.Equal((AppInstallation.Broken, "APP_PROGRAM_MISSING"), ((await Status(app)).Installation, (await Status(app)).BrokenCode));
        // Writing again replaces the AllUsers entry and adds the program. A four-part version
        // cannot be read as a release version.
        Installed(AppScope.AllUsers, "1.2.0.7");
        Assert.Equal("APP_VERSION_UNREADABLE", (await Status(app)).BrokenCode);

        var folder = Installed(AppScope.CurrentUser, "1.2.0");
        Directory.CreateDirectory(Path.Combine(folder, "resources"));
        // An app-update.yml pointing at this app's feed makes the copy's own updater the update
        // path.
        File.WriteAllText(Path.Combine(folder, "resources", "app-update.yml"), "provider: generic\r\nurl: " + app.UpdateFeed + "\r\n");
        Assert.Equal(AppUpdatePath.ProductUpdater, (await Status(app)).UpdatePath);
    }

    [Fact]
    public async Task An_operation_a_session_did_not_see_through_is_reported_next_time_then_forgotten_and_its_download_removed()
    {
        var app = Publish("1.3.0");
        await _engine.InstallAsync(app, null, default);
        // The session ends while the setup runs: its record and download stay behind.
        File.WriteAllText(Path.Combine(Work, "bekleyen-islem.json"), _pendingInRun[0].Item2);
        var download = Path.Combine(Work, app.Package.FileName);
        File.WriteAllText(download, "");

        // A new engine over the same work folder acts as the next session.
        var next = Engine();
        Assert.Equal(new PendingAppOperation(Id, AppOperation.Install, false), await next.PendingAsync());
        // While the record is pending, cleanup leaves its download in place.
        await next.CleanUpAsync();
        Assert.True(File.Exists(download));
        // Once the pending operation is finished, the record is gone and the next cleanup deletes
        // the download.
        await next.FinishPendingAsync(default);
        Assert.Null(await next.PendingAsync());
        await next.CleanUpAsync();
        Assert.False(File.Exists(download));
    }

    public void Dispose()
    {
        // Stops the feed server, then deletes the temp root.
        _feed.Dispose();
        Directory.Delete(_root, true);
    }
}
