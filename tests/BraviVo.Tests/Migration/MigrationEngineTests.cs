/*
 * Runs MigrationEngine through one whole move and one failed move. Both go over a temporary folder
 * tree that the constructor fills with a new install, a legacy install with its uninstaller, and a
 * legacy data folder holding a SQLite register and side files. The engine gets the real
 * MigrationFileSystem and a TestProtector per entropy, while small fakes stand behind its
 * registry, process, instance, shortcut and log interfaces. FakeProcesses shares the FakeRegistry,
 * so starting the legacy uninstaller drops the legacy uninstall entry the engine reads afterwards.
 * Time comes only from the shared TestClock, which the tests move forward to cross the backup and
 * retry waits.
 */
using System.Security.Cryptography;
using BraviVo.Core;
using BraviVo.Migration;
using BraviVo.Persistence;
using BraviVo.Tests.Persistence;
using Xunit;

namespace BraviVo.Tests.Migration;

/// <summary>
/// A legacy install moved by the engine over a folder tree the test builds: the real file copy,
/// SQLite backup, re-protection and verification run; the registry, processes and named objects are
/// stand-ins behind the engine's own interfaces.
/// </summary>
public sealed class MigrationEngineTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary tree, which Dispose removes, so the two tests
    /// never see each other's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bravivo-goc-").FullName;
    /// <summary>
    /// The engine reads the time through the lambda passed in Engine, so setting _clock.UtcNow
    /// later moves the engine's "now" as well.
    /// </summary>
    private readonly TestClock _clock = new(Records.Now);
    /// <summary>
    /// The same identities are handed to the engine, so the exe names, folder names and installer
    /// ids used to lay out the tree are the ones the engine looks up.
    /// </summary>
    private readonly IMigrationIdentities _ids = AppMigrationIdentities.Instance;
    /// <summary>
    /// One instance is shared with FakeProcesses, so registry edits made when a process is started
    /// are visible to the engine's next read.
    /// </summary>
    private readonly FakeRegistry _registry = new();
    private readonly MigrationRoots _roots;
    /// <summary>
    /// The only register row in the legacy store; the success test expects this exact record back
    /// from the moved database.
    /// </summary>
    private readonly RegisterRecord _record = Records.Make("Örnek Gıda Ltd.", new DateOnly(2026, 9, 1));

    public MigrationEngineTests()
    {
        // All four roots sit under the temporary folder, but only LocalAppData (the first) is
        // filled: both installs and both data folders live there.
        _roots = new MigrationRoots(Path.Combine(_dir, "local"), Path.Combine(_dir, "belgeler"),
            Path.Combine(_dir, "masaustu"), Path.Combine(_dir, "programlar"));
        // The new program is installed (this run starts from it); the old one is still there.
        Write(Path.Combine(NewInstall, _ids.NewExeName), "yeni");
        // Builds a SHA256SUMS line for the new exe in the sha256sum layout: lowercase hex digest,
        // two spaces, file name, newline.
        var sums = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(NewInstall, _ids.NewExeName))));
        Write(Path.Combine(NewInstall, "SHA256SUMS.txt"), sums + "  " + _ids.NewExeName + "\n");
        // The new installer's entry points at NewInstall and carries the same version string,
        // 1.4.0, that Engine passes to the engine.
        _registry.Entries[_ids.NewInstallerAppId] = new UninstallInfo(true, "", false, "", null, null)
        { InstallLocation = NewInstall, DisplayVersion = "1.4.0" };
        // The legacy uninstall entry names this unins000.exe, which the finalize step later starts
        // with /VERYSILENT.
        Write(Path.Combine(LegacyInstall, _ids.LegacyExeName), "eski");
        Write(Path.Combine(LegacyInstall, "unins000.exe"), "kaldirici");
        _registry.Entries[_ids.LegacyInstallerAppId] = new UninstallInfo(true, Path.Combine(LegacyInstall, "unins000.exe"), false, "", null, null)
        { InstallLocation = LegacyInstall };

        // The legacy register is written under LegacyIdentity.DpapiPurpose. TestProtector only
        // opens a blob under the purpose it was made with, so reading the moved database under
        // AppIdentity.DpapiPurpose needs the fields to be re-protected during the move.
        var store = (SqliteAppStore)SqliteAppStore.Open(Path.Combine(LegacyData, "bravivo.db"), _clock, new TestProtector(LegacyIdentity.DpapiPurpose));
        store.SaveRecord(_record);
        // Settings and imza-durumu.json are expected to arrive in the new data folder, while
        // paket.zip and the WebView2 folder are expected to be left behind.
        Write(Path.Combine(LegacyData, "cekirdek", "ayarlar.json"), "{\"surum\":1}");
        Write(Path.Combine(LegacyData, "updates", "imza-durumu.json"), "{\"sira\":7}");
        Write(Path.Combine(LegacyData, "updates", "paket.zip"), "onbellek");
        Write(Path.Combine(LegacyData, "WebView2", "cache.bin"), "onbellek");
    }

    /// <summary>
    /// Recursive delete of the whole tree, including any archive or staging folder the engine left.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Properties, not fields: a field initializer would run before the constructor assigns _roots.
    /// </summary>
    private string NewInstall => Path.Combine(_roots.LocalAppData, _ids.NewInstallFolder);
    private string LegacyInstall => Path.Combine(_roots.LocalAppData, _ids.LegacyInstallFolder);
    private string LegacyData => Path.Combine(_roots.LocalAppData, _ids.LegacyDataFolder);
    private string NewData => Path.Combine(_roots.LocalAppData, _ids.NewDataFolder);

    private static void Write(string path, string text)
    {
        // File.WriteAllText does not create missing folders, so the parent path is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// PollInterval of 10 ms keeps any waiting loop short; Checkpoint receives named points such as
    /// "files-copied" so a test can act in the middle of a run.
    /// </summary>
    private MigrationEngine Engine(FakeProcesses processes, Action<string>? checkpoint = null) =>
        new(_ids, _roots, NewInstall, "1.4.0", [], _registry, processes, new FakeInstances(), new FakeShortcuts(),
            new MigrationFileSystem(), () => _clock.UtcNow, new FakeLog(), entropy => new TestProtector(entropy))
        { Checkpoint = checkpoint, PollInterval = TimeSpan.FromMilliseconds(10) };

    [Fact]
    public async Task The_new_program_moves_the_old_data_finishes_at_its_start_and_deletes_the_backup_after_30_days()
    {
        var processes = new FakeProcesses(_registry, _ids.LegacyInstallerAppId);
        var engine = Engine(processes);
        // With legacy data present and nothing moved yet, Plan asks in Setup mode and
        // SetupDataWaiting agrees.
        Assert.Equal(new MigrationPlan(MigrationAction.Ask, MigrationMode.Setup), engine.Plan());
        Assert.True(MigrationEngine.SetupDataWaiting(NewInstall, _ids, _roots, _registry));

        var result = await engine.RunAsync(default);

        Assert.Equal(new MigrationRunResult(MigrationOutcome.Continue, "GOC_COMMITTED"), result);
        Assert.Equal("{\"surum\":1}", File.ReadAllText(Path.Combine(NewData, "cekirdek", "ayarlar.json")));
        Assert.True(File.Exists(Path.Combine(NewData, "updates", "imza-durumu.json")));
        Assert.False(File.Exists(Path.Combine(NewData, "updates", "paket.zip")) || Directory.Exists(Path.Combine(NewData, "WebView2")));
        // After the commit, no folder with StagingSuffix is left next to the new data folder.
        Assert.False(Directory.Exists(NewData + MigrationEngine.StagingSuffix));
        // The register opens under the new program's key; the old key no longer reads it.
        var moved = (SqliteAppStore)SqliteAppStore.Open(Path.Combine(NewData, "bravivo.db"), _clock, new TestProtector(AppIdentity.DpapiPurpose));
        Assert.Equal(_record, Assert.Single(moved.LoadRecords()));
        Assert.Equal((1, 0), (engine.State!.RegisterRecords, engine.State.UnreadableRecords));
        // Once committed, Plan has nothing left to ask for.
        Assert.Equal(new MigrationPlan(MigrationAction.None, MigrationMode.Setup), engine.Plan());

        // FinalizeAsync archives the legacy data folder beside its old place under
        // State.ArchiveName, keeps bravivo.db in it, and starts the legacy uninstaller silently.
        Assert.Equal(nameof(MigrationStep.Completed), await engine.FinalizeAsync(default));
        Assert.False(Directory.Exists(LegacyData));
        var archive = Path.Combine(Path.GetDirectoryName(LegacyData)!, engine.State!.ArchiveName!);
        Assert.True(File.Exists(Path.Combine(archive, "bravivo.db")));
        Assert.Contains(processes.Started, s => s.Exe.EndsWith("unins000.exe") && s.Arguments.Contains("/VERYSILENT"));
        Assert.True(engine.State.OldUninstalled);
        // The welcome flag is consumed: true on the first call, false afterwards.
        Assert.True(engine.TakeWelcome());
        Assert.False(engine.TakeWelcome());

        // Twenty-nine days after Records.Now, CleanupBackup keeps the archive; at 31 days it
        // deletes it and records BackupDeleted.
        _clock.UtcNow = Records.Now.AddDays(29);
        Assert.False(engine.CleanupBackup());
        _clock.UtcNow = Records.Now.AddDays(31);
        Assert.True(engine.CleanupBackup());
        Assert.False(Directory.Exists(archive));
        Assert.Equal(MigrationStep.BackupDeleted, engine.State!.Step);
    }

    [Fact]
    public async Task Old_data_that_changes_during_the_copy_stops_the_move_rolls_it_back_and_starts_the_old_program()
    {
        var processes = new FakeProcesses(_registry, _ids.LegacyInstallerAppId);
        // Touching the legacy settings file right after the copy makes source and copy differ,
        // which the verification step reports as GOC_VERIFY_FILES.
        var engine = Engine(processes, point =>
        {
            if (point == "files-copied") File.AppendAllText(Path.Combine(LegacyData, "cekirdek", "ayarlar.json"), " ");
        });

        var result = await engine.RunAsync(default);

        Assert.Equal(new MigrationRunResult(MigrationOutcome.ExitStartedOld, "GOC_VERIFY_FILES", Failed: true), result);
        // The only process started is the legacy exe, so the user is handed back to the old
        // program.
        Assert.Equal(Path.Combine(LegacyInstall, _ids.LegacyExeName), Assert.Single(processes.Started).Exe);
        // Rollback leaves neither the new data folder nor its staging folder, and the legacy
        // database stays in place.
        Assert.False(Directory.Exists(NewData) || Directory.Exists(NewData + MigrationEngine.StagingSuffix));
        Assert.True(File.Exists(Path.Combine(LegacyData, "bravivo.db")));
        var state = engine.State!;
        // FailureTransient false marks this as a permanent failure.
        Assert.Equal((MigrationStep.Failed, "GOC_VERIFY_FILES", false), (state.Step, state.FailureCode, state.FailureTransient));
        // A permanent failure is not tried again by the same version until the wait is over.
        _clock.UtcNow = Records.Now.AddDays(MigrationEngine.PermanentRetryDays);
        Assert.Equal(MigrationAction.Ask, engine.Plan().Action);
    }

    private sealed class FakeRegistry : IMigrationRegistry
    {
        public Dictionary<string, UninstallInfo> Entries { get; } = [];
        /// <summary>
        /// Unknown app ids get an entry whose first flag is false instead of null; run values and
        /// link commands always read as null, and the setters ignore their input.
        /// </summary>
        public UninstallInfo Uninstall(string appId) =>
            Entries.GetValueOrDefault(appId) ?? new UninstallInfo(false, "", false, "", null, null);
        public string? RunValue(string name) => null;
        public void SetRunValue(string name, string command) { }
        public void DeleteRunValue(string name) { }
        public string? LinkCommand(string scheme) => null;
        public void SetLink(string scheme, string description, string exePath) { }
    }

    /// <summary>The old program's uninstaller removes its uninstall entry when it runs.</summary>
    private sealed class FakeProcesses(FakeRegistry registry, string legacyAppId) : IMigrationProcesses
    {
        /// <summary>
        /// Every Start call in order, with its arguments, so the tests can check what was launched.
        /// </summary>
        public List<(string Exe, IReadOnlyList<string> Arguments)> Started { get; } = [];
        /// <summary>
        /// Returns 0 at once and records nothing, so only Start calls appear in Started.
        /// </summary>
        public Task<int> RunAndWaitAsync(string exe, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(0);
        public void Start(string exe, IReadOnlyList<string> arguments, string workingDirectory)
        {
            Started.Add((exe, arguments));
            // Matching by file name alone: starting any unins000.exe removes the legacy uninstall
            // entry, as running the real uninstaller would.
            if (Path.GetFileName(exe) == "unins000.exe") registry.Entries.Remove(legacyAppId);
        }
        /// <summary>
        /// Every wait reports that the process exited.
        /// </summary>
        public Task<bool> WaitForExitAsync(int processId, DateTimeOffset startedAt, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(true);
        /// <summary>
        /// Fixed process id 1 started at Records.Now.
        /// </summary>
        public (int Id, DateTimeOffset StartedAt) Current => (1, Records.Now);
    }

    private sealed class FakeInstances : IAppInstances
    {
        /// <summary>
        /// No other instance is ever running and exit requests return false; Hold returns a
        /// MemoryStream as the disposable lock handle.
        /// </summary>
        public bool IsRunning(string lockName) => false;
        public bool RequestExit(string exitEvent) => false;
        public IDisposable? Hold(string lockName) => new MemoryStream();
    }

    /// <summary>
    /// Shortcuts resolve to no target, and log lines are dropped.
    /// </summary>
    private sealed class FakeShortcuts : IShortcutReader { public string? Target(string path) => null; }

    private sealed class FakeLog : IMigrationLog { public void Write(string line) { } }
}
