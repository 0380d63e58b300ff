/*
 * Wires the shell view model: the constructor takes the catalog, scanner, dialogs, clock and
 * optional services, and in demo mode it drops most external services and uses an in-memory store.
 * It then loads settings and saved events, builds navigation and commands, adds the home tab and
 * reports repairs left unfinished. Scan state flows through ScanPhase and ScanMessage, whose
 * setters raise change notices for the derived banner properties. Update state is read from
 * UpdatePhase, the pending offer and the stored consent, mapped to a state name, and turned into
 * settings and strip boxes whose buttons resolve to this class's commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private readonly Queue<(AppCardViewModel Card, AppJob Job)> _appQueue = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any refresh has been started returns at
    /// once.
    /// </summary>
    private Task _appRefresh = Task.CompletedTask;
    private string _cardProposalFirm = "";

    private readonly HashSet<string> _sessionDeclined = new(StringComparer.Ordinal);
    /// <summary>
    /// Progress starts at the Downloading stage with all counters at zero.
    /// </summary>
    private ComponentSetupProgress _componentProgress = new(ComponentSetupStage.Downloading, 0, 0, 0);
    private string _componentErrorCode = "";
    /// <summary>
    /// RetryUpdate treats this value as a failed check and re-runs the check instead of the
    /// install, so it is also the starting value.
    /// </summary>
    private string _updateErrorType = "denetim";

    public Task LinkWork { get; private set; } = Task.CompletedTask;
    public Task AppsWork { get; private set; } = Task.CompletedTask;
    public ObservableCollection<HistoryEvent> Events { get; } = [];
    public string HomeTab { get; set; } = "all";
    /// <summary>
    /// The plugin maps and the string sets around them use ordinal comparison, so keys match
    /// exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, PluginCardViewModel> _pluginCards = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _pluginCancels = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pluginConsentNeeded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deferredUpdates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoUpdating = new(StringComparer.Ordinal);
    private readonly HashSet<string> _closedDuringOperation = new(StringComparer.Ordinal);
    private readonly HashSet<string> _updatePlaces = new(StringComparer.Ordinal);
    private readonly HashSet<string> _closedDuringHold = new(StringComparer.Ordinal);
    private IReadOnlyList<NavItemViewModel> _pluginNav = [];
    /// <summary>
    /// Starts as a no-op command whose CanExecute always returns false, so controls bound to this
    /// first instance stay disabled.
    /// </summary>
    public AsyncRelayCommand PluginRefreshCommand { get; private set; } = new(() => Task.CompletedTask, () => false);
    public Task MenuWork { get; private set; } = Task.CompletedTask;
    public ObservableCollection<ToastItem> Toasts { get; } = [];
    private readonly HashSet<string> _offeredProblems = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts from one with a maximum of one, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _tabStartGate = new(1, 1);
    private readonly HashSet<AppTabViewModel> _closingTabs = [];
    private bool _isWindowActive = true;
    public ObservableCollection<AppTabViewModel> Tabs { get; } = [];
    public ObservableCollection<AppNotice> Notices { get; } = [];
    public ObservableCollection<PluginPageViewModel> OpenAppPages { get; } = [];
    /// <summary>
    /// Defaults to 250 milliseconds; callers may set it.
    /// </summary>
    public TimeSpan TemplateRefreshDelay { get; set; } = TimeSpan.FromMilliseconds(250);
    public bool TermsEnabled { get; set; } = TermsTexts.TermsApproved;
    private bool _isWindowOnScreen = true;

    public ShellViewModel(
        CatalogData catalog,
        IInventoryScanner scanner,
        IPortalLauncher launcher,
        IUserDialogs dialogs,
        IClock clock,
        bool demoMode,
        TimeSpan? scanTimeout = null,
        IAppStore? store = null,
        IHelperService? helpers = null,
        IAppUpdater? updater = null,
        IOfficialInstaller? installer = null,
        BraviVo.Core.IDiagnosticLog? log = null,
        ISupportChannels? support = null,
        IStartupRegistration? startup = null,
        IDesktopApps? apps = null,
        IDatabaseComponent? component = null,
        bool syncEnabled = false,
        SyncCoordinator? sync = null)
    {
        // In demo mode the component, helpers, installer, updater, startup and apps services are
        // set to null, so none of them is called in that mode.
        _component = demoMode ? null : component;
        _syncEnabled = syncEnabled;
        // Sync is kept only when sync is enabled and demo mode is off; otherwise it is null even
        // if a coordinator was passed.
        Sync = syncEnabled && !demoMode ? sync : null;
        // Demo mode always uses the null log; outside demo a missing log also falls back to it.
        _log = demoMode ? BraviVo.Core.NullDiagnosticLog.Instance : log ?? BraviVo.Core.NullDiagnosticLog.Instance;
        _support = support;
        _helpers = demoMode ? null : helpers;
        _installer = demoMode ? null : installer;
        _updater = demoMode ? null : updater;
        _startup = demoMode ? null : startup;
        _apps = demoMode ? null : apps;
        // A null timeout falls back to the ScanTimeout value.
        _scanTimeout = scanTimeout ?? ScanTimeout;
        // Demo mode always gets a fresh in-memory store and ignores the given one, and the store
        // is assigned before settings and events are loaded below.
        _store = demoMode ? new InMemoryAppStore("store.memory") : store ?? new InMemoryAppStore("store.memory");
        var settings = SafeLoadSettings();
        _showTechnicalDetails = settings.ShowTechnicalDetails;
        // In demo mode no saved events are loaded, so Events starts empty.
        if (!demoMode)
            foreach (var item in SafeLoadEvents())
                Events.Add(item);

        Catalog = catalog;
        _scanner = scanner;
        _launcher = launcher;
        _dialogs = dialogs;
        _clock = clock;
        IsDemoMode = demoMode;
        // The demo scenario defaults to the first entry of the options list.
        _demoScenario = DemoAssessor.Options[0];

        // Each menu entry gets its own command, and the lambda captures that entry, so every
        // command navigates to its own key.
        Navigation = MenuItems(syncEnabled)
            .Select(n => new NavItemViewModel(n.Key, n.Label, new RelayCommand(() => Navigate(n.Key))))
            .ToArray();

        InitializeComponentCommands();
        ScanCommand = new AsyncRelayCommand(ScanAsync);
        CancelScanCommand = new RelayCommand(CancelScan, () => IsScanning);
        // Checking is allowed only when an updater exists and no check, download or start is
        // already running.
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync,
            () => CanUpdate && UpdatePhase is not (UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Starting));
        // Installing needs an offer, and the phase must be Available or Failed, so a failed
        // install can be started again.
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync,
            () => AvailableUpdate is not null && UpdatePhase is UpdatePhase.Available or UpdatePhase.Failed);
        GrantUpdateConsentCommand = new RelayCommand(() => SetUpdateConsent(true));
        DeclineUpdateConsentCommand = new RelayCommand(() => SetUpdateConsent(false));
        ShowUpdatePrivacyCommand = new RelayCommand(() => _dialogs.Inform(
            "Güncelleme denetimi · aydınlatma metni", UpdateTexts.PrivacyNoticeFor(PluginsAvailable)));
        RemoteSupportCommand = new AsyncRelayCommand(RemoteSupportAsync, () => CanRemoteSupport && !IsInstalling);
        OpenDiagnosticLogCommand = new RelayCommand(OpenDiagnosticLog, () => CanOpenDiagnosticLog);
        // The home tab is added before the page is created because the CurrentPage setter indexes
        // Tabs by PusulaTabIndex; the field assignment below bypasses that setter, so no notice or
        // tab selection runs during construction.
        AddPusulaTab();
        _currentPage = CreatePage("home");
        UpdateNavigation();
        // Only outside demo mode, since the demo store is new and empty.
        if (!demoMode)
            ReportInterruptedRepairs();
    }

    private void ReportInterruptedRepairs()
    {
        IReadOnlyList<string> interrupted;
        // Any store failure ends the method silently, with no message or event.
        try { interrupted = _store.InterruptedPlanIds(); } catch (Exception) { return; }
        if (interrupted.Count == 0) return;
        // Only the message and an event are set here; the stored plan states are left unchanged.
        ScanMessage = "Önceki bir onarım yarıda kalmış; sonucu tamamlandı sayılmadı. Bilgisayarı yeniden kontrol edin.";
        AddEvent("repair.interrupted_detected", ScanMessage, EventKind.Repair);
    }

    private void CloseInterruptedRepairs()
    {
        // Ölçüm başarıyla okunduğunda eski "yarıda kaldı" kaydı kalmasın.
        IReadOnlyList<string> interrupted;
        try { interrupted = _store.InterruptedPlanIds(); } catch (Exception) { return; }
        if (interrupted.Count == 0) return;
        Persist(() =>
        {
            // Each interrupted plan id is set to "partial" inside Persist before the event is
            // recorded.
            foreach (var id in interrupted) _store.SetPlanState(id, "partial");
        });
        AddEvent("repair.interrupted_rescanned", "Yarım kalan onarım tamamlandı sayılmadı; güncel durum yeni taramaya göre gösteriliyor.", EventKind.Repair);
    }

    public CatalogData Catalog { get; }
    public bool IsDemoMode { get; }
    public IReadOnlyList<NavItemViewModel> Navigation { get; }
    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public IReadOnlyList<DemoScenarioOption> DemoScenarios => DemoAssessor.Options;

    public PageViewModel CurrentPage
    {
        get => _currentPage;
        private set
        {
            // The follow-up steps run only when the page really changes.
            if (SetProperty(ref _currentPage, value))
            {
                // Uygulamalar dışındaki erişim sona ermiş olur; ondan başlatma da yapılmaz.
                if (value is not AppsPageViewModel) DropPendingPluginInstall();
                // Runs on every page change, so the update boxes reflect the new page.
                RaiseUpdateBoxes();
                // Sekme çubuğuyla gidince seçili sayfa değişir; "Anasayfa" içinde kalması gerekir.
                if (!IsPusulaTabActive) SelectTab(Tabs[PusulaTabIndex]);
            }
        }
    }

    public ScanPhase ScanPhase
    {
        get => _scanPhase;
        private set
        {
            // Stops when the phase is unchanged; otherwise every property derived from the phase
            // is raised and the cancel command is re-evaluated.
            if (!SetProperty(ref _scanPhase, value)) return;
            OnPropertyChanged(nameof(IsScanning));
            OnPropertyChanged(nameof(HasScanMessage));
            OnPropertyChanged(nameof(ScanMessageIsError));
            RaiseScanBand();
            // CancelScan is enabled only while scanning, so its CanExecute must be re-checked on
            // each phase change.
            CancelScanCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsScanning => ScanPhase == ScanPhase.Scanning;

    public string? ScanMessage
    {
        get => _scanMessage;
        private set
        {
            if (!SetProperty(ref _scanMessage, value)) return;
            OnPropertyChanged(nameof(HasScanMessage));
            RaiseScanBand();
        }
    }

    /// <summary>
    /// Raises all five banner properties that read ScanMessage or ScanPhase, so one call keeps the
    /// whole banner consistent.
    /// </summary>
    private void RaiseScanBand()
    {
        foreach (var p in new[]
                 {
                     nameof(ShowScanRetry), nameof(ScanErrorDetails),
                     nameof(HasScanErrorDetails), nameof(ShowScanDetails), nameof(ShowScanReport)
                 })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// The message is hidden while a scan runs, even when it still holds text.
    /// </summary>
    public bool HasScanMessage => ScanMessage is not null && !IsScanning;
    public bool ScanMessageIsError => ScanPhase == ScanPhase.Failed;
    /// <summary>
    /// Created on first use; retry does nothing while ScanCommand cannot execute.
    /// </summary>
    public RelayCommand RetryScanCommand => _retryScan ??= new(() =>
    {
        if (ScanCommand.CanExecute(null))
            ScanCommand.Execute(null);
    });
    public bool ShowScanRetry => HasScanMessage;
    /// <summary>
    /// Details exist only when both an error code and an error time are set; otherwise the result
    /// is null.
    /// </summary>
    public string? ScanErrorDetails => _scanErrorCode is { } c && _scanErrorAt is { } at
        ? Texts.ScanErrorDetails(c, at)
        : null;
    public bool HasScanErrorDetails => HasScanMessage && ScanErrorDetails is not null;
    public bool ShowScanDetails
    {
        // Reads false whenever there are no details, even if the stored flag is true; the toggle
        // flips the stored flag, not the shown value.
        get => _showScanDetails && HasScanErrorDetails;
        private set { _showScanDetails = value; OnPropertyChanged(nameof(ShowScanDetails)); }
    }
    public RelayCommand ToggleScanDetailsCommand => _toggleScanDetails ??= new(() => ShowScanDetails = !_showScanDetails);
    public bool ShowScanReport => HasScanMessage && ScanMessageIsError && CanReportProblem;
    public RelayCommand ReportScanProblemCommand => _reportScanProblem ??= new(
        () => ReportProblem(DetectProblem(), automatic: true));

    public InventorySnapshot? Snapshot
    {
        get
        {
            // A snapshot counts as expired once its age reaches SnapshotLifetime; the >= test
            // means an age exactly equal to the lifetime already returns null.
            if (_snapshot is null || _clock.UtcNow - _snapshot.ObservedAt >= SnapshotLifetime)
                return null;
            return _snapshot;
        }
    }

    /// <summary>
    /// True only when a snapshot exists but has aged out, which separates "expired" from "never
    /// scanned".
    /// </summary>
    public bool SnapshotExpired => _snapshot is not null && Snapshot is null;

    /// <summary>
    /// The draft text is shown when installs are off or the catalog has no packages.
    /// </summary>
    public string CatalogStatus => !CanInstallPackages || Catalog.Installers.Packages.Count <= 0
        ? "Katalog: yerel taslak · imzasız · kurulum kapalı"
        : "Katalog: incelenmiş resmî paketler · kurulum yalnız onayınızla";

    /// <summary>
    /// Checked in order: demo, scanning, fresh snapshot, expired snapshot, and finally no scan at
    /// all.
    /// </summary>
    public string LastScanText => IsDemoMode
        ? "Demo verisi · gerçek cihaz taranmaz"
        : IsScanning
            ? "Salt-okunur tarama sürüyor…"
            : Snapshot is { } snap
                ? "Son yerel tarama: " + DisplayTime.Format(snap.ObservedAt)
                : SnapshotExpired ? "Tarama sonucu eskidi; yeniden kontrol edin" : "Kontrol yapılmadı";

    public DemoScenarioOption SelectedDemoScenario
    {
        get => _demoScenario;
        set
        {
            // Ignored outside demo mode, on null, or when the same scenario is chosen again; a
            // real change resets the repair flag and the selection, then refreshes everything.
            if (!IsDemoMode || value is null || !SetProperty(ref _demoScenario, value)) return;
            _demoRepaired = false;
            _demoSelection = null;
            RefreshAll();
        }
    }

    public bool DemoRepaired => _demoRepaired;
    public string? DemoSelection => _demoSelection;
    public string? CertificateSelection => _certificateSelection;

    public bool ShowTechnicalDetails
    {
        get => _showTechnicalDetails;
        set
        {
            if (!SetProperty(ref _showTechnicalDetails, value)) return;
            // Settings are reloaded and only this field is replaced before saving, so the other
            // stored settings are kept.
            Persist(() => _store.SaveSettings(SafeLoadSettings() with { ShowTechnicalDetails = value }));
            CurrentPage.Refresh();
        }
    }

    public bool ScanOnStartup
    {
        // Read from the loaded settings on every get; there is no cached field.
        get => SafeLoadSettings().ScanOnStartup;
        set
        {
            // Does nothing when the value is unchanged, so no save and no notice happen.
            if (SafeLoadSettings().ScanOnStartup == value) return;
            Persist(() => _store.SaveSettings(SafeLoadSettings() with { ScanOnStartup = value }));
            OnPropertyChanged(nameof(ScanOnStartup));
        }
    }

    public void RunStartupScan()
    {
        // Skipped in demo mode, when the setting is off, or when a scan cannot start.
        if (IsDemoMode || !ScanOnStartup || !ScanCommand.CanExecute(null)) return;
        ScanCommand.Execute(null);
    }

    public InsertedCertificate? InsertedCertificate
    {
        get
        {
            // Needs a fresh snapshot whose certificate check is OK; an expired snapshot gives null
            // here.
            if (IsDemoMode || Snapshot?.Certificates is not { State: CheckState.OK } scan) return null;
            var valid = scan.Candidates
                .Where(c => c.Evidence is { Present: true, HardwareBound: true } && !string.IsNullOrWhiteSpace(c.HolderName))
                .ToArray();
            // Exactly one distinct holder name, compared without case, must remain; zero holders
            // or two different holders give null.
            if (valid.Select(c => c.HolderName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return null;
            // Mobile certificates come first, then hardware ones, then the rest; within a kind the
            // latest expiry wins.
            var best = valid.OrderBy(c => c.Evidence.Kind switch { CertificateKind.Mobile => 0, CertificateKind.Hardware => 1, _ => 2 })
                .ThenByDescending(c => c.Evidence.NotAfter).First();
            return new InsertedCertificate(Texts.HolderDisplayName(best.HolderName), best.Evidence.Kind,
                best.Issuer, best.Evidence.NotAfter,
                (int)Math.Floor((best.Evidence.NotAfter - _clock.UtcNow).TotalDays));
        }
    }

    public event EventHandler? ShutdownRequested;

    // ----- Güncellemeler ---------------------------------------------------

    public bool CanUpdate => _updater is not null;

    /// <summary>
    /// Shown only while no consent answer is stored for the current plugin availability.
    /// </summary>
    public bool ShowUpdateConsent =>
        CanUpdate && SafeLoadSettings().CurrentUpdateConsentFor(PluginsAvailable) is null;

    public bool ShowUpdateConsentLead
    {
        get
        {
            if (!ShowUpdateConsent) return false;
            var s = SafeLoadSettings();
            // The lead is shown when the update source changed or when the notice changed for the
            // current plugin availability.
            return s.UpdateConsentSourceChanged
                // Yeni modülün ne yolladığı daha önce görülmeyebilir; sormadan önce yeniden dile getirilir.
                || s.UpdateConsentNoticeChangedFor(PluginsAvailable);
        }
    }

    /// <summary>
    /// A source change takes precedence; otherwise the notice-change text for the current plugin
    /// set is used.
    /// </summary>
    public string UpdateConsentLead => SafeLoadSettings().UpdateConsentSourceChanged
        ? "Güncellemeler artık GitHub yerine BraviVo'in kendi sitesinden (bravivo.example) geliyor. "
          + "Önceki cevabınız GitHub içindi; bağlanılan yer değiştiği için bir kez yeniden soruyoruz."
        : UpdateTexts.ConsentNoticeChangedFor(PluginsAvailable);

    public bool ShowUpdateAvailable => UpdateStateName == "yeni";

    public string UpdateStatusText => SettingsUpdateBox.Title;
    public string InstallUpdateLabel => "Şimdi güncelle";

    public ReleaseOffer? AvailableUpdate { get; private set; }

    public UpdatePhase UpdatePhase
    {
        get => _updatePhase;
        private set
        {
            // Assigns and raises on every set, with no equality check, and refreshes the apps page
            // only once app cards exist.
            _updatePhase = value;
            RaiseUpdateState();
            if (_appCards is not null) RefreshAppsPage();
        }
    }

    public bool AutoCheckUpdates
    {
        // True only for a stored true answer; both null and false read as false.
        get => SafeLoadSettings().CurrentUpdateConsentFor(PluginsAvailable) is true;
        set => SetUpdateConsent(value);
    }

    public AsyncRelayCommand CheckForUpdatesCommand { get; }
    public AsyncRelayCommand InstallUpdateCommand { get; }
    public RelayCommand GrantUpdateConsentCommand { get; }
    public RelayCommand DeclineUpdateConsentCommand { get; }
    public RelayCommand ShowUpdatePrivacyCommand { get; }
    /// <summary>
    /// Enabled only while downloading; if no cancellation source exists the call does nothing.
    /// </summary>
    public RelayCommand CancelUpdateCommand => _cancelUpdate ??= new RelayCommand(
        () => _installCancel?.Cancel(),
        () => UpdatePhase == UpdatePhase.Downloading);

    public RelayCommand RetryUpdateCommand => _retryUpdate ??= new RelayCommand(
        RetryUpdate,
        () => UpdatePhase == UpdatePhase.Failed);

    private void RetryUpdate()
    {
        // With an offer at hand and an error other than a check failure, the install is retried;
        // every other case re-runs the check.
        if (AvailableUpdate is not null && _updateErrorType != "denetim")
        {
            InstallUpdateCommand.Execute(null);
            return;
        }
        CheckForUpdatesCommand.Execute(null);
    }

    public RelayCommand ShowAllUpdateNotesCommand => _showAllUpdateNotes ??= new RelayCommand(() =>
    {
        // Only expands: no command in this class sets the flag back to false.
        _updateNotesExpanded = true;
        RaiseUpdateState();
    });

    public string UpdateStateName
    {
        get
        {
            if (!CanUpdate) return "kapali";
            // An Available phase without an offer falls through to the consent branch; for
            // example, stored consent true with a recorded last check gives "guncel", and consent
            // true that was never checked gives "denetleniyor".
            return UpdatePhase switch
            {
                UpdatePhase.Checking => "denetleniyor",
                UpdatePhase.Downloading => "indiriliyor",
                UpdatePhase.Starting => "kuruluyor",
                UpdatePhase.Failed => "hata",
                UpdatePhase.Available when AvailableUpdate is not null => "yeni",
                UpdatePhase.UpToDate => "guncel",
                _ when SafeLoadSettings() is { } s => s.CurrentUpdateConsentFor(PluginsAvailable) switch
                {
                    null => "izin",
                    false => "kapali",
                    true when s.UpdateLastCheck is null => "denetleniyor",
                    _ => "guncel"
                },
                _ => "guncel"
            };
        }
    }

    public string? UpdateErrorType => UpdatePhase == UpdatePhase.Failed ? _updateErrorType : null;

    /// <summary>
    /// NewDate is always null here, error fields are filled only in the Failed phase, and the lead
    /// text is built only in the "izin" state.
    /// </summary>
    private UpdateView CurrentUpdateView => new(
        State: UpdateStateName,
        Product: "Calvavia Pusula",
        NewVersion: AvailableUpdate?.Version,
        NewDate: null,
        Notes: AvailableUpdate is { } offer ? ReleaseNotes.Parse(offer.Notes) : null,
        Downloaded: _updateDownloaded,
        Total: AvailableUpdate?.Size,
        ErrorType: UpdateErrorType,
        ErrorText: UpdatePhase == UpdatePhase.Failed ? _updateErrorText : null,
        Lead: UpdateStateName == "izin"
            ? "Bağlantı Cloudflare (ABD) altyapısından geçer; IP adresiniz ağ güvenliği kayıtlarında tutulabilir. "
              + "Kart, kimlik, PIN ya da tarama bilgisi gönderilmez." + (ShowUpdateConsentLead ? "\n" + UpdateConsentLead : "")
            : null,
        TextOverride: !CanUpdate ? IsDemoMode ? "Demo modunda hiçbir bağlantı kurulmaz." : "Bu kopya kendi güncellemesini denetlemiyor." : null);

    private ICommand? UpdateActionCommand(UpdateAction action) => action switch
    {
        UpdateAction.InstallNow => InstallUpdateCommand,
        UpdateAction.Later => PutOffUpdateCommand,
        UpdateAction.Cancel => CancelUpdateCommand,
        UpdateAction.Retry => RetryUpdateCommand,
        UpdateAction.Report => CanReportProblem ? ReportProblemCommand : null,
        UpdateAction.ConsentYes => GrantUpdateConsentCommand,
        UpdateAction.ConsentNo => DeclineUpdateConsentCommand,
        UpdateAction.Notice => ShowUpdatePrivacyCommand,
        _ => null
    };

    /// <summary>
    /// The settings box is always built and can expand its notes; the strip box below is built only
    /// when ShowUpdateStrip is true.
    /// </summary>
    public UpdateBox SettingsUpdateBox => UpdateBox.Build(
        CurrentUpdateView, strip: false, UpdateActionCommand,
        showAllNotes: _updateNotesExpanded, ShowAllUpdateNotesCommand);

    public UpdateBox? StripUpdateBox => ShowUpdateStrip
        ? UpdateBox.Build(CurrentUpdateView, strip: true, UpdateActionCommand)
        : null;

    public string UpdateInstalledText => SharedScreenTexts.VersionHeading("1.4.0", "05.11.2026");

    /// <summary>
    /// Falls back to a fixed text when no check time is stored.
    /// </summary>
    public string UpdateLastCheckText => SafeLoadSettings().UpdateLastCheck is { } at
        ? DisplayTime.Format(at)
        : "Henüz denetlenmedi";

}
