/*
 * Manages the desktop app cards in the shell: it builds the card list, checks preconditions, and
 * runs install and open jobs one at a time through a queue. StartAppsAsync runs at startup: it
 * cleans old downloads, reconciles any operation left pending from an earlier session, then
 * refreshes card states. User actions arrive through AppActionAsync. An install is confirmed
 * first, then Enqueue either starts it at once or parks the card in _appQueue, and
 * RunAppJobAsync's finally block calls StartNextApp so the queue keeps draining. _appActive,
 * _appQueue and _appEarlierRun decide whether new work may start, and ObserveAppAsync re-reads a
 * card's status after each step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.InvoiceTemplates;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public const string StartupNoticeText = "Calvavia Pusula Windows açılınca kendiliğinden başlar. Ayarlar › Genel'den kapatabilirsiniz.";
    public const string StartupNoticeDismiss = "Anladım";
    public const string StartupNoticeSettings = "Ayarlar › Genel";
    private RelayCommand? _dismissStartupNotice;
    private RelayCommand? _startupNoticeSettings;
    private RelayCommand? _hideFirstSteps;
    private RelayCommand? _showFirstSteps;
    private RelayCommand? _showShortcuts;
    private RelayCommand? _openDataFolder;
    private RelayCommand? _showReportPrivacy;
    private readonly IDatabaseComponent _component;
    private ComponentFlowState _componentFlow = ComponentFlowState.Prompt;
    private CancellationTokenSource? _componentCancel;
    private int _componentMoved;
    private Exception? _componentFailure;
    private ComponentNeed _componentNeed;
    private bool _componentBusy;
    private string _componentSettingsNote = "";

    private ICertificateRegister _registerStore;
    private CardProposal? _cardProposal;
    private RelayCommand? _acceptRenewal;
    private RelayCommand? _acceptNew;
    private RelayCommand? _declineCard;
    private AutoAddUndo? _lastAutoAdd;
    private RelayCommand? _undoAutoAdd;
    private readonly IInventoryScanner _scanner;
    private readonly IPortalLauncher _launcher;
    private readonly IUserDialogs _dialogs;
    private readonly IClock _clock;
    private PageViewModel _currentPage;
    private InventorySnapshot? _snapshot;
    private ScanPhase _scanPhase = ScanPhase.Idle;
    private string? _scanMessage;
    private CancellationTokenSource? _scanCts;
    // Kullanıcı İptal'e bastı mı.
    private bool _userCancelled;
    private DemoScenarioOption _demoScenario;
    private bool _demoRepaired;
    private string? _demoSelection;
    private string? _certificateSelection;
    private bool _showTechnicalDetails;
    private readonly bool _syncEnabled;
    private readonly TimeSpan _scanTimeout = TimeSpan.FromSeconds(45);
    private readonly IAppStore _store;
    private readonly IHelperService _helpers;
    private bool _storeWriteFailed;
    private readonly IAppUpdater _updater;
    private readonly IDiagnosticLog _log;
    private UpdatePhase _updatePhase = UpdatePhase.Idle;
    private string? _updateCode;
    private long? _updateDownloaded;
    private string? _updateErrorText;
    private CancellationTokenSource? _installCancel;
    private DateTimeOffset? _scanErrorAt;
    private bool _showScanDetails;
    private RelayCommand? _retryScan, _toggleScanDetails, _reportScanProblem, _cancelUpdate, _retryUpdate;
    private RelayCommand? _showAllUpdateNotes;
    private bool _updateNotesExpanded;
    private int _deviceGeneration;
    private bool _scannedThisSession;
    private string? _scanErrorCode;
    public const int MaxFavorites = 48;
    private List<string>? _favorites;
    private readonly IOfficialInstaller _installer;
    private InstallerPackage? _installing;
    private InstallStage _installStage = InstallStage.Checking;
    private double? _installFraction;
    private bool _showAllJobs;
    private ICommand? _toggleAllJobs;
    public const string PluginNavPrefix = "eklenti:";
    private IPluginHost? _plugins;
    private IPluginDialogs? _pluginDialogs;
    private SynchronizationContext? _pluginContext;
    private int _pluginHolds;
    private string? _pluginCatalogNote;
    private string? _pendingPluginInstall;
    private bool _nodeChecking;
    private bool _pluginRefreshing;
    private DateTimeOffset? _pluginCatalogReadAt;
    private Task<bool>? _pluginRead;
    private DateTimeOffset? _pluginListReadAt;
    private bool _pluginUpdating;
    private bool _pluginStoreFailed;
    private RelayCommand? _openReleaseNotesPage;
    private RelayCommand? _copyAboutInfo;
    private IReadOnlyList<NavGroupViewModel>? _navigationGroups;
    public const int MaxToasts = 3;
    private RelayCommand? _putOffUpdate;
    private (string Version, ReleaseNotes Notes)? _whatsNewPending;
    private readonly ISupportChannels _support;
    private RelayCommand? _emailSupport, _phoneSupport, _whatsAppSupport, _reportProblem, _openGuide;
    private bool _isSupportPanelOpen;
    private RelayCommand? _toggleSupportPanel;
    private bool _syncScheduleRepaired;
    public const int PusulaTabIndex = 0;
    private bool _pluginsHeld;
    private AppTabViewModel? _activeTab;
    private bool _isNotificationPaneOpen;
    private RelayCommand? _toggleNotices, _clearNotices, _openNotice;
    public const int MaxNoticesPerApp = 8;
    public const int MaxNoticeCount = 9_999;
    private const string MergedNoticeCode = "diger";
    private TemplateStore? _templateStore;
    private bool _termsAccepted;
    private bool _askingTerms;
    private RelayCommand? _showTerms;
    private readonly IStartupRegistration _startup;

    // --- Uygulamalar: kurulum, güncelleme, açma, kaldırma ------------------------

    private readonly IDesktopApps? _apps;
    /// <summary>
    /// Built lazily by AppCards on first read and then kept, holding one card per desktop catalog
    /// entry.
    /// </summary>
    private IReadOnlyList<AppCardViewModel>? _appCards;
    /// <summary>
    /// The card whose job is running, or null when idle; Enqueue and StartNextApp start a job only
    /// while it is null.
    /// </summary>
    private AppCardViewModel? _appActive;
    /// <summary>
    /// Cancellation source of the running download, set only during InstallAsync so
    /// CancelAppDownload can reach it.
    /// </summary>
    private CancellationTokenSource? _appDownload;
    /// <summary>
    /// True while an operation recorded by an earlier session is being awaited; it makes AppsPaused
    /// and AppsBusy true and stops StartNextApp.
    /// </summary>
    private bool _appEarlierRun;
    private bool _appsObserved;

    /// <summary>
    /// The array is built once and reused; the Where keeps only desktop entries, and each card gets
    /// this view model as its owner.
    /// </summary>
    public IReadOnlyList<AppCardViewModel> AppCards => _appCards ??=
        Catalog.Apps.Apps.Where(a => a.IsDesktop).Select(a => new AppCardViewModel(this, a)).ToArray();

    /// <summary>
    /// Demo mode or a missing desktop-app service turns app management off, and AppPlatform then
    /// returns null.
    /// </summary>
    public bool CanManageApps => !IsDemoMode && _apps is not null;
    public AppPlatform? AppPlatform => CanManageApps ? _apps!.Platform : null;
    public bool AppsObserved => _appsObserved;
    /// <summary>
    /// Listede gösterilen tüm satırlar: önce eklentilerin kartları, sonra Pusula'nın kartları.
    /// </summary>
    public IReadOnlyList<IAppCard> ListedCards
    {
        get
        {
            var cards = new List<IAppCard>();
            // The key c.Id != "cetele" is false for that plugin, and false sorts before true, so
            // it comes first; the remaining plugins follow by name in the current culture.
            cards.AddRange(_pluginCards.Values.OrderBy(c => c.Id != "cetele").ThenBy(c => c.Name, StringComparer.CurrentCulture));
            // Pusula's own cards come after the plugins, and only those marked as listed.
            cards.AddRange(AppCards.Where(c => c.IsListed));
            return cards.AsReadOnly();
        }
    }
    /// <summary>
    /// Builds a fresh list on each call and searches it linearly.
    /// </summary>
    internal IAppCard? ListedCard(string id) => ListedCards.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Verilen adla listelenen kart; o yoksa yerine geçen kart; ikisi de yoksa null.
    /// </summary>
    internal IAppCard? ListedOrReplacement(string id)
    {
        var card = ListedCard(id);
        if (card is not null) { return card; }
        // When the id itself is not listed, AppSupport.ReplacedByBox may name another id, and that
        // id is looked up the same way.
        var replacement = AppSupport.ReplacedByBox(id);
        return replacement is null ? null : ListedCard(replacement);
    }

    /// <summary>
    /// Adds the opening text in parentheses only when it is non-empty and more than one listed card
    /// has the same name; for example, with two cards named A where one has opening text B, that
    /// card reads "A (B)" and the other reads plain "A".
    /// </summary>
    internal string SpokenName(IAppCard card) => card.OpeningText.Length > 0
        && ListedCards.Count(c => c.Name == card.Name) > 1 ? $"{card.Name} ({card.OpeningText})" : card.Name;


    /// <summary>
    /// Paused means no new install may begin: an earlier session's operation, an installer run, or
    /// a Pusula update that is downloading or starting.
    /// </summary>
    public bool AppsPaused =>
        _appEarlierRun || IsInstalling
        || UpdatePhase is UpdatePhase.Downloading or UpdatePhase.Starting;
    /// <summary>
    /// Busy is broader than active: a queued item or an earlier-session operation also counts.
    /// </summary>
    public bool AppsBusy => _appActive != null || _appQueue.Count > 0 || _appEarlierRun;

    public string DefaultAppsView()
    {
        // A saved view wins; otherwise the default is "benim" when any listed card is in My Apps,
        // else "tum".
        var saved = SafeLoadSettings().AppsView;
        if (saved != null)
        {
            return saved;
        }
        return ListedCards.Any(c => c.InMyApps) ? "benim" : "tum";
    }

    public void RememberAppsView(string view)
    {
        // Only the two view keys that DefaultAppsView returns are stored; any other value is
        // ignored.
        if (view is not ("benim" or "tum")) { return; }
        // Reads the current settings and writes them back with only AppsView changed.
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { AppsView = view }));
    }

    private AppCardViewModel? Card(string id) => AppCards.FirstOrDefault(c => c.Id == id);

    private void RefreshAppsPage()
    {
        // The page refreshes only when it is the one shown, but every app and plugin card is
        // raised either way so its bindings update.
        if (CurrentPage is AppsPageViewModel apps)
        {
            apps.Refresh();
        }
        foreach (var card in AppCards) { card.Raise(); }
        foreach (var card in _pluginCards.Values) { card.Raise(); }
    }

    private void ClearAppHighlights()
    {
        foreach (var c in AppCards) { c.IsHighlighted = false; }
        foreach (var c in _pluginCards.Values) { c.IsHighlighted = false; }
    }

    private static void SetHighlighted(IAppCard card, bool value)
    {
        // Other IAppCard implementations are left unchanged.
        switch (card)
        {
            case AppCardViewModel app: app.IsHighlighted = value; break;
            case PluginCardViewModel plugin: plugin.IsHighlighted = value; break;
        }
    }

    private static void SetLinkNote(IAppCard card)
    {
        switch (card)
        {
            // Plugin cards take an explicit error flag; the note is set as a non-error on both
            // kinds.
            case AppCardViewModel app: app.SetMessage(AppTexts.LinkNote(card.Name)); break;
            case PluginCardViewModel plugin: plugin.SetMessage(AppTexts.LinkNote(card.Name), error: false); break;
        }
    }

    private void SetAppResult(AppCardViewModel card, string text, bool isError = false, bool failed = false)
    {
        card.SetMessage(text, isError, failed);
        // Cards that are not listed also get the text as a toast, of error kind when isError is
        // set.
        if (!card.IsListed)
        {
            ShowToast(text, isError ? ToastKind.Error : ToastKind.Info);
        }
    }

    public async Task StartAppsAsync()
    {
        // Each step logs its own failure and carries on, so a cleanup or record-read error does
        // not stop the refresh at the end.
        if (!CanManageApps) { return; }
        try { await _apps!.CleanUpAsync(); }
        catch (Exception ex) { _log.Write(DiagnosticLevel.Warning, "uygulamalar", "Eski indirme klasörleri silinemedi: " + DiagnosticLine.Describe(ex)); }

        PendingAppOperation? pending = null;
        try { pending = await _apps!.PendingAsync(); }
        catch (Exception ex) { _log.Write(DiagnosticLevel.Warning, "uygulamalar", "Yarım kalan işlem kaydı okunamadı: " + DiagnosticLine.Describe(ex)); }
        if (pending is not null)
        {
            // Reconciling first lets the earlier session's operation finish before card states are
            // read.
            await ReconcileAsync(pending);
        }

        await RefreshAppsAsync();
    }

    private async Task ReconcileAsync(PendingAppOperation pending)
    {
        var card = Card(pending.AppId);
        _log.Write(DiagnosticLevel.Info, "uygulamalar", $"Önceki oturumdan kayıt: {pending.AppId} {pending.Operation} · {(pending.Running ? "sürüyor" : "bitmiş")}.");

        // While the earlier operation is still running, the card shows the EarlierRun phase and
        // _appEarlierRun pauses new jobs.
        if (pending.Running)
        {
            _appEarlierRun = true;
            card?.SetPhase(AppCardPhase.EarlierRun);
            RefreshAppsPage();
        }

        // Waits with no cancellation; a failure is only logged and the flag is cleared anyway, so
        // apps do not stay paused.
        try { await _apps!.FinishPendingAsync(CancellationToken.None); }
        catch (Exception ex) { _log.Write(DiagnosticLevel.Warning, "uygulamalar", "Yarım kalan işlem beklenemedi: " + DiagnosticLine.Describe(ex)); }
        _appEarlierRun = false;

        // A pending record whose id matches no card only refreshes the page.
        if (card is null)
        {
            RefreshAppsPage();
            return;
        }
        card.SetPhase(AppCardPhase.Idle);
        await ObserveAppAsync(card);

        if (card.Status is { } status)
        {
            var text = AppTexts.Reconciled(card.App, pending.Operation, status);
            // An install counts as done when the app now reads as installed; any other operation
            // counts as done when it reads as not installed.
            var done = pending.Operation == AppOperation.Install
                ? status.Installation == AppInstallation.Installed
                : status.Installation == AppInstallation.NotInstalled;
            AddEvent(done ? "apps.reconciled" : "apps.reconciled_unverified", text, EventKind.Install);
            // failed is set only for an install that could not be confirmed; an unconfirmed
            // removal is shown as an error without it.
            SetAppResult(card, text, isError: !done, failed: !done && pending.Operation == AppOperation.Install);
        }
        RefreshAppsPage();
        // Jobs queued while the earlier operation held the queue start from here.
        StartNextApp();
    }

    /// <summary>
    /// Coalesces refreshes: if the last refresh task has finished, a new one is started and stored;
    /// otherwise callers share the one still running.
    /// </summary>
    public Task RefreshAppsAsync()
        => !CanManageApps ? Task.CompletedTask : _appRefresh.IsCompleted ? _appRefresh = Job() : _appRefresh;

    private async Task ObserveAppAsync(AppCardViewModel card)
    {
        // Non-desktop cards are never observed.
        if (!CanManageApps || !card.IsDesktop) { return; }
        try
        {
            var observation = await _apps!.ObserveAsync(card.App, CancellationToken.None);
            // The raw observation and the status that AppStatusEvaluator derives from it are
            // applied together.
            card.Apply(observation, AppStatusEvaluator.Evaluate(card.App, observation));
        }
        catch (Exception ex)
        {
            // A read failure is only logged; Apply is skipped, so the card keeps its previous
            // status.
            _log.Write(DiagnosticLevel.Warning, "uygulamalar", $"{card.Id} okunamadı: {DiagnosticLine.Describe(ex)}");
        }
    }

    // --- Komutlar ----------------------------------------------------------------

    internal async Task AppActionAsync(AppCardViewModel card, AppCardAction action)
    {
        // Actions not matched here do nothing.
        switch (action)
        {
            case AppCardAction.Install:
            case AppCardAction.Reinstall:
                await RequestInstallAsync(card);
                break;
            case AppCardAction.Open:
            case AppCardAction.Focus:
                await OpenAppAsync(card);
                break;
            case AppCardAction.Update:
                await UpdateAppAsync(card);
                break;
            case AppCardAction.CancelDownload:
                await CancelAppDownload(card);
                break;
            case AppCardAction.Dequeue:
                await DequeueApp(card);
                break;
        }
    }
    private async Task RequestInstallAsync(AppCardViewModel card)
    {
        // Returns silently when apps cannot be managed, support has ended or there is no package;
        // CanStartApps informs the user itself when it refuses.
        if (!CanManageApps || card.SupportEnded || card.App.Package is not { } package || !CanStartApps()) { return; }
        var entry = card.App;
        if (AppPlatform is { } platform && !platform.Supports(entry))
        {
            _dialogs.Inform("Uygulamalar", $"{AppTexts.Unsupported(entry, platform)}.");
            return;
        }

        // Status is re-read first so the checks below for a running app and a running installer
        // see current state.
        await ObserveAppAsync(card);
        if (card.Status is { Running: true })
        {
            _dialogs.Inform("Uygulamalar", AppTexts.CloseFirst(entry, "Kurulumdan"));
            return;
        }
        if (card.Status is { InstallerRunning: true })
        {
            _dialogs.Inform("Uygulamalar", AppTexts.Refused(entry, "APP_INSTALLER_RUNNING"));
            return;
        }
        // When a status is known, PinMayInstall decides whether the catalog package version may be
        // installed over what is found; a refusal informs the user and stops.
        if (card.Status is not null && !AppStatusEvaluator.PinMayInstall(card.Status, package.Version))
        {
            _dialogs.Inform("Uygulamalar", "Bu bilgisayardaki sürüm, Pusula'nın doğrulayabildiği sürümden yeni ya da okunamıyor. Pusula bu kurulumu onaramaz. Uygulamayı kendi güncelleyicisiyle ya da indirme sayfasından güncelleyin.");
            return;
        }
        if (IsScanning)
        {
            _dialogs.Inform("Uygulamalar", "Bilgisayar kontrolü sürerken kurulum başlatılmaz; kontrol bitince yeniden deneyin.");
            return;
        }
        // The installed version, or null when nothing is installed; it selects which consent text
        // and event text are used.
        var installed = card.Status?.Copy?.Version;
        if (_dialogs.Confirm("Uygulamalar", AppTexts.InstallConsent(entry, package, installed), "İndir, kur ve aç") != DialogResultKind.Confirm) { return; }
        // Checked after consent: the catalog must still hold this exact entry object and
        // OfficialUriPolicy must accept the package URL for this id and version, or the install
        // stops without a message.
        if (!ReferenceEquals(Catalog.Apps.Find(entry.Id), entry)
            || OfficialUriPolicy.AppPackageHosts(entry.Id, package.Version, package.Url) is null)
        {
            return;
        }
        AddEvent("apps.install_consented", installed is null ? $"{entry.Name} {package.Version}: kurulum onaylandı; dosya bravivo.tr'den indirilecek, doğrulanınca kurulup açılacak."
            : $"{entry.Name}: kurulu {installed} yerine doğrulanmış {package.Version} paketinin kurulumu onaylandı; kurulunca açılacak.", EventKind.Install);

        // Clears any old card message before queueing.
        card.SetMessage(null);
        Enqueue(card, AppJob.Install);
    }

    private bool CanStartApps()
    {
        if (!AppsPaused)
        {
            return true;
        }
        _dialogs.Inform("Uygulamalar", _appEarlierRun
            ? "Önceki oturumda başlatılan bir kurulum veya kaldırma işlemi henüz bitmedi; o bitince yeniden deneyin."
            : "Başka bir kurulum veya Pusula güncellemesi sürüyor; o bitince yeniden deneyin.");
        return false;
    }

    // --- Sıra --------------------------------------------------------------------

    /// <summary>
    /// Boştaysa işi hemen başlatır; başka bir iş sürerken kartı sıraya alır.
    /// </summary>
    private void Enqueue(AppCardViewModel card, AppJob job)
    {
        // RunAppJobAsync sets _appActive before its first await, so a second Enqueue right after
        // this one already sees a job as active.
        if (_appActive == null)
        {
            AppsWork = RunAppJobAsync(card, job);
            return;
        }
        _appQueue.Enqueue((card, job));
        card.SetPhase(AppCardPhase.Queued);
        AddEvent("apps.queued", $"{card.Name}: başka bir işlem sürdüğü için sıraya alındı; o bitince başlayacak.", EventKind.Install);
        RefreshAppsPage();
    }

    /// <summary>Sırada artık beklemeyen kartları atlar, sıradaki ilk işi başlatır.</summary>
    private void StartNextApp()
    {
        // Nothing starts while an earlier session's operation is pending; ReconcileAsync calls
        // this again once the flag clears.
        if (_appEarlierRun)
        {
            return;
        }
        // Pops until it finds a card still in the Queued phase, drops entries whose card moved to
        // another phase, and starts at most one job per call.
        while (_appActive == null && _appQueue.Count > 0)
        {
            var (card, job) = _appQueue.Dequeue();
            if (card.Phase != AppCardPhase.Queued) { continue; }
            card.SetPhase(AppCardPhase.Idle);
            AppsWork = RunAppJobAsync(card, job);
            return;
        }
    }

    private Task DequeueApp(AppCardViewModel card)
    {
        if (card.Phase != AppCardPhase.Queued) { return Task.CompletedTask; }
        // The queue is rebuilt from every entry not belonging to this card, keeping their order.
        var rest = _appQueue.Where(item => !ReferenceEquals(item.Card, card)).ToArray();
        _appQueue.Clear();
        foreach (var item in rest) { _appQueue.Enqueue(item); }
        card.SetPhase(AppCardPhase.Idle);
        AddEvent("apps.dequeued", $"{card.Name}: sıradaki işlem kaldırıldı; hiçbir şey indirilmedi.", EventKind.Install);
        RefreshAppsPage();
        return Task.CompletedTask;
    }

    /// <summary>Yalnızca o an indirilen kart durur.</summary>
    private Task CancelAppDownload(AppCardViewModel card)
    {
        // Only the active card in its download phase can cancel; a request from any other card
        // does nothing.
        if (card.Phase == AppCardPhase.Downloading && ReferenceEquals(_appActive, card))
        {
            _appDownload?.Cancel();
        }
        return Task.CompletedTask;
    }

    private async Task RunAppJobAsync(AppCardViewModel card, AppJob job)
    {
        // Set before the first await so the queue treats this job as running at once.
        _appActive = card;
        RefreshAppsPage();
        try
        {
            if (job == AppJob.Uninstall) { await RemoveAppCoreAsync(card); }
            else { await InstallAppCoreAsync(card); }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the task stored in AppsWork completes
            // normally.
            _log.Write(DiagnosticLevel.Error, "uygulamalar", $"{card.Id}: beklenmeyen hata: {DiagnosticLine.Describe(ex)}");
        }
        finally
        {
            // On every outcome this clears the active card, resets its phase and starts the next
            // queued job.
            _appActive = null;
            card.SetPhase(AppCardPhase.Idle);
            RefreshAppsPage();
            StartNextApp();
        }
    }

    private async Task InstallAppCoreAsync(AppCardViewModel card)
    {
        var app = card.App;
        var package = app.Package!;
        // Starts the card in the downloading phase at progress 0.
        card.SetPhase(AppCardPhase.Downloading, 0);

        AppRunResult run;
        using (var cancel = new CancellationTokenSource())
        {
            // Published so CancelAppDownload can cancel it; the finally block clears it before the
            // using block disposes the source, so no later cancel reaches a disposed source.
            _appDownload = cancel;
            var progress = new Progress<InstallProgress>(p =>
            {
                // Progress<T> posts reports asynchronously, so one may arrive after the job ended;
                // it is dropped unless this card is still the active one.
                if (ReferenceEquals(_appActive, card)) { card.Report(p); }
            });
            try
            {
                run = await _apps!.InstallAsync(app, progress, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                // User cancellation becomes code DOWNLOAD_CANCELLED with no outcome, which the
                // branch below handles as not started.
                run = new AppRunResult("DOWNLOAD_CANCELLED", null);
            }
            catch (Exception ex)
            {
                _log.Write(DiagnosticLevel.Error, "uygulamalar", $"{app.Id}: kurulum hatası: {DiagnosticLine.Describe(ex)}");
                run = new AppRunResult("APP_STAGE_FAILED", null);
            }
            finally
            {
                _appDownload = null;
            }
        }

        // Status is re-read whatever happened, because the verification below depends on it.
        await ObserveAppAsync(card);

        // No outcome means the installer never ran; an INSTALL_CANCELLED code takes the same path.
        if (run.Outcome is null || run.Code == "INSTALL_CANCELLED")
        {
            card.SetPhase(AppCardPhase.Idle);
            var cancelled = run.Code is "DOWNLOAD_CANCELLED" or "INSTALL_CANCELLED";
            // A hash or size mismatch maps to apps.verify_failed; any unlisted code maps to
            // apps.install_not_started.
            AddEvent(run.Code switch
            {
                "DOWNLOAD_HASH_MISMATCH" or "DOWNLOAD_SIZE_MISMATCH" => "apps.verify_failed",
                "DOWNLOAD_CANCELLED" => "apps.download_cancelled",
                "INSTALL_CANCELLED" => "apps.install_cancelled",
                _ => "apps.install_not_started",
            }, $"{app.Name} {package.Version}: kurulum başlatılmadı (kod: {run.Code}).", EventKind.Install);
            // Neither cancellation code is shown as an error, but every code except
            // DOWNLOAD_CANCELLED marks the card failed, so INSTALL_CANCELLED still counts as
            // failed.
            card.SetMessage(AppTexts.Refused(app, run.Code), isError: !cancelled, failed: run.Code != "DOWNLOAD_CANCELLED");
            return;
        }

        // Success needs all three: the app reads as installed, an installed copy is found, and
        // InstallPostcheck.AtLeast accepts that copy's version against the package version.
        if (card.Status is { Installation: AppInstallation.Installed } observed
            && observed.Copy is { } verified
            && InstallPostcheck.AtLeast(verified.Version, package.Version))
        {
            AddEvent("apps.install_verified", $"{app.Name} {verified.Version} kuruldu; kayıt, program yolu ve sürüm doğrulandı (kurulum çıkış kodu {run.ExitCode}).", EventKind.Install);
            // A non-null note is logged as a separate event and appended to the card message.
            var shortcut = AppTexts.StartMenuNote(app, run.StartMenu);
            if (shortcut is not null)
            {
                AddEvent("apps.start_menu_missing", $"{app.Name}: {shortcut}", EventKind.Install);
            }
            card.SetPhase(AppCardPhase.Opening);
            var opened = await StartAppAsync(card, verified);
            await ObserveAppAsync(card);
            card.SetPhase(AppCardPhase.Idle);
            var text = AppTexts.Verified(app, verified.Version, opened);
            card.SetMessage(shortcut is null ? text : $"{text} {shortcut}",
                isError: opened is not ("APP_STARTED" or "APP_FOCUS_REQUESTED") && opened != "APP_ALREADY_RUNNING");
            // Only a newly started or focused app gets a toast.
            if (opened is "APP_STARTED" or "APP_FOCUS_REQUESTED")
            {
                ShowToast(AppTexts.OpenResult(app, opened), ToastKind.Info);
            }
            return;
        }
        card.SetPhase(AppCardPhase.Idle);
        // An UpdateCancelled outcome is recorded as cancelled rather than unverified and is not
        // shown as an error; in both cases the card is marked failed.
        var abandoned = run.Outcome == InstallOutcome.UpdateCancelled;
        AddEvent(abandoned ? "apps.install_cancelled" : "apps.install_unverified", $"{app.Name} {package.Version}: kurulum {(abandoned ? "yarıda kaldı" : "doğrulanamadı; hazır sayılmadı")} (çıkış kodu {run.ExitCode}).", EventKind.Install);
        card.SetMessage(AppTexts.InstallUnverified(app, run.Outcome, run.ExitCode), isError: !abandoned, failed: true);
    }

    private async Task<string> StartAppAsync(AppCardViewModel card, InstalledCopy copy)
    {
        string code;
        // An exception while opening is logged and reported as APP_START_FAILED, so callers always
        // get a code.
        try { code = await _apps!.OpenAsync(card.App, copy); }
        catch (Exception ex) { _log.Write(DiagnosticLevel.Warning, "uygulamalar", $"{card.Id} açılamadı: {DiagnosticLine.Describe(ex)}"); code = "APP_START_FAILED"; }
        // Only the two success codes map to their own events; every other code,
        // APP_ALREADY_RUNNING included, is logged as apps.open_failed.
        AddEvent(code switch { "APP_STARTED" => "apps.opened", "APP_FOCUS_REQUESTED" => "apps.focus_requested", _ => "apps.open_failed" }, $"{card.Name}: {AppTexts.OpenResult(card.App, code)}", EventKind.Install);
        return code;
    }

    private async Task OpenAppAsync(AppCardViewModel card)
    {
        // Needs an installed copy from the last observation; without one the method does nothing.
        if (!CanManageApps || card.Status?.Copy is not { } copy) { return; }
        var code = await StartAppAsync(card, copy);
        var text = AppTexts.OpenResult(card.App, code);
        // Success goes to a toast; any other result is written on the card, as an error unless the
        // app was already running.
        if (code is "APP_STARTED" or "APP_FOCUS_REQUESTED") { ShowToast(text, ToastKind.Info); }
        else { card.SetMessage(text, isError: code != "APP_ALREADY_RUNNING"); }
        // Status is re-read afterward so the card reflects whether the app now runs.
        await ObserveAppAsync(card);
        RefreshAppsPage();
    }
}
