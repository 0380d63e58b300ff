/*
 * Moves a user's data, templates, installation and registry hooks from a legacy app identity to a
 * new one. Progress is saved as a MigrationState step in a state store under WorkRoot, so an
 * interrupted run can be resumed. Plan reads the running folder, the uninstall entries and the
 * saved step, then chooses an action and a mode: Bridge when running from the legacy install,
 * Setup when running from the new one. RunAsync takes a shared lock without waiting and drives the
 * work. Helpers install, stage, verify, commit and roll back. Later calls from the new app
 * finalize the move, delete the kept backup and hand out one-time notices, each re-reading the
 * state under the lock before changing it.
 */
using BraviVo.Core;
using BraviVo.Persistence;

namespace BraviVo.Migration;

/// <summary>
/// İsim değişikliği göçü. Çalışma zamanı, Windows ve dosya sistemi parçaları dışarıdan verilir;
/// kalan her şey bu sınıftan geçer.
/// </summary>
public sealed partial class MigrationEngine
{
    /// <summary>
    /// CleanupBackup deletes the kept legacy data this many days after ArchivedAt or CompletedAt.
    /// </summary>
    public const int RetentionDays = 30;
    /// <summary>
    /// MayRetry allows at most this many attempts for one version, whether the failure was
    /// transient or permanent.
    /// </summary>
    public const int MaxAttempts = 5;
    /// <summary>
    /// A permanent failure may be retried by the same version only after this many days have passed
    /// since FailedAt.
    /// </summary>
    public const int PermanentRetryDays = 7;
    /// <summary>
    /// After the data is gone, RollbackAsync stops retrying once RollbackAttempts reaches this
    /// count and marks the rollback incomplete.
    /// </summary>
    public const int MaxRollbackAttempts = 3;
    /// <summary>
    /// Appended to NewData and NewTemplates to name the staging folders. Because a staging folder
    /// sits next to its final target, Commit only has to move it.
    /// </summary>
    public const string StagingSuffix = ".goc-hazirlik";
    /// <summary>
    /// Archive folder names are the LegacyData folder name, then this infix, then a yyyyMMdd stamp,
    /// then an optional -N suffix. IsArchiveName and NextArchiveName both build on this.
    /// </summary>
    public const string ArchiveInfix = ".goc-";

    private readonly IMigrationIdentities _ids;
    private readonly MigrationRoots _roots;
    private readonly string _here;
    private readonly string _version;
    private readonly IReadOnlyList<string> _arguments;
    private readonly IMigrationRegistry _registry;
    private readonly IMigrationProcesses _processes;
    private readonly IAppInstances _instances;
    private readonly IShortcutReader _shortcuts;
    private readonly MigrationFileSystem _fs;
    private readonly Func<DateTimeOffset> _now;
    private readonly IMigrationLog _log;
    private readonly Func<string, IFieldProtector> _protector;
    private readonly MigrationStateStore _store;
    private readonly IMigrationLock _lock;
    /// <summary>
    /// Holds any carried legacy-instance locks. They are released in RunAsync's finally block and
    /// at the start of FinalizeAsync, and the field is nulled each time so a later call does not
    /// dispose them twice.
    /// </summary>
    private IDisposable? _carriedLegacyLocks;

