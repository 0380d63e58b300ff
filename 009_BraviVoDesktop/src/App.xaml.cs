/*
 * Starts the application and keeps one resident copy per Windows session. OnStartup reads the
 * arguments, takes a named mutex, and either hands the launch to the copy already running through
 * named events and a handoff file, or becomes that copy. The winning copy builds the store,
 * catalogs and services into a ShellViewModel, shows the main window and tray icon, and queues
 * scans, update checks, certificate checks and device monitoring at idle priority. Other launches
 * set named events that are waited on from the thread pool and re-posted to the dispatcher. The
 * shared _exiting flag, set once by ExitApplication, turns later ticks and callbacks into no-ops,
 * and OnExit tears everything down and releases the mutex only when this process owns it.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using BraviVo.Core;
using BraviVo.Desktop.Migration;
using BraviVo.Desktop.Services;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Esitleme.Windows;
using BraviVo.Persistence;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;
using BraviVo.Windows;
using Application = System.Windows.Application;

namespace BraviVo.Desktop;

/// <summary>
/// Application entry point.
///
/// Closing the window does NOT end the process in the real application. It
/// stays resident in the notification area so that an inserted card opens it
/// again. Exiting is deliberate: the tray's Close item, or
/// `.\CalvaviaPusula.exe --exit` from elsewhere.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Named mutex whose name comes from InstanceNames. The process that acquires it is the copy
    /// that runs the window; every other launch only signals that copy and exits.
    /// </summary>
    private Mutex _singleInstance;
    /// <summary>
    /// True only when this process actually acquired the mutex, either at creation or through
    /// WaitForClosingInstance. OnExit calls ReleaseMutex only in that case, because releasing a
    /// mutex the thread does not own throws.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Auto-reset named events created by ListenForOtherStarts. A later launch sets them through
    /// Signal to ask this copy to show its window or to exit.
    /// </summary>
    private EventWaitHandle _showEvent;
    private EventWaitHandle _exitEvent;
    /// <summary>
    /// Thread-pool registrations that turn each event signal into a dispatcher call. OnExit
    /// unregisters them before it disposes the events they wait on.
    /// </summary>
    private RegisteredWaitHandle _showWait;
    private RegisteredWaitHandle _exitWait;
    private ShellViewModel _shell;
    private FileDiagnosticLog _log;
    private TrayIcon _tray;
    private RegisterComposition _register;
    private PluginComposition _plugins;
    private DispatcherTimer _pluginIdleTimer;
    /// <summary>
    /// Set once by ExitApplication or SessionEnding. Timer ticks, ShowMainWindow, OnAppRequest and
    /// the card-insert logic check it, so they do nothing while shutdown is under way.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Makes the hidden-to-tray balloon appear only the first time the window is hidden in this
    /// process.
    /// </summary>
    private bool _noticeShown;
    private DispatcherTimer _updateTimer;
    /// <summary>
    /// Count of readers that had a card present at the last count. Each new count is compared with
    /// it to detect an insertion.
    /// </summary>
    private int _cardsPresent;
    /// <summary>
    /// Set as the last step of OnStartup, so every early return leaves it false.
    /// StartupPolicy.EndsAfterUnhandled reads it to decide whether a UI exception ends the process.
    /// </summary>
    private bool _startupComplete;
    private DispatcherTimer _syncTimer;
    private PcscChangeMonitor _deviceMonitor;
    /// <summary>
    /// Re-entrancy guard. While the error dialog's nested message loop runs, further dispatcher
    /// exceptions are still logged but do not open a second dialog.
    /// </summary>
    private bool _showingUnhandled;

    /// <summary>
    /// Event and wait for link handoffs. They are created only when the instance names say the
    /// instance takes links.
    /// </summary>
    private EventWaitHandle _appsEvent;
    private RegisteredWaitHandle _appsWait;

    internal static string ShowEventName => InstanceNames.Real.ShowEvent;
    internal static string ExitEventName => InstanceNames.Real.ExitEvent;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Only the application's own executable runs the startup below; a
        // foreign host (such as a test runner) stops here.
        if (System.Reflection.Assembly.GetEntryAssembly() != typeof(App).Assembly)
        {
            return;
        }

        // Subscribed before any other startup work, so exceptions from the later steps reach the
        // handler. Until _log is assigned, nothing is written to the file.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // HasArgument matches whole arguments only, ignoring case, so "--EXIT" counts but
        // "--exit=1" does not.
        var exitRequested = HasArgument(e.Args, "--exit");
        var names = InstanceNames.For(e.Args);
        var demo = names == InstanceNames.Demo;

        // An --exit launch also sets the demo instance's exit event. Signal returns false without
        // error when no demo copy is listening.
        if (exitRequested) Signal(InstanceNames.Demo.ExitEvent);
        StartupPolicy.ApplyShutdownMode(this, exitRequested, demo);
        // Migration runs only for a normal launch. For --exit or demo the outcome is null, and
        // neither property pattern below matches null.
        MigrationStartupOutcome migration = exitRequested | demo
           ? null
           : MigrationStartup.Run(e.Args);
        if (migration is { Exit: true })
        {
            Shutdown();
            return;
        }

        if (migration is { UseLegacyIdentity: true })
        {
            AppIdentity.UseLegacyIdentity();
            // Names are computed again so that the mutex and events below use what
            // InstanceNames.For gives after the switch to the legacy identity.
            names = InstanceNames.For(e.Args);
        }

        if (demo)
        {
            // Demo never joins the real application's process set, so both
            // windows can remain available side by side.
            _singleInstance = new Mutex(true, names.Lock, out _ownsMutex);
            // A second demo launch finds the mutex held, brings the first demo window forward
            // through its show event, and exits.
            if (!_ownsMutex)
            {
                Signal(names.ShowEvent);
                Shutdown();
                return;
            }
            ListenForOtherStarts(names);
        }

        AppLinkRequest request = null;
        var linkInvalid = false;
        if (!exitRequested && !demo)
        {
            // Links are parsed only when one of these flags is present. A malformed embedded
            // catalog marks the link invalid instead of ending startup; the invalid state is
            // passed on to the shell further down.
            if (HasArgument(e.Args, "--baglanti") || HasArgument(e.Args, "--uygulama"))
            {
                try
                {
                    request = AppLinks.FromArguments(e.Args, CatalogData.LoadEmbeddedApps(), out linkInvalid);
                }
                catch (CatalogFormatException)
                {
                    linkInvalid = true;
                }
            }
        }

        if (!demo)
        {
            // The mutex is requested as initially owned; the out flag tells whether ownership was
            // actually granted.
            _singleInstance = new Mutex(true, names.Lock, out _ownsMutex);
        }

        // The previous session may still hold the mutex for a few seconds while
        // it closes; without a listener, wait for it instead of giving up.
        if (!demo && !_ownsMutex && !exitRequested && !Listening(ShowEventName) && !Listening(AppLinkHandoff.EventName))
        {
            // This blocks the UI thread for up to 60 seconds before any window exists. An
            // abandoned mutex counts as acquired.
            _ownsMutex = WaitForClosingInstance(_singleInstance, TimeSpan.FromSeconds(60));
        }

        // Losing the mutex: a link launch first tries the link handoff. If that fails, the launch
        // falls back to asking the running copy to show its window.
        if (!demo && !_ownsMutex)
        {
            // A second, normal launch does not attempt to become a second copy.
            if (request is not null && HandOff(request))
            {
                Shutdown();
                return;
            }
            if (!exitRequested)
            {
                // A failure id passed on the command line is written under the data root before
                // the show signal is sent.
                if (EsitlemeHataBildirimi.Ayristir(e.Args) is { } failureId)
                {
                    SyncCoordinator.WriteFailureHandoff(AppIdentity.DataRoot, failureId);
                }
            }
            // If no instance answers the show event, the user gets a notice dialog. For --exit, a
            // missing listener is silent.
            if (!Signal(exitRequested ? ExitEventName : ShowEventName) && !exitRequested)
            {
                ConfirmDialog.ShowStandalone("SelsaNo zaten açık",
                    "Pusula bu Windows oturumunda zaten çalışıyor. Penceresini açmak için saatin yanındaki simgesine tıklayın.",
                    DialogKind.Notice);
            }
            Shutdown();
            return;
        }

        // Reaching here with --exit means this process got the mutex, so no real copy was running
        // and there is nothing to close. OnExit still releases the mutex.
        if (exitRequested)
        {
            Shutdown();
            return;
        }

        if (!demo)
        {
            ListenForOtherStarts(names);
        }

        // `--tray` marks a background launch: the window stays hidden unless
        // a link was passed along with it.
        var hidden = !demo && request is null && !linkInvalid && HasArgument(e.Args, "--tray");

        // Demo writes to a null log and leaves _log null, so every _log?.Write in this class is
        // skipped in demo mode.
        IDiagnosticLog log =
            demo
               ? NullDiagnosticLog.Instance
               : (_log = new FileDiagnosticLog(FileDiagnosticLog.DefaultDirectory));

        log.Write(DiagnosticLevel.Info, "uygulama",
            $"SelsaNo 1.4.0 başladı · {RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture} · .NET {Environment.Version} · {(demo ? "demo" : "gerçek")} mod{(hidden ? " · saatin yanında başladı" : "")} · "
            + $"klasör {AppContext.BaseDirectory}");

        // Unhandled exceptions on other threads go to OnBackgroundUnhandled. Unobserved task
        // exceptions are only logged as warnings.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => OnBackgroundUnhandled(args);
        TaskScheduler.UnobservedTaskException += (_, args) =>
            _log?.Write(DiagnosticLevel.Warning, "uygulama", "Gözlenmeyen görev hatası: " + DiagnosticLine.Describe(args.Exception));

        CatalogData catalog;
        try
        {
            catalog = CatalogData.LoadEmbedded();
        }
        catch (CatalogFormatException error)
        {
            log.Write(DiagnosticLevel.Error, "uygulama", "Profil kataloğu doğrulanamadı (" + error.Code + "); uygulama kapanıyor.");
            ConfirmDialog.ShowStandalone("SelsaNo açılamadı", AppNotices.CatalogInvalid(error.Code), DialogKind.Error);
            // Exit code 3 marks a catalog that failed validation. Nothing else has been built yet,
            // so there is nothing to dispose.
            Shutdown(3);
            return;
        }

        var clock = new SystemClock();
        // Demo keeps its state in memory only; the real mode opens the file store together with
        // its SQLite path.
        IAppStore store = demo
            ? new InMemoryAppStore("store.memory")
            : CoreFileStore.Open(CoreFileStore.DefaultDirectory, clock, SqliteAppStore.DefaultPath);
        log.Write(DiagnosticText.LevelFor(store.Status), "uygulama", "Yerel kayıt: " + store.Status);

        if (!demo)
        {
            _register = RegisterComposition.Create(clock, null, null);
            log.Write(_register.RegisterStatus == "register.ok" ? DiagnosticLevel.Info : DiagnosticLevel.Warning,
                "uygulama", "Sertifika defteri kaydı: " + _register.RegisterStatus);
        }

        // Demo gets no provider catalog, which in turn leaves certificateProbe null.
        ProviderCatalog providers = demo ? null : LoadProviderCatalog(catalog.Providers, store, clock);
        CertificateProbe certificateProbe = providers is null ? null : CertificateProbe.ForInstalledWorkers(providers);
        IAppUpdater appUpdater = null;
        if (!demo)
        {
            // If the store does not implement IUpdateStateStore, state is null and the load and
            // save lambdas below return null or do nothing.
            IUpdateStateStore state = store as IUpdateStateStore;
            appUpdater = new WindowsAppUpdater(new AppUpdateEngine(
                Texts.AppVersion,
                AppContext.BaseDirectory,
                AppUpdateEngine.DefaultUpdatesDirectory,
                () => state?.LoadReleaseState(),
                verification => state?.SaveReleaseState(verification),
                () => clock.UtcNow) { Note = text => log.Write(DiagnosticLevel.Warning, "güncelleme", text) });
        }
        IDesktopApps desktopApps = demo ? null : new LoggedDesktopApps(new WindowsDesktopApps(
            new DesktopAppEngine(DesktopAppEngine.DefaultWorkDirectory, Texts.AppVersion)), log);
        IOfficialInstaller installer = demo ? null : new WindowsOfficialInstaller(new OfficialInstaller(
            OfficialInstaller.DefaultWorkDirectory,
            AppContext.BaseDirectory,
            Texts.AppVersion)
        { Note = text => log.Write(DiagnosticLevel.Warning, "kurulum", text) });

        // Services that do not exist in demo are passed as null, and most real services are
        // wrapped in Logged decorators that share the same log.
        var shell = new ShellViewModel(
            catalog,
            new LoggedScanner(new WindowsInventoryScanner(certificateProbe, demo ? null : catalog.Helpers,
                    providers?.CardFamilies), log),
            new LoggedLauncher(new DefaultBrowserLauncher(catalog.Helpers), log),
            new LoggedDialogs(new WpfDialogs(), log),
            clock,
            demo,
            default(TimeSpan?),
            store,
            demo ? null : new LoggedHelperService(new WindowsHelperService(catalog.Helpers), log),
            appUpdater is null ? null : new LoggedUpdater(appUpdater, log),
            installer is null ? null : new LoggedInstaller(installer, log),
            log,
            new LoggedSupportChannels(new WindowsSupportChannels(Texts.AppVersion), log),
            demo ? null : new WindowsStartupRegistration(StartupRunEntry.ForCurrentProcess()),
            desktopApps,
            _register,
            SyncSwitch(e.Args),
            SyncSwitch(e.Args) && !demo ? CreateSync(log) : null);
        _shell = shell;

        if (_register != null)
        {
            shell.UseCertificateRegister(_register.Register);
        }

        if (!demo && _register != null && PluginSwitch(e.Args))
        {
            WirePlugins(shell, log);
        }

        ThemeManager.Apply(shell.Theme, null);
        // The updater's shutdown request is queued on the dispatcher instead of run inline, and
        // goes through ExitApplication like every other exit.
        shell.ShutdownRequested += (_, _) =>
            Dispatcher.BeginInvoke(new Action(() => ExitApplication("güncelleme uygulanıyor")));
        // Only the real mode closes to the tray; in demo, closing the window ends the process.
        var window = new MainWindow(shell) { CloseToTray = !demo };
        MainWindow = window;

        // Tray residence is the close behavior of the real application. Demo
        // mode keeps its normal close-exits lifetime.
        if (!demo)
        {
            // With explicit shutdown, hiding the window does not end the process; only a real
            // Closed event or ExitApplication does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Closed += (_, _) => ExitApplication("pencere kapatıldı");
            window.HiddenToTray += (_, _) => ShowTrayNotice();
            // On logoff the window is flagged the same way ExitApplication flags it, and _exiting
            // stops the timers from starting new work.
            SessionEnding += (_, _) => { _exiting = true; window.ExitRequested = true; };

            // The tray has three actions: open the window; open it and then run the report-problem
            // command if it can run; and close the application.
            _tray = new TrayIcon(ShowMainWindow, () =>
            {
                ShowMainWindow();
                if (shell.ReportProblemCommand.CanExecute(null))
                {
                    shell.ReportProblemCommand.Execute(null);
                }
            }, () => ExitApplication("saatin yanındaki simgeden Kapat"));
        }

        // Reading the card is scheduled only after the window has been shown.
        if (!demo)
        {
            // For a hidden launch, the scan and the app start wait until the window first becomes
            // visible, which may be much later or never.
            RunWhenFirstShown(window, shell.RunStartupScan);
        }

        if (!demo)
        {
            RunWhenFirstShown(window, () => shell.StartAppsAsync());
        }

        if (request is not null || linkInvalid)
        {
            // Also queued when request is null but the link was invalid, so the shell can handle
            // that case.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => shell.OpenAppsFromLink(request)));
        }
        if (!demo)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => RegisterAppLinks(log)));
        }

        if (!demo && !AppIdentity.LegacyMode)
        {
            // Shortcut migration is skipped in legacy mode.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => MigrateShortcuts(log)));
        }

        if (!demo)
        {
            shell.CertificateRegisterDeleted += (_, _) => MigrationStartup.DeleteBackupNow(log);
        }

        if (!hidden)
        {
            window.Show();
        }

        if (!demo && shell.SyncAvailable)
        {
            WireSync(shell, e.Args);
        }

        if (!demo)
        {
            // The bool returned by OpenPending is not used; the delegate is only a way to queue
            // the call.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Func<bool>(() => MigrationReport.OpenPending(shell, ShowMainWindow)));
        }

        if (!demo)
        {
            StartDeviceMonitor(shell, window);
        }

        if (!demo)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(shell.RunStartupUpdateTasks));
        }

        if (!demo)
        {
            // After the startup update tasks run, updates and certificates are checked every ten
            // minutes at idle priority. Ticks after exit begins do nothing.
            _updateTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMinutes(10) };
            _updateTimer.Tick += (_, _) =>
            {
                if (_exiting)
                {
                    return;
                }
                shell.RunPeriodicUpdateCheck();
                shell.RunCertificateCheck(false);
            };
            _updateTimer.Start();
        }

        if (!demo)
        {
            shell.CertificateNoticeRaised += (_, text) => _tray?.ShowNotice("Sertifika takibi", text);
            // The auto-add notice is dropped while the window is on screen. Clicking the balloon
            // opens the certificates page.
            shell.CertificateAutoAddRaised += (_, text) =>
            {
                if (MainWindow is MainWindow target && target.IsOnScreen)
                {
                    return;
                }
                _tray?.ShowNotice("Sertifika takibi", text, () =>
                {
                    ShowMainWindow();
                    shell.Navigate("certificates");
                });
            };
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<string>(() => shell.RunCertificateCheck(true)));
        }

        if (!demo)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(shell.ApplyStartupDefault));
        }

        // Reached only after the full startup path; every early return above leaves this false.
        _startupComplete = true;
    }

    private static bool PluginSwitch(string[] args) => false;

    private void WirePlugins(ShellViewModel shell, IDiagnosticLog log)
    {
        _plugins = PluginComposition.Create(_register, log);
        if (_plugins is null)
        {
            return;
        }
        _plugins.Shell = shell;
        shell.UsePlugins(_plugins, new WpfPluginDialogs());

        _pluginIdleTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        _pluginIdleTimer.Tick += (_, _) =>
        {
            if (_exiting)
            {
                return;
            }
            _plugins?.IdleTick();
            shell.RunPeriodicPluginCheck();
        };
        shell.RunPeriodicPluginCheck();
        _pluginIdleTimer.Start();
    }

    private static bool SyncSwitch(string[] args)
        => false;

    private static SyncCoordinator CreateSync(IDiagnosticLog log)
    {
        try
        {
            var veriKoku = AppIdentity.DataRoot;

            var otomatikKorunanlar = WindowsKorunanKokler.Olustur(null);
            var korunanlar = new KorunanKokler(
               otomatikKorunanlar.Yollar.Append(new EsitlemeKlasoru(veriKoku).Kok),
               otomatikKorunanlar.YalnizKendisi);
            var deposu = new EsitlemeDeposu(veriKoku, null, korunanlar, 500);
            SyncCoordinator coordinator = null;

            var sistem = new WindowsSyncSystem(AppContext.BaseDirectory, korunanlar,
                () => coordinator?.Settings.PildeCalis ?? false);

            coordinator = new SyncCoordinator(deposu, sistem);
            return coordinator;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DepoHatasi or ArgumentException)
        {
            log.Write(DiagnosticLevel.Warning, "esitleme", "Eşitleme kaydı açılamadı: " + DiagnosticLine.Describe(error));
            return null;
        }
    }

    private void WireSync(ShellViewModel shell, string[] args)
    {
        // The tray's sync lines and balloons both lead to the window. A balloon opens the failure
        // named by its task id and shows an error, warning or info icon depending on the notice.
        _tray?.AddSyncLines(() =>
        {
            ShowMainWindow();
            shell.Navigate("sync");
        });

        shell.SyncTrayChanged += (_, _) =>
        {
            var line = shell.SyncTray();
            if (line is { } current)
            {
                _tray?.SetSync(current.Item1, current.Item2);
            }
        };

        shell.SyncNoticeRaised += (_, notice) =>
            _tray?.ShowNotice(notice.Title, notice.Text, () =>
            {
                ShowMainWindow();
                shell.OpenSyncFailure(notice.TaskId);
            }, notice.Red ? ToolTipIcon.Error : notice.Failed ? ToolTipIcon.Warning : ToolTipIcon.Info);
        shell.SyncFailureRequested += (_, id) =>
        {
            ShowMainWindow();
            shell.OpenSyncFailure(id);
        };

        // Sync startup, opening a failure id passed on the command line, and the first poll run
        // once at idle. After that, polling continues every two seconds until exit.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            shell.RunSyncStartup();
            if (EsitlemeHataBildirimi.Ayristir(args) is { } failureId)
            {
                shell.OpenSyncFailure(failureId);
            }
            shell.PollSync();
        }));

        _syncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _syncTimer.Tick += (_, _) =>
        {
            if (_exiting)
            {
                return;
            }
            shell.PollSync();
        };
        _syncTimer.Start();
    }

    private static bool HasArgument(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes the request to the handoff file, then sets the link event. It returns false on a file
    /// error or when nobody listens, and the caller then falls back to the show signal.
    /// </summary>
    private static bool HandOff(AppLinkRequest request)
    {
        try
        {
            AppLinkHandoff.Write(AppLinkHandoff.DefaultPath, request);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return Signal(AppLinkHandoff.EventName);
    }

    private static void RegisterAppLinks(IDiagnosticLog log)
    {
        try
        {
            // The link type is registered only for an installed copy. The process path falls back
            // to the base directory plus the exe name when the runtime does not report one.
            if (!StartupRunEntry.ForCurrentProcess().IsInstalledCopy)
            {
                log.Write(DiagnosticLevel.Info, "uygulamalar", "Bağlantı türü (bravivo-pusula:) yazılmadı: kurulu kopya değil.");
                return;
            }
            var processPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppIdentity.ExeName);
            var registration = new AppLinkRegistration(processPath, AppIdentity.LegacyMode);
            var created = registration.EnsureRegistered();
            log.Write(DiagnosticLevel.Info, "uygulamalar", "Bağlantı türü (" + (AppIdentity.LegacyMode ? "bravivo-asistan:" : "bravivo-pusula: ve bravivo-asistan:") + ") "
                + (created ? "bu kopyaya yazıldı." : "zaten bu kopyayı açıyor."));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            log.Write(DiagnosticLevel.Warning, "uygulamalar", "Bağlantı türü yazılamadı: " + DiagnosticLine.Describe(error));
        }
    }

    private static void MigrateShortcuts(IDiagnosticLog log)
    {
        try
        {
            if (!StartupRunEntry.ForCurrentProcess().IsInstalledCopy)
            {
                return;
            }
            var results = ShortcutMigration.ForCurrentProcess().Run();
            // Nothing is logged when every shortcut result is NotFound. A single Failed result
            // raises the entry to a warning.
            if (results.All(result => result == ShortcutMigrationResult.NotFound))
            {
                return;
            }
            log.Write(
               results.Contains(ShortcutMigrationResult.Failed) ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
               "uygulama",
               "Kısayol adı (SelsaNo) — " + ShortcutMigration.Describe(results) + ".");
        }
        catch (Exception error)
        {
            log.Write(DiagnosticLevel.Warning, "uygulama", "Kısayol adı güncellenemedi: " + DiagnosticLine.Describe(error));
        }
    }

    private void OnAppRequest()
    {
        var shell = _shell;
        if (_exiting || shell is null)
        {
            return;
        }
        // Take reads the request that the other launch wrote to the handoff file. The window is
        // shown before the shell opens it.
        var request = AppLinkHandoff.Take(AppLinkHandoff.DefaultPath, shell.Catalog.Apps);
        ShowMainWindow();
        shell.OpenAppsFromLink(request);
    }

    /// <summary>
    /// Only probes whether a named event exists, which means another copy is listening. The handle
    /// is closed at once.
    /// </summary>
    private static bool Listening(string name)
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(name);
            return true;
        }
        catch (Exception error) when (error is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static bool WaitForClosingInstance(Mutex instance, TimeSpan timeout)
    {
        try
        {
            // WaitOne returns true when the mutex is acquired and false when the timeout passes
            // first.
            return instance.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous copy ended without releasing the mutex; it is ours now.
            return true;
        }
    }

    /// <summary>
    /// Returns true only when the named event exists and Set succeeds. A missing event or a denied
    /// open gives false instead of throwing.
    /// </summary>
    private static bool Signal(string name)
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(name);
            return handle.Set();
        }
        catch (Exception error) when (error is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private void ListenForOtherStarts(InstanceNames names)
    {
        try
        {
            // Auto-reset events wake exactly one wait for each Set. A wait timeout of -1 and
            // executeOnlyOnce false keep each registration alive for the whole process.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, names.ShowEvent);
            _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, names.ExitEvent);
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
               Dispatcher.BeginInvoke(new Action(ShowMainWindow)), null, -1, false);
            _exitWait = ThreadPool.RegisterWaitForSingleObject(_exitEvent, (_, _) =>
               Dispatcher.BeginInvoke(new Action(() => ExitApplication("--exit istendi"))), null, -1, false);

            if (!names.TakesLinks)
            {
                return;
            }
            _appsEvent = new EventWaitHandle(false, EventResetMode.AutoReset, AppLinkHandoff.EventName);
            _appsWait = ThreadPool.RegisterWaitForSingleObject(_appsEvent, (_, _) =>
               Dispatcher.BeginInvoke(new Action(OnAppRequest)), null, -1, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
        }
    }

    private void RunWhenFirstShown(Window window, Action action)
    {
        DependencyPropertyChangedEventHandler handler = null;
        // The handler removes itself on the first change to visible and then queues the action at
        // idle priority, so the action runs at most once.
        handler = (_, _) =>
        {
            if (!window.IsVisible)
            {
                return;
            }
            window.IsVisibleChanged -= handler;
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, action);
        };
        window.IsVisibleChanged += handler;
    }

    private void ShowMainWindow()
    {
        // Does nothing once exit has begun, or when MainWindow is not a MainWindow.
        if (_exiting || MainWindow is not MainWindow window)
        {
            return;
        }
        window.ShowFromTray();
    }

    private void ShowTrayNotice()
    {
        _log?.Write(DiagnosticLevel.Info, "uygulama", "Pencere kapatıldı; saatin yanında çalışmaya devam ediyor.");

        // The log line is written on every hide, but the balloon appears only the first time.
        if (_noticeShown)
        {
            return;
        }
        _noticeShown = true;
        _tray?.ShowNotice("SelsaNo çalışmaya devam ediyor",
            "E-imza ya da mali mühür takıldığında açılır. Tamamen kapatmak için saatin yanındaki simgeye sağ tıklayıp Kapat'ı seçin.");
    }

    private void ExitApplication(string reason)
    {
        // Idempotent: the first caller wins. The tray icon is disposed and set to null before
        // Shutdown, so OnExit's dispose of it finds null.
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        _log?.Write(DiagnosticLevel.Info, "uygulama", "Kapatılıyor: " + reason + ".");

        if (MainWindow is MainWindow window)
        {
            window.ExitRequested = true;
        }
        _tray?.Dispose();
        _tray = null;
        Shutdown();
    }

    private static ProviderCatalog LoadProviderCatalog(
        ProviderCatalog embedded, IAppStore store, IClock clock)
    {
        try
        {
            var catalogFolder = Path.Combine(AppContext.BaseDirectory, "catalog");
            var icerik = Path.Combine(catalogFolder, "providers.json");
            var sig = Path.Combine(catalogFolder, "providers.sig.json");
            // The catalog on disk is used only if both files exist, the signature is trusted, and
            // its sequence is strictly greater. For example, embedded 5 and disk 5 keeps the
            // embedded catalog.
            if (!File.Exists(icerik) || !File.Exists(sig))
            {
                return embedded;
            }

            var stateStore = store as IUpdateStateStore;
            var (verification, loaded) =
               ProviderCatalogLoader.LoadVerified(
                  File.ReadAllBytes(icerik), File.ReadAllBytes(sig),
                  CatalogTrust.ProductionAnchors, stateStore?.LoadCatalogState("providers"), clock.UtcNow);
            if (!verification.Trusted || loaded.Sequence <= embedded.Sequence)
            {
                return embedded;
            }
            // Verification state is saved only when the loaded catalog is adopted.
            stateStore?.SaveCatalogState(verification);
            return loaded;
        }
        catch (Exception)
        {
            return embedded;
        }
    }

    private void StartDeviceMonitor(ShellViewModel shell, MainWindow window)
    {
        // Debounced rescan: it fires 1.5 seconds after the last device change that the shell
        // reports as a change.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        debounce.Tick += (_, _) =>
        {
            debounce.Stop();
            if (shell.ScanCommand.CanExecute(null))
            {
                shell.ScanCommand.Execute(null);
            }
        };

        // Each PC/SC change restarts this 0.8 second timer, so a burst of changes leads to a
        // single card count once it goes quiet.
        var settle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.8) };
        settle.Tick += async (_, _) =>
        {
            settle.Stop();
            // The count runs off the UI thread. TrayPolicy compares it with the previous count to
            // decide whether to open the window or only read the card.
            var current = await Task.Run(CountCards);
            if (TrayPolicy.OpensForCard(_cardsPresent, current, shell.OpenOnCardInsert, window.IsOnScreen) && !_exiting)
            {
                _log?.Write(DiagnosticLevel.Info, "uygulama", "Kart takıldı; pencere ana sayfada açıldı.");
                shell.ShowForInsertedCard();
                window.ShowFromTray();
            }
            else if (!_exiting && TrayPolicy.ReadsCardForRegister(_cardsPresent, current, shell.ShouldReadInsertedCard, false)
                && shell.ScanCommand.CanExecute(null))
            {
                _log?.Write(DiagnosticLevel.Info, "uygulama", "Kart takıldı; sertifika defteri için salt-okunur tarama başladı.");
                shell.ScanCommand.Execute(null);
            }
            // Updated after every settle, whatever was decided, so the next comparison starts from
            // this count.
            _cardsPresent = current;
        };

        _deviceMonitor = PcscChangeMonitor.CreateNative();
        _deviceMonitor.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            settle.Stop();
            settle.Start();
            if (!shell.DevicesChanged())
            {
                return;
            }
            debounce.Stop();
            debounce.Start();
        }));
        _deviceMonitor.Start();

        // Sets the starting count without blocking startup. CountCards never throws, so Result is
        // safe to read here.
        _ = Task.Run(CountCards).ContinueWith(
           counted => Dispatcher.BeginInvoke(new Func<int>(() => _cardsPresent = counted.Result)),
           TaskScheduler.Default);
    }

    /// <summary>
    /// Counts the readers reporting a card as present. Any probe failure gives 0, the same as no
    /// card.
    /// </summary>
    private static int CountCards()
    {
        try
        {
            return PcscPresenceProbe.Scan(null).Readers.Count(r => r.CardPresence == BraviVo.Core.CheckState.OK);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.Write(DiagnosticLevel.Error, "uygulama", "Beklenmeyen arayüz hatası (UI_UNHANDLED): " + DiagnosticLine.Describe(e.Exception));
        // Marking the exception handled keeps the dispatcher running. Whether the process ends is
        // decided after the dialog closes.
        e.Handled = true;

        if (_showingUnhandled)
        {
            return;
        }
        _showingUnhandled = true;

        try
        {
            // The dialog gets the main window as owner only if that window is visible; otherwise
            // it is centered on screen.
            var owner = MainWindow is { IsVisible: true } active ? active : null;
            var confirm = new ConfirmDialog("Beklenmeyen bir hata oluştu",
                "Sistemde değişiklik yapılmadı; işlemi yeniden deneyin. Sorun sürerse “Sorun bildir” ile bize iletin. (Kod: UI_UNHANDLED)",
                null, null, DialogKind.Error)
            {
                Owner = owner
            };
            if (owner is null)
            {
                confirm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            confirm.ShowDialog();
        }
        catch (Exception dialogError)
        {
            _log?.Write(DiagnosticLevel.Error, "uygulama", "Hata penceresi gösterilemedi: " + DiagnosticLine.Describe(dialogError));
        }
        finally
        {
            _showingUnhandled = false;
        }

        if (StartupPolicy.EndsAfterUnhandled(_startupComplete, MainWindow))
        {
            // Exit code 1 is used when StartupPolicy decides that a UI exception ends the process.
            Shutdown(1);
        }
    }

    private void OnBackgroundUnhandled(UnhandledExceptionEventArgs args)
    {
        // This can run on any thread. The log line notes whether the runtime will terminate the
        // process.
        _log?.Write(DiagnosticLevel.Error, "uygulama", "Yakalanmamış hata (APP_UNHANDLED)"
            + (args.IsTerminating ? "; uygulama kapanıyor: " : ": ")
            + (args.ExceptionObject is Exception error
               ? DiagnosticLine.Describe(error)
               : "bilinmeyen nesne"));
        if (!AppNotices.ShowsBackgroundFailure(args.IsTerminating, _exiting))
        {
            return;
        }
        try
        {
            var message = AppNotices.BackgroundFailure(DateTimeOffset.UtcNow);
            if (Dispatcher.CheckAccess())
            {
                ShowBackgroundFailure(message);
                return;
            }

            // From a background thread the dialog is posted at Send priority. The thread waits up
            // to three seconds for it to start, then blocks until it closes; if it never starts,
            // the operation is aborted so this thread is not held.
            var pending = Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
               ShowBackgroundFailure(message)));
            if (SpinWait.SpinUntil(() => pending.Status != DispatcherOperationStatus.Pending, TimeSpan.FromSeconds(3)))
            {
                pending.Wait();
            }
            else
            {
                pending.Abort();
            }
        }
        catch (Exception dialogError)
        {
            _log?.Write(DiagnosticLevel.Error, "uygulama", "Hata penceresi gösterilemedi: " + DiagnosticLine.Describe(dialogError));
        }
    }

    private void ShowBackgroundFailure(string message)
    {
        var owner = MainWindow is { IsVisible: true } open ? open : null;
        var confirm = new ConfirmDialog("SelsaNo kapanmak zorunda", message, null, null, DialogKind.Error)
        {
            Owner = owner
        };
        // With no visible owner, the dialog goes to the taskbar and stays topmost, so it can be
        // seen while the application sits in the tray.
        if (owner is null)
        {
            confirm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            confirm.ShowInTaskbar = true;
            confirm.Topmost = true;
        }
        confirm.ShowDialog();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _log?.Write(DiagnosticLevel.Info, "uygulama", $"Uygulama kapandı (çıkış kodu {e.ApplicationExitCode}).");
        // Timers are stopped first so no tick runs during teardown. Plugin disposal is given at
        // most eight seconds.
        _updateTimer?.Stop();
        _pluginIdleTimer?.Stop();

        try
        {
            var plugins = _plugins;
            if (plugins != null)
            {
                Task.Run(() => plugins.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(8));
            }
        }
        catch (AggregateException)
        {
        }

        // The log is closed early, so the remaining steps are not logged.
        _log?.Dispose();
        _deviceMonitor?.Dispose();
        _tray?.Dispose();

        // Waits are unregistered before their events are disposed.
        _showWait?.Unregister(null);
        _exitWait?.Unregister(null);
        _appsWait?.Unregister(null);
        _showEvent?.Dispose();
        _exitEvent?.Dispose();
        _appsEvent?.Dispose();

        try
        {
            // The finally block releases and disposes the mutex even if disposing the register
            // throws. OnExit runs on the UI thread that acquired the mutex, which ReleaseMutex
            // requires.
            _register?.Dispose();
        }
        finally
        {
            if (_ownsMutex)
            {
                _singleInstance?.ReleaseMutex();
            }

            _singleInstance?.Dispose();
        }
        base.OnExit(e);
    }
}