    /// <summary>
    /// Bounds the wait for each legacy instance separately in CloseLegacyInstancesAsync, so several
    /// running instances can add up to several times this value.
    /// </summary>
    internal TimeSpan InstanceExitTimeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Passed to RunAndWaitAsync for the bundled installer. A TimeoutException from it becomes the
    /// transient failure GOC_SETUP_TIMEOUT.
    /// </summary>
    internal TimeSpan SetupTimeout { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Bounds how long UninstallAsync polls for the uninstall entry to disappear after it starts
    /// the uninstaller.
    /// </summary>
    internal TimeSpan UninstallTimeout { get; init; } = TimeSpan.FromMinutes(3);
    internal TimeSpan BridgeExitTimeout { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// FinalizeAsync is the only place in this class that waits for the lock. Every other
    /// acquisition uses zero or two seconds.
    /// </summary>
    internal TimeSpan FinalizeLockWait { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Sleep used between checks in both polling loops: the instance-exit loop and the uninstall
    /// loop.
    /// </summary>
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Extra free space, 16 MiB, that Stage adds on top of the bytes it expects to copy.
    /// </summary>
    internal long SpaceMargin { get; init; } = 16L * 1024 * 1024;

    public MigrationEngine(
        IMigrationIdentities identities, MigrationRoots roots, string baseDirectory, string version,
        IReadOnlyList<string> arguments, IMigrationRegistry registry, IMigrationProcesses processes,
        IAppInstances instances, IShortcutReader shortcuts, MigrationFileSystem fileSystem,
        Func<DateTimeOffset> now, IMigrationLog log, Func<string, IFieldProtector> protectorFor,
        IMigrationLock? migrationLock = null)
    {
        _ids = identities;
        _roots = roots;
        _here = baseDirectory;
        _version = version;
        _arguments = arguments;
        _registry = registry;
        _processes = processes;
        _instances = instances;
        _shortcuts = shortcuts;
        _fs = fileSystem;
        _now = now;
        _log = log;
        _protector = protectorFor;
        // WorkRoot reads _roots and _ids, so those two fields must be assigned before the state
        // store and the default file lock are built here.
        _store = new MigrationStateStore(Path.Combine(WorkRoot, "durum.json"));
        _lock = migrationLock ?? new FileMigrationLock(Path.Combine(WorkRoot, "kilit"));
    }

    /// <summary>
    /// Wires the real registry, process, instance, shortcut, file-system, clock, log and DPAPI
    /// implementations for the current user. The log path is built with the same rule as WorkRoot,
    /// so goc.log sits beside durum.json and kilit.
    /// </summary>
    public static MigrationEngine ForCurrentProcess(string baseDirectory, string version, IReadOnlyList<string> arguments,
        IMigrationIdentities? identities = null)
    {
        var roots = MigrationRoots.ForCurrentUser();
        var ids = identities ?? AppMigrationIdentities.Instance;
        // Takes the parent of NewDataFolder. For example, "Vendor/App" gives
        // LocalAppData/Vendor/Goc. A folder name with no parent gives an empty string, which
        // yields LocalAppData/Goc.
        var work = Path.Combine(roots.LocalAppData, Path.GetDirectoryName(ids.NewDataFolder) ?? "", "Goc");
        return new MigrationEngine(ids, roots, baseDirectory, version, arguments,
            new RegistryMigrationRegistry(() => Microsoft.Win32.Registry.CurrentUser),
            new SystemMigrationProcesses(), new NamedAppInstances(), new ShellShortcutReader(),
            new MigrationFileSystem(), () => DateTimeOffset.UtcNow, new MigrationLogFile(Path.Combine(work, "goc.log")),
            entropy => new DpapiFieldProtector(entropy));
    }

    /// <summary>
    /// Optional hook called with a point name through Check after each saved step and after several
    /// file moves. It is also handed to CopyTree.
    /// </summary>
    internal Action<string>? Checkpoint { get; init; }

    private string Local(string relative) => Path.Combine(_roots.LocalAppData, relative);
    private string WorkRoot => Path.Combine(_roots.LocalAppData, Path.GetDirectoryName(_ids.NewDataFolder) ?? "", "Goc");
    private string WorkCopy => Path.Combine(WorkRoot, "kaynak");
    public string StatePath => _store.Path;
    private string LegacyData => Local(_ids.LegacyDataFolder);
    private string NewData => Local(_ids.NewDataFolder);
    private string Staging => NewData + StagingSuffix;
    private string LegacyTemplates => Path.Combine(_roots.Documents, _ids.LegacyTemplateFolder);
    private string NewTemplates => Path.Combine(_roots.Documents, _ids.NewTemplateFolder);
    private string TemplateStaging => NewTemplates + StagingSuffix;

    /// <summary>
    /// Uses the uninstall entry's InstallLocation when it is non-empty, and otherwise the default
    /// folder under LocalAppData. The registry is queried on every read, so the value can change
    /// after an install or uninstall within one run. NewInstall follows the same rule.
    /// </summary>
    private string LegacyInstall =>
        _registry.Uninstall(_ids.LegacyInstallerAppId)?.InstallLocation is { Length: > 0 } location
            ? location : Local(_ids.LegacyInstallFolder);

    private string NewInstall =>
        _registry.Uninstall(_ids.NewInstallerAppId)?.InstallLocation is { Length: > 0 } location
            ? location : Local(_ids.NewInstallFolder);

    private string LegacyExe => Path.Combine(LegacyInstall, _ids.LegacyExeName);
    private string NewExe => Path.Combine(NewInstall, _ids.NewExeName);
    /// <summary>
    /// Archives are created as siblings of LegacyData, in the same parent folder.
    /// </summary>
    internal string ArchivePath(string name) => Path.Combine(Path.GetDirectoryName(LegacyData)!, name);

    /// <summary>
    /// Trims whitespace and surrounding quotes, resolves the path to a full path and drops any
    /// trailing separator. A blank or malformed path gives null instead of an exception, so
    /// comparisons that use it simply fail.
    /// </summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"'))); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }

    /// <summary>
    /// Compares case-insensitively after normalizing. If either side is null or invalid the result
    /// is false, so two missing paths never count as the same folder.
    /// </summary>
    private static bool Same(string? a, string? b)
    {
        var x = Normalize(a);
        var y = Normalize(b);
        return x is not null && y is not null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for paths strictly below the folder. Adding the separator before the prefix check
    /// keeps "C:\App2\x" from matching the folder "C:\App", and an equal path returns false.
    /// </summary>
    private static bool Inside(string path, string folder)
    {
        var fullPath = Normalize(path);
        var fullFolder = Normalize(folder);
        return fullPath is not null && fullFolder is not null &&
               fullPath.StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasContent(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();

    private void Check(string point) => Checkpoint?.Invoke(point);

    /// <summary>
    /// The state is written before the log line and the checkpoint, so any checkpoint hook observes
    /// the step already persisted.
    /// </summary>
    private void Save(MigrationState state, string point)
    {
        _store.Save(state);
        _log.Write($"adım {state.Step} ({point})");
        Check(point);
    }

    /// <summary>
    /// Çalışılan klasöre, kurulumlara ve göç durumuna göre ne yapılacağını belirler.
    /// </summary>
    public MigrationPlan Plan()
    {
        // The uninstall entries are read once here. The LegacyInstall and NewInstall properties
        // used further down query the registry again.
        var oldUninstall = _registry.Uninstall(_ids.LegacyInstallerAppId);
        var newUninstall = _registry.Uninstall(_ids.NewInstallerAppId);
        // runsNew is evaluated only when runsLegacy is false, so a folder that matches both
        // identities is treated as the legacy one.
        var runsLegacy = Same(_here, Local(_ids.LegacyInstallFolder)) || Same(_here, oldUninstall?.InstallLocation);
        var runsNew = !runsLegacy && (Same(_here, Local(_ids.NewInstallFolder))
                                      || Same(_here, newUninstall?.InstallLocation));
        // Running from neither install folder yields mode None, which RunAsync reports as
        // GOC_NOT_NEEDED.
        if (!runsLegacy && !runsNew) return new MigrationPlan(MigrationAction.None, MigrationMode.None);

        // FirstSameValue returns a description of any identity value that the old and new apps
        // share. If there is one, migration is switched off and the description is logged.
        var same = MigrationIdentityRules.FirstSameValue(_ids);
        if (same is not null)
        {
            _log.Write("göç kapalı: eski ve yeni değer aynı (" + same + ")");
            return new MigrationPlan(MigrationAction.None, MigrationMode.None);
        }

        // İki uygulama aynı klasörü kullanamaz.
        if (Same(LegacyInstall, NewInstall) || (runsLegacy && Same(_here, NewInstall)))
        {
            // Reached when both installs resolve to one folder, or when the legacy process runs
            // from the new install's folder.
            _log.Write("göç kapalı: yeni uygulama eski klasöre kurulmuş");
            return new MigrationPlan(MigrationAction.None, MigrationMode.None);
        }

        var mode = runsLegacy ? MigrationMode.Bridge : MigrationMode.Setup;
        var state = _store.Load();
        // When the state file exists but cannot be read, the presence of the new database decides.
        // A Bridge run redirects if the database is there and otherwise stays legacy. A Setup run
        // with the database stops. A Setup run without it falls through with step None and
        // normally ends in Ask.
        if (state is null && _store.Unreadable)
        {
            _log.Write("durum dosyası okunamadı");
            var migrated = File.Exists(Path.Combine(NewData, "bravivo.db"));
            if (runsLegacy)
                return new MigrationPlan(migrated ? MigrationAction.RedirectToOld : MigrationAction.Legacy, mode);
            if (migrated) return new MigrationPlan(MigrationAction.None, mode);
        }
        var step = state?.Step ?? MigrationStep.None;

        switch (step)
        {
            // Once the data has been committed, a legacy-folder run gets RedirectToOld and a
            // new-folder run needs nothing more.
            case MigrationStep.Committed:
            case MigrationStep.Launched:
            case MigrationStep.Completed:
            case MigrationStep.BackupDeleted:
                return new MigrationPlan(runsLegacy ? MigrationAction.RedirectToOld : MigrationAction.None, mode);
            // A commit or rollback that was interrupted is resumed rather than asked about again.
            case MigrationStep.Committing:
            case MigrationStep.RollingBack:
                return new MigrationPlan(MigrationAction.Resume, mode);
            // The migration was interrupted before commit, so the user is asked again.
            case MigrationStep.Started:
            case MigrationStep.Installed:
            case MigrationStep.Copying:
                return new MigrationPlan(MigrationAction.Ask, mode);
            // The Failed cases apply only when MayRetry is false, checked in order: legacy-folder
            // run, then legacy exe present, then legacy data waiting. A retryable failure leaves
            // the switch and reaches the final Ask.
            case MigrationStep.Failed when !MayRetry(state!) && runsLegacy:
                return new MigrationPlan(MigrationAction.Legacy, mode);
            case MigrationStep.Failed when !MayRetry(state!) && File.Exists(LegacyExe):
                return new MigrationPlan(MigrationAction.RedirectToOld, mode);
            case MigrationStep.Failed when !MayRetry(state!):
                return new MigrationPlan(LegacyDataWaiting() ? MigrationAction.Ask : MigrationAction.None, mode);
        }

        // A new-folder run with no legacy uninstall entry and no legacy data folder has nothing to
        // migrate.
        if (runsNew && oldUninstall is not { Exists: true } && !Directory.Exists(LegacyData))
            return new MigrationPlan(MigrationAction.None, mode);
        // Durum dosyası silinmiş olsa bile taşınmış veri varsa yeniden sorulmaz.
        if (runsNew && step == MigrationStep.None && File.Exists(Path.Combine(NewData, "bravivo.db")))
            return new MigrationPlan(MigrationAction.None, mode);
        return new MigrationPlan(MigrationAction.Ask, mode);
    }

    /// <summary>
    /// Başka bir sürümle yeniden denenebilir. Aynı sürümde geçici hata deneme sınırına dek,
    /// kalıcı hata ise bekleme süresi dolduktan sonra yeniden denenir.
    /// </summary>
    private bool MayRetry(MigrationState state) => !string.Equals(state.FailedVersion, _version, StringComparison.Ordinal)
        || (state.FailureTransient ? state.Attempts < MaxAttempts
                                   : state.Attempts < MaxAttempts && state.FailedAt is { } failedAt &&
                                     _now() >= failedAt.AddDays(PermanentRetryDays));

    /// <summary>
    /// True while the legacy database exists and the new one does not yet.
    /// </summary>
    private bool LegacyDataWaiting() => File.Exists(Path.Combine(LegacyData, "bravivo.db")) &&
                                        !File.Exists(Path.Combine(NewData, "bravivo.db"));

    /// <summary>
    /// Yeni kurulumdan açılırken eski veri duruyor ve yeni veri henüz yoksa doğru döner.
    /// </summary>
    public static bool SetupDataWaiting(string baseDirectory, IMigrationIdentities? identities = null,
        MigrationRoots? roots = null, IMigrationRegistry? registry = null)
    {
        // A static check that builds its own roots and registry when none are passed in. Any of
        // the listed access or platform errors makes it return false instead of throwing.
        var ids = identities ?? AppMigrationIdentities.Instance;
        try
        {
            var root = (roots ?? MigrationRoots.ForCurrentUser()).LocalAppData;
            var newUninstall = (registry ?? new RegistryMigrationRegistry(() => Microsoft.Win32.Registry.CurrentUser)).Uninstall(ids.NewInstallerAppId);
            return (Same(baseDirectory, Path.Combine(root, ids.NewInstallFolder))
                    || Same(baseDirectory, newUninstall?.InstallLocation))
                   && File.Exists(Path.Combine(root, ids.LegacyDataFolder, "bravivo.db"))
                   && !File.Exists(Path.Combine(root, ids.NewDataFolder, "bravivo.db"));
        }
        catch (Exception error) when (error is System.Security.SecurityException
            or UnauthorizedAccessException or IOException or ObjectDisposedException or PlatformNotSupportedException)
        { return false; }
    }

    /// <summary>
    /// Entry point for a run. A plan with mode None returns at once. Otherwise the work runs under
    /// the migration lock, and any failure is turned into a result that either keeps the legacy app
    /// running or starts the old executable.
    /// </summary>
    public async Task<MigrationRunResult> RunAsync(CancellationToken cancellationToken)
    {
        var plan = Plan();
        if (plan.Mode == MigrationMode.None)
            return new MigrationRunResult(MigrationOutcome.Continue, "GOC_NOT_NEEDED", false, false);

        // TimeSpan.Zero means no waiting: another process holding the lock is handled at once
        // below.
        var heldLock = _lock.TryAcquire(TimeSpan.Zero);
        if (heldLock is null)
        {
            // When the lock is busy, a saved state that exists and is not Failed means a migration
            // is in progress, so the result is Busy. With no state or a Failed one, Setup mode
            // reports Busy while Bridge mode starts the old app.
            var latest = _store.Load();
            if (latest is not null && latest.Step != MigrationStep.Failed)
                return new MigrationRunResult(MigrationOutcome.Busy, "GOC_BUSY", false, false);
            if (plan.Mode == MigrationMode.Setup)
                return new MigrationRunResult(MigrationOutcome.Busy, "GOC_BUSY", false, false);
            return StartOld("GOC_BUSY");
        }
        try
        {
            return await RunUnlockedAsync(plan, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged instead of becoming a failure result.
            throw;
        }
        catch (MigrationFailure failure)
        {
            return Failure(plan.Mode, failure.Code);
        }
        catch (Exception error)
        {
            // Any other exception is logged by type name and message and reported as
            // GOC_UNEXPECTED.
            _log.Write("beklenmeyen hata: " + error.GetType().FullName + ": " + error.Message);
            return Failure(plan.Mode, "GOC_UNEXPECTED");
        }
        finally
        {
            // Runs on every path, including cancellation, and releases both the migration lock and
            // any carried legacy locks.
            heldLock.Dispose();
            _carriedLegacyLocks?.Dispose();
            _carriedLegacyLocks = null;
        }
    }

    /// <summary>
    /// In Bridge mode the legacy process is already running, so it continues with Failed set. In
    /// Setup mode the old executable is started, and the with-expression marks that result as
    /// failed.
    /// </summary>
    private MigrationRunResult Failure(MigrationMode mode, string code) => mode == MigrationMode.Bridge
        ? new MigrationRunResult(MigrationOutcome.ContinueLegacy, code, true, false)
        : StartOld(code) with { Failed = true };

    /// <summary>
    /// Starts the legacy executable, if it exists, with the original arguments, passing
    /// LegacyInstall. Start errors of the listed kinds are only logged. The outcome is always
    /// ExitStartedOld, and the last flag is true when nothing was started.
    /// </summary>
    public MigrationRunResult StartOld(string code)
    {
        var started = false;
        try
        {
            if (File.Exists(LegacyExe))
            {
                _processes.Start(LegacyExe, _arguments, LegacyInstall);
                started = true;
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException
                                          or InvalidOperationException)
        { _log.Write("eski uygulama başlatılamadı (" + error.GetType().Name + ")"); }
        return new MigrationRunResult(MigrationOutcome.ExitStartedOld, code, false, !started);
    }

    /// <summary>
    /// Yeni uygulamayı başlatır. Başlatılamazsa köprü kaydı silinir ve eski klasörden devam edilir.
    /// </summary>
    private MigrationRunResult Launch(MigrationState? state, string code)
    {
        // When the new install is the folder this process runs from, there is nothing to launch.
        if (Same(NewInstall, _here)) return new MigrationRunResult(MigrationOutcome.Continue, "GOC_SAME_FOLDER", false, false);
        if (state is not null)
        {
            (var pid, var startedAt) = _processes.Current;
            state.BridgeProcessId = pid;
            state.BridgeStartedAt = startedAt;
            _store.Save(state);
            Check("bridge-recorded");
        }
        try
        {
            // FileNotFoundException is an IOException, so a missing exe takes the same catch path
            // as a failed start.
            if (!File.Exists(NewExe)) throw new FileNotFoundException("GOC_NEW_EXE_MISSING");
            _processes.Start(NewExe, _arguments, NewInstall);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException
                                          or InvalidOperationException)
        {
            _log.Write("yeni uygulama başlatılamadı (" + error.GetType().Name + ")");
            // Without a state there is nothing to undo, so a start failure is reported as Busy.
            if (state is null) return new MigrationRunResult(MigrationOutcome.Busy, "GOC_BUSY", false, false);
            state.BridgeProcessId = null;
            state.BridgeStartedAt = null;
            _store.Save(state);
            return new MigrationRunResult(MigrationOutcome.ContinueFromOldFolder, "GOC_NEW_EXE_UNAVAILABLE", false, false);
        }
        // Only a Committed step moves to Launched. Other steps are left as they are.
        if (state?.Step == MigrationStep.Committed)
        {
            state.Step = MigrationStep.Launched;
            Save(state, "launched");
        }
        return new MigrationRunResult(MigrationOutcome.ExitLaunchedNew, code, false, false);
    }

    /// <summary>
    /// Starts a fresh state for one attempt, keeping only FailedVersion from the previous one.
    /// Attempts counts consecutive tries by the same version: a previous failure by this version
    /// with Attempts 3 gives 4, while a failure by another version gives 1.
    /// </summary>
    private MigrationState NewAttempt(MigrationMode mode, MigrationState previous) => new()
    {
        Step = MigrationStep.Started,
        Mode = mode,
        Version = _version,
        StartedAt = _now(),
        FailedVersion = previous.FailedVersion,
        Attempts = string.Equals(previous.FailedVersion, _version, StringComparison.Ordinal)
            ? previous.Attempts + 1 : 1
    };

    private void Begin(MigrationState state)
    {
        // Any entry already in NewData stops the migration with a permanent failure before
        // anything is recorded.
        if (HasContent(NewData)) throw new MigrationFailure("GOC_NEW_DATA_EXISTS", false);
        // Masaüstü kısayolu eski exe'yi gösteriyorsa yeni kurulumda da masaüstü simgesi istenir.
        state.HadDesktopShortcut = _ids.LegacyShortcutNames.Any(name =>
            File.Exists(Path.Combine(_roots.Desktop, name + ".lnk")) &&
            Same(_shortcuts.Target(Path.Combine(_roots.Desktop, name + ".lnk")), LegacyExe));
        // Each flag captures legacy integration, or the plan to create new integration, before
        // anything changes: the Run value, whether this Bridge run will install the new app,
        // whether templates move, and whether the link command points at the legacy exe.
        // InstallAsync and RollbackAsync read these flags later.
        state.RunWasEnabled = _registry.RunValue(_ids.LegacyRunValueName) is { } run &&
                              run.Contains(LegacyExe, StringComparison.OrdinalIgnoreCase);
        state.InstalledByMigration = state.Mode == MigrationMode.Bridge && _registry.Uninstall(_ids.NewInstallerAppId) is not { Exists: true };
        // Templates are moved only when the two template paths differ, the legacy folder exists
        // and the new one does not.
        state.TemplatesMoved = !Same(LegacyTemplates, NewTemplates)
            && Directory.Exists(LegacyTemplates) && !Directory.Exists(NewTemplates);
        state.LinkWasLegacy = _registry.LinkCommand(_ids.LegacyLinkScheme) is { } link &&
                              link.Contains(LegacyExe, StringComparison.OrdinalIgnoreCase);
        Save(state, "started");
    }

    /// <summary>
    /// For each legacy instance holding its lock, signals the exit event and polls the lock until
    /// it is released. Each instance has its own deadline, and missing it raises the transient
    /// GOC_OLD_APP_RUNNING. Task.Delay carries the token, so cancellation interrupts the wait.
    /// </summary>
    private async Task CloseLegacyInstancesAsync(CancellationToken cancellationToken)
    {
        foreach (var instance in _ids.LegacyInstances)
        {
            if (!_instances.IsRunning(instance.Lock)) continue;
            _instances.RequestExit(instance.ExitEvent);
            var deadline = DateTimeOffset.UtcNow + InstanceExitTimeout;
            while (_instances.IsRunning(instance.Lock))
            {
                if (DateTimeOffset.UtcNow >= deadline) throw new MigrationFailure("GOC_OLD_APP_RUNNING", true);
                await Task.Delay(PollInterval, cancellationToken);
            }
            _log.Write("çalışan eski kopya kapandı");
        }
    }

    /// <summary>
    /// All-or-nothing: takes every legacy instance lock. If any lock cannot be held, the ones
    /// already taken are released and null is returned. Otherwise all of them are returned together
    /// as one disposable Held.
    /// </summary>
    private IDisposable? HoldLegacyLocks()
    {
        var held = new List<IDisposable>();
        foreach (var instance in _ids.LegacyInstances)
        {
            var hold = _instances.Hold(instance.Lock);
            // Son denetimden sonra bir kopya açılmış olabilir: eldeki kilitler bırakılır.
            if (hold is null)
            {
                foreach (var item in held) item.Dispose();
                return null;
            }
            held.Add(hold);
        }
        return new Held(held);
    }

    private async Task InstallAsync(MigrationMode mode, MigrationState state, CancellationToken cancellationToken)
    {
        // In Setup mode the installer has already run, so only the install in the running folder
        // is verified. Any error code becomes a permanent failure.
        if (mode == MigrationMode.Setup)
        {
            // Kurulum sihirbazından açılınca yalnız çalışılan klasördeki kurulum doğrulanır.
            if (VerifyInstall(_here) is { } error) throw new MigrationFailure(error, false);
            return;
        }
        var installed = _registry.Uninstall(_ids.NewInstallerAppId);
        // The bundled installer is skipped when the new uninstall entry exists, its DisplayVersion
        // is at least this version, and the install at NewInstall passes verification.
        if (installed is { Exists: true } && IsAtLeast(installed.DisplayVersion, _version) && VerifyInstall(NewInstall) is null)
        {
            _log.Write("yeni kurulum zaten var");
            return;
        }

        var relative = _ids.BundledSetup;
        // The bundled setup path is relative, with forward slashes, and is resolved against the
        // running folder. The same relative form is looked up in SHA256SUMS.txt, ignoring case.
        var setup = Path.Combine(_here, relative.Replace('/', Path.DirectorySeparatorChar));
        var sums = Path.Combine(_here, "SHA256SUMS.txt");
        if (!File.Exists(setup) || !File.Exists(sums)) throw new MigrationFailure("GOC_SETUP_MISSING", false);
        var expected = ReleasePackage.ParseSums(await File.ReadAllTextAsync(sums, cancellationToken))
            ?.FirstOrDefault(file => string.Equals(file.Path, relative, StringComparison.OrdinalIgnoreCase)).Hash;
        if (expected is null) throw new MigrationFailure("GOC_SETUP_NOT_LISTED", false);
        // The stream used for hashing stays open until the installer has exited and the new
        // install has been verified.
        await using (var pinned = _fs.OpenRead(setup))
        {
            var actual = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(pinned, cancellationToken));
            // The computed hash is lowercase hex and is compared ordinally, so the expected value
            // must be in the same form as ParseSums returns it.
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new MigrationFailure("GOC_SETUP_HASH_MISMATCH", false);

            // Kurucu soru sormadan, sessizce çalışır.
            string[] arguments =
            {
                "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOCANCEL", "/SP-",
                "/MERGETASKS=" + (state.HadDesktopShortcut ? "desktopicon" : "!desktopicon")
            };
            int exit;
            // The installer's exit code is awaited. A timeout is transient, and so is a nonzero
            // exit code on the next lines, which keeps them retryable under MayRetry.
            try { exit = await _processes.RunAndWaitAsync(setup, arguments, SetupTimeout, cancellationToken); }
            catch (TimeoutException) { throw new MigrationFailure("GOC_SETUP_TIMEOUT", true); }
            _log.Write("kurulum çıkış kodu " + exit.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (exit != 0) throw new MigrationFailure("GOC_SETUP_FAILED", true);
            // After installing, verification targets the default new install folder under
            // LocalAppData, not the NewInstall property.
            if (VerifyInstall(Local(_ids.NewInstallFolder)) is { } reason) throw new MigrationFailure(reason, false);
        }

    }

    /// <summary>
    /// Returns the first failing error code, or null. The uninstall entry must point at this
    /// folder, the exe must exist, SHA256SUMS.txt must parse, and every listed file must exist with
    /// a matching SHA-256. Files not on the list are not checked.
    /// </summary>
    private string? VerifyInstall(string folder)
    {
        var uninstall = _registry.Uninstall(_ids.NewInstallerAppId);
        if (uninstall is not { Exists: true } || !Same(uninstall.InstallLocation, folder)) return "GOC_INSTALL_ENTRY_MISSING";
        if (!File.Exists(Path.Combine(folder, _ids.NewExeName))) return "GOC_INSTALL_EXE_MISSING";

        // Kurulan her dosya SHA256SUMS.txt listesiyle karşılaştırılır.
        var sumsFile = Path.Combine(folder, "SHA256SUMS.txt");
        var sums = File.Exists(sumsFile) ? ReleasePackage.ParseSums(File.ReadAllText(sumsFile)) : null;
        if (sums is null) return "GOC_INSTALL_SUMS_MISSING";
        foreach (var (path, hash) in sums)
        {
            var file = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file) || !string.Equals(MigrationData.Sha256(_fs, file), hash, StringComparison.Ordinal))
                return "GOC_INSTALL_FILE_MISMATCH";
        }
        return null;
    }

    /// <summary>
    /// Kurulu sürüm en az istenen sürüm mü? Okunamayan sürüm yetersiz sayılır.
    /// </summary>
    private static bool IsAtLeast(string? installed, string version)
    {
        // A null version, or one the comparer rejects with FormatException, counts as older.
        try { return installed is not null && NumericVersionComparer.Compare(installed, version) >= 0; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Leaves an empty folder, so files from an earlier attempt cannot mix with the new copy.
    /// </summary>
    private void Reset(string folder)
    {
        _fs.DeleteDirectory(folder);
        Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Veri hazırlık klasörüne kopyalanır. Veritabanı önce çalışma kopyasına alınır, oradan yedeklenir;
    /// kopyalanan dosyalar sonra kaynakla karşılaştırılır.
    /// </summary>
    private void Stage(MigrationState state, CancellationToken cancellationToken)
    {
        Reset(Staging);
        Reset(WorkCopy);
        if (state.TemplatesMoved) Reset(TemplateStaging);

        // The listing skips the top-level updates and WebView2 folders and the database files. The
        // database files are copied separately through the work copy.
        var before = MigrationData.List(LegacyData, DataExcludedTop, DataExcludedFiles);
        var beforeTemplates = state.TemplatesMoved ? MigrationData.List(LegacyTemplates, NoExclusions, NoExclusions) : [];
        var database = Path.Combine(LegacyData, "bravivo.db");
        var databaseLength = File.Exists(database) ? new FileInfo(database).Length : 0L;
        var sidecars = MigrationData.DatabaseSidecars.Select(suffix => database + suffix)
            .Where(File.Exists).ToArray();
        // Estimate: all listed files, plus template files, plus the database twice (work copy and
        // staged backup), plus sidecars and the margin. For example, 100 MB of files, a 50 MB
        // database and 2 MB of sidecars need 100 + 100 + 2 + 16 = 218 MB. Free space is checked
        // only on the LocalAppData volume.
        var needed = before.Sum(f => f.Length) + beforeTemplates.Sum(f => f.Length) +
                     2 * databaseLength + sidecars.Sum(path => new FileInfo(path).Length) + SpaceMargin;
        if (_fs.AvailableFreeSpace(_roots.LocalAppData) < needed) throw new MigrationFailure("GOC_DISK_FULL", true);

        var copied = MigrationData.CopyTree(_fs, LegacyData, Staging,
            before, Checkpoint, cancellationToken);
        Check("files-copied");

        DatabaseSummary? counts = null;
        var digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (databaseLength > 0 || File.Exists(database))
        {
            var workDatabase = Path.Combine(WorkCopy, "bravivo.db");
            // The database and each sidecar are copied into the work copy, and the SHA-256
            // returned by CopyFile is recorded under each file name. Each sidecar keeps the suffix
            // that follows the database path. VerifyUnchanged later compares against these
            // digests.
            digests["bravivo.db"] = MigrationData.CopyFile(_fs, database, workDatabase, "bravivo.db").Sha256;
            foreach (var sidecar in sidecars)
                digests[Path.GetFileName(sidecar)] = MigrationData.CopyFile(_fs, sidecar,
                    workDatabase + sidecar[database.Length..], Path.GetFileName(sidecar)).Sha256;
            var stagedDatabase = Path.Combine(Staging, "bravivo.db");
            // The staged database is produced by BackupDatabase from the work copy, not from the
            // live legacy file.
            MigrationData.BackupDatabase(workDatabase, stagedDatabase);
            Check("database-copied");
            // Korumalı alanlar eski anahtarla çözülüp yeni anahtarla yeniden korunur.
            var oldProtector = _protector(_ids.LegacyFieldEntropy);
            var newProtector = _protector(_ids.NewFieldEntropy);
            MigrationData.Reprotect(stagedDatabase, oldProtector, newProtector);
            Check("reprotected");
            // VerifyDatabase checks the work copy against the reprotected staged copy using both
            // protectors, and returns the counts stored in the state below.
            counts = MigrationData.VerifyDatabase(workDatabase, stagedDatabase, oldProtector, newProtector);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Tree verification runs after the database steps. Any error code becomes a permanent
        // failure.
        if (MigrationData.VerifyTree(_fs, LegacyData, Staging, copied, DataExcludedTop, DataExcludedFiles) is { } error)
            throw new MigrationFailure(error, false);
        if (state.TemplatesMoved)
        {
            var copiedTemplates = MigrationData.CopyTree(_fs, LegacyTemplates, TemplateStaging,
                beforeTemplates, null, cancellationToken);
            if (MigrationData.VerifyTree(_fs, LegacyTemplates, TemplateStaging, copiedTemplates, NoExclusions, NoExclusions) is { } templateError)
                throw new MigrationFailure(templateError, false);
        }
        // The updates folder is excluded from the copy. This call brings its signature state
        // across into the staged updates folder.
        MigrationData.CarrySignatureState(Path.Combine(LegacyData, "updates"), Path.Combine(Staging, "updates"));
        // The work copy is removed only after every verification passes. On failure, RollbackAsync
        // deletes it.
        _fs.DeleteDirectory(WorkCopy);

        state.Files = copied.Count;
        state.DatabaseDigests = digests;
        if (counts is not null)
        {
            state.Tables = counts.Tables;
            state.Rows = counts.Rows;
            state.RegisterRecords = counts.RegisterRecords;
            state.UnreadableRecords = counts.UnreadableRecords;
        }
        _log.Write($"doğrulandı: {state.Files} dosya, {state.Tables} tablo, {state.Rows} satır, defter {state.RegisterRecords} kayıt " +
                   $"({state.UnreadableRecords} okunamayan, olduğu gibi taşındı)");
    }

    /// <summary>
    /// Kopyalamadan sonra eski veri değişmiş mi? Veritabanı özetleri ve dosya ağaçları yeniden karşılaştırılır.
    /// </summary>
    private string? VerifyUnchanged(MigrationState state)
    {
        // Compares against staging while it exists, otherwise against the committed NewData. If
        // neither exists there is nothing to compare, and null is returned.
        var root = Directory.Exists(Staging) ? Staging : NewData;
        if (!Directory.Exists(root)) return null;
        var database = Path.Combine(LegacyData, "bravivo.db");
        var now = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in new[] { database }.Concat(MigrationData.DatabaseSidecars.Select(s => database + s)).Where(File.Exists).ToArray())
            now[Path.GetFileName(path)] = MigrationData.Sha256(_fs, path);
        var then = state.DatabaseDigests ?? [];
        // Rehashes the database and any existing sidecars, then compares them with the recorded
        // digests. A differing count also catches a sidecar that appeared or vanished. Null
        // recorded digests with a database present gives a count mismatch and therefore
        // GOC_VERIFY_DB_CHANGED.
        if (now.Count != then.Count || now.Any(pair => !then.TryGetValue(pair.Key, out var old) || !string.Equals(old, pair.Value, StringComparison.Ordinal)))
            return "GOC_VERIFY_DB_CHANGED";
        if (MigrationData.CompareTrees(_fs, LegacyData, root, DataExcludedTop, DataExcludedFiles) is { } error) return error;
        if (state.TemplatesMoved)
        {
            var templateRoot = Directory.Exists(TemplateStaging) ? TemplateStaging : NewTemplates;
            if (MigrationData.CompareTrees(_fs, LegacyTemplates, templateRoot, NoExclusions, NoExclusions) is { } templateError) return templateError;
        }
        return null;
    }

    /// <summary>
    /// Templates are committed before data. If staging is already gone but NewData exists, the data
    /// move is treated as done, which lets an interrupted commit resume. If both are missing,
    /// GOC_STAGING_MISSING is raised.
    /// </summary>
    private void Commit(MigrationState state)
    {
        // Önce şablonlar, sonra veri yerine taşınır.
        if (state.TemplatesMoved && Directory.Exists(TemplateStaging))
        {
            if (Directory.Exists(NewTemplates)) throw new MigrationFailure("GOC_NEW_TEMPLATES_EXIST", false);
            _fs.MoveDirectory(TemplateStaging, NewTemplates);
            Check("templates-committed");
        }
        if (Directory.Exists(Staging))
        {
            // Boş bir yeni veri klasörü engel sayılmaz; dolu ise taşınmaz.
            if (Directory.Exists(NewData) && !HasContent(NewData)) Directory.Delete(NewData);
            if (Directory.Exists(NewData)) throw new MigrationFailure("GOC_NEW_DATA_EXISTS", false);
            _fs.MoveDirectory(Staging, NewData);
            Check("data-moved");
            return;
        }
        if (!Directory.Exists(NewData)) throw new MigrationFailure("GOC_STAGING_MISSING", false);
    }

    /// <summary>
    /// Hazırlık artıkları ve göçün oluşturduğu yeni veri silinir, göçün kurduğu yeni uygulama kaldırılır.
    /// Eski veri yerinde kalır.
    /// </summary>
    private async Task RollbackAsync(MigrationState state, CancellationToken cancellationToken, bool postponed = false)
    {
        // Set once the staging, work and copied data folders are deleted. The catch below uses it
        // to decide whether to keep retrying.
        var dataRemoved = false;
        try
        {
            _fs.DeleteDirectory(Staging);
            _fs.DeleteDirectory(WorkCopy);
            if (state.TemplatesMoved) _fs.DeleteDirectory(TemplateStaging);
            // Önceden var olan yeni veri göçe ait değildir; silinmez.
            var conflict = state.FailureCode is "GOC_NEW_DATA_EXISTS" or "GOC_NEW_TEMPLATES_EXIST";
            if (state.DataCopyStarted && !conflict)
            {
                _fs.DeleteDirectory(NewData);
                if (state.TemplatesMoved) _fs.DeleteDirectory(NewTemplates);
            }
            dataRemoved = true;

            // The new app is uninstalled only when this migration installed it and the current
            // process is not running from it.
            if (state.InstalledByMigration && !Same(_here, Local(_ids.NewInstallFolder)) && !Same(_here, NewInstall))
            {
                await UninstallAsync(_ids.NewInstallerAppId, Local(_ids.NewInstallFolder), cancellationToken);
                _log.Write("yeni kurulum geri alındı");
            }
            // If the link handler pointed at the legacy exe before, and it now points elsewhere or
            // is missing, the handler is set back to the legacy exe.
            if (state.LinkWasLegacy && File.Exists(LegacyExe))
            {
                var link = _registry.LinkCommand(_ids.LegacyLinkScheme);
                if (link is null || !link.Contains(LegacyExe, StringComparison.OrdinalIgnoreCase))
                    _registry.SetLink(_ids.LegacyLinkScheme, "URL:" + _ids.LegacyDisplayName, LegacyExe);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // Every error counts as an attempt. While the data is not yet removed, or attempts
            // remain below 3, the state is saved with its step unchanged and rollback is tried
            // again later. On the third failure after the data is gone, RollbackIncomplete is set
            // and the failure is recorded.
            state.RollbackAttempts++;
            _log.Write($"geri alma sürüyor ({Classify(error).Code}); deneme {state.RollbackAttempts}");
            // Veri silinmediyse ya da deneme sınırı dolmadıysa geri alma sonraki açılışta sürer.
            if (!dataRemoved || state.RollbackAttempts < MaxRollbackAttempts)
            {
                _store.Save(state);
                return;
            }
            state.RollbackIncomplete = true;
            _log.Write("geri alma tamamlanamadı; kalan yeni kurulum bırakıldı");
        }
        // When postponed, the state is replaced by a fresh one that keeps only the attempt and
        // failure fields, so its step is the default. Otherwise the existing state is marked
        // Failed.
        if (postponed)
        {
            Save(new MigrationState
            {
                Attempts = state.Attempts, FailedVersion = state.FailedVersion, FailureCode = state.FailureCode,
                FailureTransient = state.FailureTransient, FailedAt = state.FailedAt
            }, "postponed");
        }
        else
        {
            state.Step = MigrationStep.Failed;
            Save(state, "failed");
        }
    }

    /// <summary>
    /// Yarım kalan göç geri alınır ve ertelenir; veri yerinde durur, eski sürüm devam eder.
    /// </summary>
    public async Task PostponeAsync(CancellationToken cancellationToken)
    {
        // Does nothing if the lock is held elsewhere or the saved step is not one of the
        // pre-commit steps.
        using var heldLock = _lock.TryAcquire(TimeSpan.Zero);
        if (heldLock is null) return;
        var state = _store.Load();
        if (state is not { Step: MigrationStep.Started or MigrationStep.Installed or MigrationStep.Copying })
            return;
        _log.Write($"ertelendi: adım {state.Step} geri alınıyor");
        await RollbackAsync(state, cancellationToken, postponed: true);
    }

    /// <summary>
    /// Yarım kalan göçün kopyalarını siler; eski veri yerinde kalır. Silinen kopya yoksa false döner.
    /// </summary>
    public bool DiscardCopies()
    {
        using var heldLock = _lock.TryAcquire(TimeSpan.Zero);
        // Refuses while the lock is busy, and also once the state is committed. Only staging, work
        // and template staging folders that exist are deleted.
        if (heldLock is null || _store.Load() is { IsCommitted: true }) return false;
        var copies = new[] { Staging, WorkCopy, TemplateStaging }.Where(Directory.Exists).ToArray();
        foreach (var copy in copies) _fs.DeleteDirectory(copy);
        return copies.Length > 0;
    }

    /// <summary>
    /// Uygulama eski kurulum klasöründen mi açılmış? Varsayılan klasör ve kaldırma kaydındaki konum denetlenir.
    /// </summary>
    public static bool RunsFromLegacyFolder(string baseDirectory, IMigrationIdentities? identities = null,
        MigrationRoots? roots = null, IMigrationRegistry? registry = null)
    {
        var ids = identities ?? AppMigrationIdentities.Instance;
        string? expected = null;
        // Errors while resolving LocalAppData are swallowed, so the uninstall-entry check still
        // runs. The default-folder match is tried first and needs no registry access.
        try { expected = (roots ?? MigrationRoots.ForCurrentUser()).LocalAppData; }
        catch (Exception error) when (error is PlatformNotSupportedException or System.Security.SecurityException or IOException) { }
        if (expected is not null && Same(baseDirectory, Path.Combine(expected, ids.LegacyInstallFolder))) return true;
        try
        {
            var uninstall = (registry ?? new RegistryMigrationRegistry(() => Microsoft.Win32.Registry.CurrentUser))
                .Uninstall(ids.LegacyInstallerAppId);
            return Same(baseDirectory, uninstall?.InstallLocation);
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException or ObjectDisposedException)
        { return false; }
    }

    /// <summary>
    /// Does nothing without an uninstall entry. The command must exist, sit inside the install
    /// location (or the expected folder when no location is recorded), and match the uninstaller
    /// name pattern. Completion is judged by the entry disappearing from the registry within
    /// UninstallTimeout, not by the process exiting.
    /// </summary>
    private async Task UninstallAsync(string appId, string expectedFolder, CancellationToken cancellationToken)
    {
        var uninstall = _registry.Uninstall(appId);
        if (uninstall is not { Exists: true }) return;
        // Kaldırıcı yalnız kurulum klasöründe duran, tanınan adlı bir dosyaysa çalıştırılır.
        var command = uninstall.UninstallString?.Trim().Trim('"');
        if (command is null || !Inside(command, uninstall.InstallLocation ?? expectedFolder)
                            || !UninstallerName().IsMatch(Path.GetFileName(command)) || !File.Exists(command))
            throw new MigrationFailure("GOC_UNINSTALLER_UNKNOWN", false);
        _processes.Start(command, ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART"], Path.GetDirectoryName(command));
        var deadline = DateTimeOffset.UtcNow + UninstallTimeout;
        while (_registry.Uninstall(appId) is { Exists: true })
        {
            if (DateTimeOffset.UtcNow >= deadline) throw new MigrationFailure("GOC_UNINSTALL_TIMEOUT", true);
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Matches the whole file name: unins, exactly three digits, then .exe, ignoring case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\Aunins[0-9]{3}\.exe\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex UninstallerName();

    /// <summary>
    /// Maps exceptions to failure codes with a transient flag. IOException codes are taken from the
    /// low 16 bits of HResult. RollbackAsync and the backup deletion log only the resulting code.
    /// </summary>
    internal static MigrationFailure Classify(Exception error) => error switch
    {
        MigrationFailure failure => failure,
        IOException io when (io.HResult & 0xFFFF) is 39 or 112
            => new MigrationFailure("GOC_DISK_FULL", true),
        IOException io when (io.HResult & 0xFFFF) is 32 or 33
            => new MigrationFailure("GOC_FILE_LOCKED", true),
        IOException => new MigrationFailure("GOC_IO_FAILED", true),
        UnauthorizedAccessException => new MigrationFailure("GOC_ACCESS_DENIED", true),
        Microsoft.Data.Sqlite.SqliteException sqlite when sqlite.SqliteErrorCode is 5 or 6 => new MigrationFailure("GOC_DB_BUSY", true),
        Microsoft.Data.Sqlite.SqliteException sqlite when sqlite.SqliteErrorCode is 13
            => new MigrationFailure("GOC_DISK_FULL", true),
        Microsoft.Data.Sqlite.SqliteException => new MigrationFailure("GOC_DB_FAILED", false),
        System.Security.Cryptography.CryptographicException => new MigrationFailure("GOC_DPAPI_FAILED", false),
        TimeoutException => new MigrationFailure("GOC_TIMEOUT", true),
        System.ComponentModel.Win32Exception => new MigrationFailure("GOC_PROCESS_FAILED", true),
        _ => new MigrationFailure("GOC_UNEXPECTED", false)
    };

    // ------------------------------------------------------------------ yeni uygulama
    /// <summary>
    /// Yeni uygulamanın açılışında göçü tamamlar.
    /// </summary>
    public async Task<string> FinalizeAsync(CancellationToken cancellationToken)
    {
        // Waits up to FinalizeLockWait. If the lock cannot be taken, the step name None is
        // returned.
        using var heldLock = _lock.TryAcquire(FinalizeLockWait);
        // Kilit alınamazsa bu açılış dosya sistemine dokunmaz.
        if (heldLock is null) return MigrationStep.None.ToString();
        _carriedLegacyLocks?.Dispose();
        _carriedLegacyLocks = null;
        // Finalizes only when running from NewInstall with the new exe present. Every legacy
        // instance is asked to exit before FinalizeCoreAsync runs under the same lock.
        if (!Same(_here, NewInstall) || !File.Exists(NewExe)) return MigrationStep.None.ToString();
        foreach (var instance in _ids.LegacyInstances) _instances.RequestExit(instance.ExitEvent);
        return (await FinalizeCoreAsync(cancellationToken, heldLock)).Step.ToString();
    }

    /// <summary>
    /// Returns a code when removing the legacy install folder could touch other data, and null when
    /// removal looks confined. A legacy folder that equals or contains any user, new-app or
    /// template folder is refused. For example, a legacy folder at a drive root equals its own path
    /// root. The default install folder is accepted without scanning its files.
    /// </summary>
    private string? LegacyUninstallRisk()
    {
        if (_registry.Uninstall(_ids.LegacyInstallerAppId) is not { Exists: true }) return null;
        var legacy = LegacyInstall;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string?[] owned =
        [
            NewInstall, NewData, NewTemplates, LegacyTemplates, LegacyData, _roots.LocalAppData, _roots.Documents,
            _roots.Desktop, _roots.Programs, profile, Path.GetPathRoot(Normalize(legacy) ?? legacy)
        ];
        if (owned.Any(folder => folder is { Length: > 0 } && (Same(folder, legacy) || Inside(folder, legacy))))
            return "GOC_OLD_FOLDER_SHARED";
        if (Same(legacy, Local(_ids.LegacyInstallFolder))) return null;

        var sums = Path.Combine(legacy, "SHA256SUMS.txt");
        try
        {
            var packed = File.Exists(sums) ? ReleasePackage.ParseSums(File.ReadAllText(sums)) : null;
            if (packed is null) return "GOC_OLD_FOLDER_UNLISTED";
            var listed = new HashSet<string>(
                packed.Select(file => Normalize(Path.Combine(legacy, file.Path.Replace('/', Path.DirectorySeparatorChar))))
                    .OfType<string>(), StringComparer.OrdinalIgnoreCase);
            var root = Normalize(legacy);
            // Every file must either be listed in the legacy SHA256SUMS.txt or be an uninstaller
            // file or the sums file directly in the root. Files that are reparse points are
            // skipped by the enumeration, and directories that are reparse points are rejected
            // below.
            foreach (var file in Directory.EnumerateFiles(legacy, "*", new EnumerationOptions
                     { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                var normalized = Normalize(file)!;
                if (!((string.Equals(Path.GetDirectoryName(normalized), root, StringComparison.OrdinalIgnoreCase)
                       && (UninstallerFile().IsMatch(Path.GetFileName(normalized))
                           || string.Equals(Path.GetFileName(normalized), "SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)))
                      || listed.Contains(normalized)))
                    return "GOC_OLD_FOLDER_FOREIGN_FILES";
            }
            // Bağlantı noktası olan alt klasörler yabancı sayılır.
            foreach (var directory in Directory.EnumerateDirectories(legacy, "*", SearchOption.AllDirectories))
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    return "GOC_OLD_FOLDER_FOREIGN_FILES";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return "GOC_OLD_FOLDER_UNREADABLE"; }
        return null;
    }

    /// <summary>
    /// Matches unins, exactly three digits, and one of the extensions exe, dat or msg, ignoring
    /// case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\Aunins[0-9]{3}\.(exe|dat|msg)\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex UninstallerFile();

    /// <summary>
    /// Eski verinin arşiv klasörünü bulur: önce kayıtlı bekleyen ad, yoksa göç gününden sonraki en yeni arşiv.
    /// </summary>
    private (string Name, DateTimeOffset When)? FindArchive(MigrationState state)
    {
        // A recorded pending archive wins when its name is valid and the folder exists. Its time
        // falls back to now when ArchivePendingAt is missing.
        if (state.ArchivePendingName is { Length: > 0 } pending && IsArchiveName(pending) &&
            Directory.Exists(ArchivePath(pending)))
            return (pending, state.ArchivePendingAt ?? _now());

        var parent = Path.GetDirectoryName(LegacyData)!;
        if (!Directory.Exists(parent)) return null;
        var minimum = (state.CommittedAt ?? state.StartedAt)?.UtcDateTime.Date;
        (string Name, DateTimeOffset When)? best = null;
        foreach (var folder in Directory.EnumerateDirectories(parent, Path.GetFileName(LegacyData) + ".goc-*"))
        {
            var name = Path.GetFileName(folder);
            if (!IsArchiveName(name)) continue;
            // IsArchiveName guarantees eight digits after the infix, so the slice parses as a UTC
            // yyyyMMdd day.
            var parsed = DateTime.TryParseExact(name[(Path.GetFileName(LegacyData) + ArchiveInfix).Length..][..8],
                "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var day);
            if (!parsed) continue;
            var when = new DateTimeOffset(day, TimeSpan.Zero);
            // Archives dated before the commit day, or before the start day when there is no
            // commit time, are ignored. Among the rest, the ordinally greatest name is kept.
            if (minimum is { } earliest && day < earliest) continue;
            if (best is null || string.CompareOrdinal(name, best.Value.Name) > 0)
                best = (name, when);
        }
        return best;
    }

    /// <summary>
    /// Eski veritabanı kopyalandıktan sonra değişmiş mi? Okunamıyorsa değişmiş sayılır.
    /// </summary>
    private bool DatabaseChangedSinceCopy(MigrationState state)
    {
        // Without recorded digests the database is treated as unchanged. A missing live file, a
        // missing digest, a different hash or an I/O or access error all count as changed.
        var digests = state.DatabaseDigests;
        if (digests is null) return false;
        try
        {
            var live = Path.Combine(LegacyData, "bravivo.db");
            return !File.Exists(live) || !digests.TryGetValue("bravivo.db", out var old) || !string.Equals(
                MigrationData.Sha256(_fs, live), old, StringComparison.Ordinal);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return true; }
    }

    private string NextArchiveName()
    {
        // Uses today's UTC day. Suffixes run from -2 up to -99 while the name is taken, matching
        // the one- or two-digit suffix that IsArchiveName accepts.
        var stamp = _now().UtcDateTime.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        var baseName = Path.GetFileName(LegacyData) + ArchiveInfix + stamp;
        var name = baseName;
        for (var suffix = 2; Directory.Exists(ArchivePath(name)) && suffix < 100; suffix++)
            name = baseName + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return name;
    }

    /// <summary>
    /// Accepts the escaped archive prefix followed by eight digits and an optional one- or
    /// two-digit -N suffix, and nothing else.
    /// </summary>
    private bool IsArchiveName(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\A" + System.Text.RegularExpressions.Regex.Escape(Path.GetFileName(LegacyData) + ArchiveInfix) +
            @"[0-9]{8}(-[0-9]{1,2})?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Eski verinin yedeğini, kullanıcı istediyse ya da saklama süresi dolduysa siler.
    /// </summary>
    public bool CleanupBackup()
    {
        // Checks run in order. An already deleted backup clears a stale request file. A state that
        // is not committed stops here. A backup recorded as deleted before the Completed step
        // stops here. A pending request deletes at once. Otherwise the backup is deleted 30 days
        // after ArchivedAt, or CompletedAt when that is missing, but only when an archive name
        // exists or the step is Completed.
        var state = _store.Load();
        if (state?.Step == MigrationStep.BackupDeleted) { ForgetDeleteRequest(); return false; }
        if (state is not { IsCommitted: true }) return false;
        if (state.BackupDeletedAt is not null && state.Step != MigrationStep.Completed) return false;
        if (DeleteRequested) return LockedDelete("kişinin isteği");

        var due = state.ArchivedAt ?? state.CompletedAt;
        if (due is null || (string.IsNullOrEmpty(state.ArchiveName) && state.Step != MigrationStep.Completed))
            return false;
        return _now() >= due.Value.AddDays(RetentionDays) && LockedDelete("30 gün doldu");
    }

    /// <summary>Kullanıcının isteğiyle yedeği hemen siler; istek, silme başarısız olursa sonraki açılış için kaydedilir.</summary>
    public bool DeleteBackupNow()
    {
        // Only committed states whose backup is not yet deleted qualify.
        var state = _store.Load();
        if (state is not { IsCommitted: true } || state.Step == MigrationStep.BackupDeleted) return false;
        try
        {
            // The request file is written before deleting. If deletion fails, DeleteRequested
            // makes a later CleanupBackup retry it. A failure to write the request is only logged.
            Directory.CreateDirectory(WorkRoot);
            File.WriteAllText(DeleteRequestPath,
                _now().UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { _log.Write("silme isteği yazılamadı (" + Classify(error).Code + ")"); }
        return LockedDelete("kişinin isteği");
    }

    private string DeleteRequestPath => Path.Combine(WorkRoot, "yedek-silme-istegi");
    private bool DeleteRequested => File.Exists(DeleteRequestPath);

    private void ForgetDeleteRequest()
    {
        // Errors while removing the request file are ignored. A request file left behind is
        // cleared again on a later call.
        try { if (File.Exists(DeleteRequestPath)) File.Delete(DeleteRequestPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private bool LockedDelete(string reason)
    {
        // Does not wait for the lock. If another process holds it, nothing is deleted this time.
        using var heldLock = _lock.TryAcquire(TimeSpan.Zero);
        if (heldLock is null) return false;
        // Durum kilit altında yeniden okunur; zaten silinmiş bir yedeğe ikinci kez dokunulmaz.
        var latest = _store.Load();
        return latest is { IsCommitted: true } && latest.Step != MigrationStep.BackupDeleted && DeleteKeptData(latest, reason);
    }

    private bool DeleteKeptData(MigrationState state, string reason)
    {
        // A valid archive name targets the archive folder. A null name targets LegacyData itself.
        // When ArchiveName is set but empty, no folder is chosen.
        string? target = null;
        if (state.ArchiveName is { Length: > 0 } archive)
        {
            if (!IsArchiveName(archive)) return false;
            target = ArchivePath(archive);
        }
        else if (state.ArchiveName is null)
            target = LegacyData;   // Arşivlenmemiş veri eski klasörde durur.
        // Arşiv adı kaydedilmeden kalan bekleyen arşiv klasörü de silinir.
        var orphan = state.ArchiveName is null && state.ArchivePendingName is { Length: > 0 } pending && IsArchiveName(pending)
            ? ArchivePath(pending) : null;
        try
        {
            if (target is not null) _fs.DeleteDirectory(target);
            if (orphan is not null) _fs.DeleteDirectory(orphan);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Write("eski veri yedeği silinemedi (" + Classify(error).Code + "); sonraki açılışta");
            return false;
        }
        // On success BackupDeletedAt is set. Only a Completed state advances to BackupDeleted and
        // clears the request file. Other steps are saved without a step change, so the request
        // file remains.
        state.BackupDeletedAt = _now();
        if (state.Step == MigrationStep.Completed)
        {
            state.Step = MigrationStep.BackupDeleted;
            Save(state, "backup-deleted");
            ForgetDeleteRequest();
        }
        else _store.Save(state);
        _log.Write("eski veri yedeği silindi: " + reason);
        return true;
    }

    /// <summary>
    /// Göçten sonraki karşılama bir kez gösterilir; gösterilecekse doğru döner ve işaret kaldırılır.
    /// </summary>
    public bool TakeWelcome()
    {
        // Checked once without the lock and again under a lock with a two-second wait, so the flag
        // is cleared by only one caller. The re-check under the lock tests WelcomePending only.
        var state = _store.Load();
        if (state is not { WelcomePending: true } || !state.IsCommitted) return false;
        using var take = _lock.TryAcquire(TimeSpan.FromSeconds(2));
        if (take is null) return false;
        state = _store.Load();
        if (state is not { WelcomePending: true }) return false;
        state.WelcomePending = false;
        _store.Save(state);
        return true;
    }

    /// <summary>
    /// Yeni uygulama başlatılamadığında gösterilen bildirim bir kez verilir.
    /// </summary>
    public bool TakeNewExeUnavailableNotice()
    {
        // Same double check as TakeWelcome, but committed status is tested both times.
        var state = _store.Load();
        if (state is not { IsCommitted: true } || state.NewExeUnavailableNoticeShown) return false;
        using var take = _lock.TryAcquire(TimeSpan.FromSeconds(2));
        if (take is null) return false;
        state = _store.Load();
        if (state is not { IsCommitted: true } || state.NewExeUnavailableNoticeShown) return false;
        state.NewExeUnavailableNoticeShown = true;
        _store.Save(state);
        return true;
    }

    /// <summary>
    /// Eski uygulama kaldırılmadıysa bunu bildiren uyarı bir kez verilir.
    /// </summary>
    public bool TakeOldUninstallNotice()
    {
        // Shows the notice only when the old uninstall was skipped, and re-checks both flags under
        // the lock before setting the shown flag.
        var state = _store.Load();
        if (state is not { IsCommitted: true, OldUninstallSkipped: true } || state.OldUninstallNoticeShown) return false;
        using var take = _lock.TryAcquire(TimeSpan.FromSeconds(2));
        if (take is null) return false;
        state = _store.Load();
        if (state is not { IsCommitted: true, OldUninstallSkipped: true } || state.OldUninstallNoticeShown) return false;
        state.OldUninstallNoticeShown = true;
        _store.Save(state);
        return true;
    }

    /// <summary>
    /// Reloads from the store on every access rather than caching.
    /// </summary>
    public MigrationState? State => _store.Load();

    /// <summary>
    /// Top-level folders left out of the data copy and of the tree checks. The updates folder is
    /// carried separately by CarrySignatureState.
    /// </summary>
    private static readonly IReadOnlySet<string> DataExcludedTop =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "updates", "WebView2" };

    /// <summary>
    /// The database and its sidecar file names. They are excluded from the tree copy because Stage
    /// copies them through the work copy.
    /// </summary>
    private static readonly IReadOnlySet<string> DataExcludedFiles =
        new HashSet<string>(new[] { "bravivo.db" }
            .Concat(MigrationData.DatabaseSidecars.Select(s => "bravivo.db" + s)), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used for templates, whose tree is copied and compared without exclusions.
    /// </summary>
    private static readonly IReadOnlySet<string> NoExclusions = new HashSet<string>();

    /// <summary>
    /// Disposes the held locks in the order they were taken.
    /// </summary>
    private sealed class Held(List<IDisposable> items) : IDisposable
    {
        public void Dispose() { foreach (var item in items) item.Dispose(); }
    }
}
