/*
 * Wraps one app entry as a bindable card whose status text, hint, buttons, progress and detail
 * rows are all computed on each read from the card's phase, its last observed status, the latest
 * release info and flags read from the shell. The shell pushes new state in through Apply,
 * SetLatest, SetPhase, Report and SetMessage, and each of these ends in Raise, which re-notifies
 * every derived property and refreshes the enabled state of the two action commands. The action
 * commands call back into the shell with the card and whatever PrimaryAction or SecondaryAction
 * evaluates to when the command runs. A small tab view model reads its text and selection from the
 * apps page and has its own Raise.
 */
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Uygulamalar sayfasındaki tek bir uygulama kartı ve kartın yaşam döngüsü.
/// </summary>
public sealed class AppCardViewModel : ObservableObject, IAppCard
{
    /// <summary>
    /// Shell flags such as CanManageApps, PluginsAvailable, AppsPaused and AppPlatform are read on
    /// every property get, so a change to them only reaches the UI after Raise is called.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Idle means no operation is running; any other phase suppresses the primary action and makes
    /// StatusInfo show the phase text instead of the installation state.
    /// </summary>
    private AppCardPhase _phase = AppCardPhase.Idle;
    /// <summary>
    /// Download fraction in the 0 to 1 range, or null when unknown; null makes the download bar
    /// indeterminate.
    /// </summary>
    private double? _fraction;
    private string? _message;
    private bool _messageIsError;
    private bool _isExpanded;
    private bool _isHighlighted;
    /// <summary>
    /// Set by SetMessage with failed true to turn Install and Reinstall into a retry label; cleared
    /// by Apply once status reads Installed, or by any later SetMessage without failed.
    /// </summary>
    private bool _lastFailed;

    internal AppCardViewModel(ShellViewModel shell, AppEntry app)
    {
        _shell = shell;
        App = app;
        // The action is evaluated when the command runs, so it follows the current status;
        // CanExecute mirrors the action but is only re-queried when Raise calls
        // RaiseCanExecuteChanged.
        PrimaryCommand = new AsyncRelayCommand(() => _shell.AppActionAsync(this, PrimaryAction),
            () => PrimaryAction != AppCardAction.None);
        SecondaryCommand = new AsyncRelayCommand(() => _shell.AppActionAsync(this, SecondaryAction),
            () => SecondaryAction != AppCardAction.None);
        ToggleDetailsCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
        // With no web address the command completes at once; its CanExecute also requires a
        // desktop app through HasWebLink.
        OpenWebCommand = new AsyncRelayCommand(
            () => App.WebUrl is { } url ? _shell.OpenAppPageAsync(this, url) : Task.CompletedTask,
            () => HasWebLink);
    }

    public AppEntry App { get; }
    public string Id => App.Id;

    /// <summary>
    /// Only desktop apps can count as out of support, even if AppSupport lists the id.
    /// </summary>
    public bool SupportEnded => IsDesktop && AppSupport.IsEnded(App.Id);
    public string Name => App.Name;
    public string Description => App.Description;
    public bool IsDesktop => App.IsDesktop;

    /// <summary>
    /// Falls back to the app's own id when AppSupport has no kit product id for it.
    /// </summary>
    public string ProductId => AppSupport.KitProductId(App.Id) ?? App.Id;

    public bool HasProductTile => true;

    /// <summary>Açılış satırı: eklentiler varken ayrı pencerede açıldığı söylenir.</summary>
    public string OpeningText
    {
        get
        {
            if (!_shell.PluginsAvailable) return "";
            return "Ayrı pencerede açılır";
        }
    }

    /// <summary>Bir kart listede görünür mü?</summary>
    public bool IsListed
    {
        get
        {
            // The checks run in order, so an ongoing operation or an Installed or Broken state
            // keeps the card visible even when support has ended or the app is replaced.
            if (_phase != AppCardPhase.Idle) return true;
            // Durum henüz okunmadıysa kart bilinmediği için gizlenmez.
            if (_shell.CanManageApps && Status is null) return true;
            if (Status?.Installation is AppInstallation.Installed or AppInstallation.Broken) return true;
            // Reached only for apps that are not installed; for example an ended app with a status
            // reading NotInstalled is hidden.
            if (AppSupport.IsEnded(App.Id)) return false;
            // A replacement only hides the card while plugins are available.
            if (AppSupport.ReplacedByBox(App.Id) is { } _ && _shell.PluginsAvailable)
                return false;
            return true;
        }
    }

    // --- Web sürümü --------------------------------------------------------
    public bool HasWebLink => IsDesktop && App.WebUrl != null;

    public string WebLinkLabel => HasWebLink ? AppTexts.WebVersion(App.WebUrl) : "";

    public string WebLinkAutomationName => HasWebLink ? AppTexts.WebVersionAutomation(App, App.WebUrl) : "";

    public ICommand OpenWebCommand { get; }

    internal AppObservation? Observation { get; private set; }
    internal AppStatus? Status { get; private set; }
    internal AppReleaseInfo? Latest { get; private set; }

    // --- Durum ------------------------------------------------------------
    public AppCardPhase Phase => _phase;

    // --- Eylemler ----------------------------------------------------------
    public ICommand PrimaryCommand { get; }
    public ICommand SecondaryCommand { get; }

    public ICommand ToggleDetailsCommand { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SetProperty returns false for an unchanged value, so the dependent labels are
            // re-notified only on a real change.
            if (!SetProperty(ref _isExpanded, value, nameof(IsExpanded))) return;
            OnPropertyChanged(nameof(DetailsLabel));
            OnPropertyChanged(nameof(DetailsAutomationName));
        }
    }

    public string DetailsLabel => IsExpanded ? "Ayrıntıları gizle" : "Ayrıntılar";
    public string DetailsAutomationName => $"{Spoken}: {DetailsLabel}";

    /// <summary>
    /// A fresh toggle is obtained from the shell on each read, which is why Raise also notifies
    /// Favorite.
    /// </summary>
    public FavoriteToggle Favorite => _shell.AppFavorite(Id, Spoken);

    public bool IsHighlighted
    {
        get => _isHighlighted;
        internal set => SetProperty(ref _isHighlighted, value, nameof(IsHighlighted));
    }

    // --- Satır içi duyurular -----------------------------------------------
    public string? Message => _message;
    public bool HasMessage => !string.IsNullOrEmpty(_message);
    public bool MessageIsError => _messageIsError;

    /// <summary>
    /// An uninstalling card stays in the user's apps even if a refreshed status already reports it
    /// as not installed.
    /// </summary>
    public bool InMyApps => Status?.Installation is AppInstallation.Installed or AppInstallation.Broken
                            || _phase == AppCardPhase.Uninstalling;

    /// <summary>Kurulu sürümden yeni olan en yeni sürüm; yoksa null.</summary>
    public string? UpdateVersion
    {
        get
        {
            // Picks the newest version that Compare reports as an update over the installed copy,
            // considering both the bundled package and the latest release. Example: installed 1.0,
            // package 1.2, latest 1.1 gives 1.2, since 1.1 is no update over 1.2; with latest 1.3
            // it gives 1.3.
            if (Status?.Copy is not { } copy || SupportEnded) return null;
            string? version = null;
            if (App.Package is { } package
                && AppStatusEvaluator.Compare(copy.Version, package.Version) == AppUpdate.Available)
                version = package.Version;
            if (Latest is { } latest
                && AppStatusEvaluator.Compare(copy.Version, latest.Version) == AppUpdate.Available
                && (version is null || AppStatusEvaluator.Compare(version, latest.Version) == AppUpdate.Available))
                version = latest.Version;
            return version;
        }
    }

    public AppUpdateRoute UpdateRoute
    {
        get
        {
            // No route without an update or an installed copy.
            if (UpdateVersion is null || Status?.Copy is not { } copy) return AppUpdateRoute.None;
            // An unobserved updater state (null) counts as ready; only an explicit false falls
            // through.
            if (Observation?.UpdaterReady != false) return AppUpdateRoute.ProductUpdater;
            // A verified reinstall needs a per-user install and the bundled package itself to be
            // newer; if only the latest release is newer, the route is DownloadPage.
            if (copy.Scope == AppScope.CurrentUser && App.Package is { } package
                && AppStatusEvaluator.Compare(copy.Version, package.Version) == AppUpdate.Available)
                return AppUpdateRoute.VerifiedReinstall;
            return AppUpdateRoute.DownloadPage;
        }
    }

    public StatusInfo StatusInfo
    {
        get
        {
            // Without app management no per-app state is shown, only a demo or pending text.
            if (!_shell.CanManageApps)
                return new StatusInfo(StatusTone.Neutral,
                    _shell.IsDemoMode ? "Demo · kurulum durumu okunmaz" : "Durum okunuyor…", "–");

            // Phase texts take precedence over the installation state; Idle falls through to the
            // status below.
            switch (_phase)
            {
                case AppCardPhase.Queued:
                    return new StatusInfo(StatusTone.Neutral, "Sırada · önceki işlem bitince başlar", "…");
                case AppCardPhase.Downloading:
                    return new StatusInfo(StatusTone.Info, AppTexts.Downloading(_fraction), "↓");
                case AppCardPhase.Verifying:
                    return new StatusInfo(StatusTone.Info, "Doğrulanıyor…", "…");
                case AppCardPhase.Installing:
                    return new StatusInfo(StatusTone.Info, "Kuruluyor…", "…");
                case AppCardPhase.Opening:
                    return new StatusInfo(StatusTone.Info, "Açılıyor…", "…");
                case AppCardPhase.Uninstalling:
                    return new StatusInfo(StatusTone.Info, "Kaldırılıyor…", "…");
                case AppCardPhase.EarlierRun:
                    return new StatusInfo(StatusTone.Info, "Önceki oturumda başlatılan işlem sürüyor…", "…");
            }

            var status = Status;
            if (status is null) return new StatusInfo(StatusTone.Neutral, "Durum okunuyor…", "…");
            // A running installer of the app outranks every installation state.
            if (status.InstallerRunning)
                return new StatusInfo(StatusTone.Warning, AppTexts.OwnInstallerRunning(Name), "…");

            // Arms are tried in order: NotInstalled, Broken, running, then update or plain
            // installed; the last arm assumes an installed status carries a Copy.
            return status.Installation switch
            {
                AppInstallation.NotInstalled => new StatusInfo(StatusTone.Neutral, "Kurulu değil", "–"),
                AppInstallation.Broken => new StatusInfo(StatusTone.Danger, "Kurulum eksik veya bozuk", "!"),
                _ when status.Running => new StatusInfo(StatusTone.Success, AppTexts.Running(Name), "onay"),
                _ => UpdateVersion is { } version
                    ? new StatusInfo(StatusTone.Warning, AppTexts.UpdateAvailable(version), "↑")
                    : new StatusInfo(StatusTone.Success, AppTexts.Installed(status.Copy!.Version), "onay"),
            };
        }
    }

    public string StatusText => StatusInfo.Label;

    /// <summary>
    /// Spoken name from the shell prefixes every automation name on the card.
    /// </summary>
    private string Spoken => _shell.SpokenName(this);

    public string AutomationName => $"{Spoken}: {StatusText}";

    /// <summary>Durum yetmediğinde kartın altında ne olduğunu anlatan satır.</summary>
    public string? Hint
    {
        get
        {
            // Hints exist only for desktop apps under app management; phases other than
            // downloading, installing, uninstalling and idle show none.
            if (!IsDesktop || !_shell.CanManageApps) return null;

            switch (_phase)
            {
                case AppCardPhase.Downloading:
                    return App.Package is { } package ? AppTexts.DownloadingHint(package) : null;
                case AppCardPhase.Installing:
                    return AppTexts.InstallingHint(App);
                case AppCardPhase.Uninstalling:
                    return AppTexts.UninstallingHint(App);
                case AppCardPhase.Idle:
                    break;
                default:
                    return null;
            }

            // For an idle card the order decides which single hint wins: running without focus,
            // all-users install, ended support, then nothing for a healthy install, and for broken
            // or missing installs the all-users, blocked, no-package and platform cases.
            var status = Status;
            if (status is null) return null;
            if (status is { Installation: AppInstallation.Installed, Running: true, CanFocus: false })
                return AppTexts.RunningNoFocus(Name);
            if (status is { Installation: AppInstallation.Installed, Copy.Scope: AppScope.AllUsers })
                return "Bu kurulum bilgisayardaki herkes içindir; kaldırma ve onarım Windows Ayarlar › Uygulamalar'dan yapılır (yönetici onayı ister).";
            if (SupportEnded)
                return AppTexts.SupportEndNoticeEnabled ? AppTexts.SupportEndHint(App) : null;
            if (status.Installation == AppInstallation.Installed) return null;
            if (BrokenForAllUsers)
                return "Herkes için yapılmış bir kurulum eksik ya da bozuk; Windows Ayarlar › Uygulamalar'dan kaldırıp yeniden kurun.";
            if (ReinstallBlocked)
                return "Bu bilgisayardaki sürüm, Pusula'nın doğrulayabildiği sürümden yeni ya da okunamıyor. Pusula bu kurulumu onaramaz. Uygulamayı kendi güncelleyicisiyle ya da indirme sayfasından güncelleyin.";
            if (App.Package is null) return AppTexts.NoPackage;

            // An unknown platform yields no hint rather than an unsupported message.
            var platform = _shell.AppPlatform;
            return platform is null || platform.Supports(App) ? null : AppTexts.Unsupported(App, platform);
        }
    }

    public bool HasHint => Hint is not null;

    /// <summary>
    /// All returns true for an empty Broken list, so a broken status whose observation lists no
    /// broken copies also counts here.
    /// </summary>
    private bool BrokenForAllUsers =>
        Status is { Installation: AppInstallation.Broken }
        && Observation is { } observation
        && observation.Broken.All(b => b.Scope == AppScope.AllUsers);

    /// <summary>
    /// Requires a bundled package; PinMayRepair decides whether that package version may repair the
    /// broken install.
    /// </summary>
    public bool ReinstallBlocked =>
        Status is { Installation: AppInstallation.Broken } status
        && App.Package is { } package
        && !AppStatusEvaluator.PinMayRepair(status, package.Version);

    public AppCardAction PrimaryAction
    {
        get
        {
            // No primary action without app management, during any operation, before status is
            // read, while an installer runs or while apps are paused.
            if (!_shell.CanManageApps || _phase != AppCardPhase.Idle) return AppCardAction.None;
            if (Status is null or { InstallerRunning: true } || _shell.AppsPaused) return AppCardAction.None;

            // Install or reinstall is offered only with a package, a known platform that supports
            // the app, and support not ended.
            var offered = App.Package is not null && _shell.AppPlatform is { } p
                          && p.Supports(App) && !SupportEnded;
            // Status is non-null here because the null case returned above.
            return Status.Installation switch
            {
                AppInstallation.NotInstalled => offered ? AppCardAction.Install : AppCardAction.None,
                AppInstallation.Broken => offered && !BrokenForAllUsers && !ReinstallBlocked ? AppCardAction.Reinstall
                                                                                                       : AppCardAction.None,
                _ => Status.Running
                    ? (Status.CanFocus ? AppCardAction.Focus : AppCardAction.None)
                    : AppCardAction.Open,
            };
        }
    }

    public AppCardAction SecondaryAction
    {
        get
        {
            // Dequeue and CancelDownload are available even while apps are paused, since those
            // checks come before the pause check.
            if (!_shell.CanManageApps) return AppCardAction.None;
            if (_phase == AppCardPhase.Queued) return AppCardAction.Dequeue;
            if (_phase == AppCardPhase.Downloading) return AppCardAction.CancelDownload;
            if (_phase != AppCardPhase.Idle) return AppCardAction.None;

            // Update needs an Installed status with no installer running, no pause and a route
            // other than None.
            if (Status is not { Installation: AppInstallation.Installed, InstallerRunning: false } || _shell.AppsPaused)
                return AppCardAction.None;

            return UpdateRoute == AppUpdateRoute.None ? AppCardAction.None : AppCardAction.Update;
        }
    }

    /// <summary>
    /// The retry wording depends on _lastFailed, so it lasts until a successful Apply or a
    /// non-failed message.
    /// </summary>
    public string PrimaryLabel => PrimaryAction switch
    {
        AppCardAction.Install => _lastFailed ? "Tekrar dene" : "Yükle",
        AppCardAction.Reinstall => _lastFailed ? "Tekrar dene" : "Yeniden kur",
        AppCardAction.Open => "Aç",
        AppCardAction.Focus => "Uygulamaya dön",
        _ => "",
    };

    public string SecondaryLabel => SecondaryAction switch
    {
        AppCardAction.Update => "Şimdi güncelle",
        AppCardAction.CancelDownload => "İptal",
        AppCardAction.Dequeue => "Sıradan çıkar",
        _ => "",
    };

    public bool HasPrimary => PrimaryAction != AppCardAction.None;
    public bool HasSecondary => SecondaryAction != AppCardAction.None;

    public string PrimaryAutomationName => $"{Spoken}: {PrimaryLabel}";
    public string SecondaryAutomationName => $"{Spoken}: {SecondaryLabel}";

    // --- İlerleme ----------------------------------------------------------
    public bool HasProgress => _phase is AppCardPhase.Downloading or AppCardPhase.Verifying
                                         or AppCardPhase.Installing or AppCardPhase.Opening
                                         or AppCardPhase.Uninstalling or AppCardPhase.EarlierRun;

    /// <summary>
    /// Only a download with a known fraction is determinate; every other phase shows an
    /// indeterminate bar.
    /// </summary>
    public bool IsIndeterminate => _phase == AppCardPhase.Downloading ? _fraction is null : true;

    /// <summary>
    /// Example: fraction 0.374 gives 37.4; 1.2 is clamped to 100; null gives 0.
    /// </summary>
    public double ProgressPercent => _fraction is { } f ? Math.Clamp(f * 100, 0, 100) : 0;
    public string ProgressAutomationName => $"{Spoken}: {StatusText}";

    public string ProgressText => HasProgress ? StatusText : "";
    /// <summary>
    /// The status chip and the progress line are mutually exclusive.
    /// </summary>
    public bool ShowStatusChip => !HasProgress;

    /// <summary>Açılınca çıkan ayrıntı satırları — ad-değeri ikilileri.</summary>
    public IReadOnlyList<AppDetailLine> DetailLines
    {
        get
        {
            // Rows are rebuilt on every read, so they always reflect the current status and
            // release data.
            var rows = new List<AppDetailLine>();
            if (SupportEnded && AppTexts.SupportEndNoticeEnabled)
                rows.Add(new AppDetailLine("Destek durumu", AppTexts.SupportEndDetail(App)));
            if (_shell.PluginsAvailable)
                rows.Add(new AppDetailLine("Açılış", "Her biri kendi penceresinde çalışır; Pusula kapansa da açık kalır."));

            var copy = Status?.Copy;
            if (copy is not null)
            {
                rows.Add(new AppDetailLine("Kurulu sürüm", copy.Version));
                // Status is non-null here because copy was read from it.
                rows.Add(new AppDetailLine("Kurulum", AppTexts.Scope(copy.Scope, Status!.AnotherScope)));
                rows.Add(new AppDetailLine("Güncellemeler", AppTexts.Updates(App, Observation?.UpdaterReady)));
            }

            if (App.Package is { } pkg)
                rows.Add(new AppDetailLine("Pusula'nın doğrulanmış paketi", AppTexts.Package(pkg)));
            if (Latest is { } latest)
                rows.Add(new AppDetailLine("bravivo.tr'deki son sürüm", AppTexts.Latest(latest)));

            if (App.DataFolder is not null)
                rows.Add(new AppDetailLine("Verileriniz", AppTexts.Data(App)));

            if (Observation?.DesktopShortcut is not null)
                rows.Add(new AppDetailLine("Masaüstü kısayolu", "Kurulumun kendi kısayolu masaüstünde duruyor"));

            // Notes from the latest release win over the app's own notes, and the heading uses the
            // latest version, else the package version.
            var notes = Latest?.Notes ?? App.ReleaseNotes;
            if (notes is { Length: > 0 })
            {
                // If parsing yields no items, the whole trimmed text becomes one bullet.
                var items = ReleaseNotes.Parse(notes).Items.ToArray();
                rows.Add(new AppDetailLine(
                    $"Yenilikler ({Latest?.Version ?? App.Package?.Version})",
                    items.Length > 0
                        ? string.Join("\n", items.Select(i => $"• {i.Full}"))
                        : $"• {notes.Trim()}"));
            }

            rows.Add(new AppDetailLine("Destek", AppTexts.Support));
            return rows;
        }
    }

    // --- Satır içi eylem şeridi --------------------------------------------
    /// <summary>Ayrıntılar açıkken kartın altında sunulan ek eylemler.</summary>
    public IReadOnlyList<AppDetailAction> DetailActions
    {
        get
        {
            // New command instances are built on each read; no extra actions while an operation
            // runs or without app management.
            var actions = new List<AppDetailAction>();
            if (!_shell.CanManageApps || _phase != AppCardPhase.Idle) return actions;

            if (!SupportEnded)
                actions.Add(new AppDetailAction("Güncellemeleri denetle",
                    new AsyncRelayCommand(() => _shell.CheckAppReleaseAsync(this)),
                    $"{Spoken}: Güncellemeleri denetle"));
            if (Observation?.DesktopShortcut is not null)
                actions.Add(new AppDetailAction("Masaüstü kısayolunu kaldır",
                    new AsyncRelayCommand(() => _shell.RemoveAppShortcutAsync(this)),
                    $"{Spoken}: Masaüstü kısayolunu kaldır"));
            if (ReinstallBlocked && App.DownloadPage is { } page)
                actions.Add(new AppDetailAction("İndirme sayfasını aç",
                    new AsyncRelayCommand(() => _shell.OpenAppPageAsync(this, page)),
                    $"{Spoken}: İndirme sayfasını aç"));
            // Uninstall is offered only for per-user installs, with no installer running and apps
            // not paused.
            if (Status is { Installation: AppInstallation.Installed, InstallerRunning: false } s
                && s.Copy is { Scope: AppScope.CurrentUser } && !_shell.AppsPaused)
                actions.Add(new AppDetailAction("Kaldır",
                    new AsyncRelayCommand(() => _shell.UninstallAppAsync(this)),
                    $"{Spoken}: Kaldır"));
            return actions;
        }
    }

    // --- Yaşam döngüsü -----------------------------------------------------
    internal void Apply(AppObservation observation, AppStatus status)
    {
        // Observation and status are replaced together before notifying, so derived properties
        // never mix an old observation with a new status.
        Observation = observation;
        Status = status;
        // Only an Installed result clears the retry flag; a Broken or NotInstalled result keeps
        // it.
        if (status.Installation == AppInstallation.Installed) _lastFailed = false;
        Raise();
    }

    internal void SetLatest(AppReleaseInfo? release)
    {
        Latest = release;
        Raise();
    }

    internal void SetPhase(AppCardPhase phase, double? fraction = null)
    {
        // Calling without a fraction resets it to null, which makes a download bar indeterminate.
        _phase = phase;
        _fraction = fraction;
        Raise();
    }

    /// <summary>Kurulum ilerlemesini karta yansıtır.</summary>
    internal void Report(InstallProgress progress)
    {
        // Every stage other than downloading and verifying is shown as installing.
        var phase = progress.Stage switch
        {
            InstallStage.Downloading => AppCardPhase.Downloading,
            InstallStage.Verifying => AppCardPhase.Verifying,
            _ => AppCardPhase.Installing,
        };
        // Skips the refresh when the phase is unchanged and the whole percent stays the same; for
        // example 0.421 then 0.428 both floor to 42 and are skipped, while 0.43 redraws. A null
        // fraction always applies.
        if (phase == _phase && progress.Fraction is { } f && _fraction is { } old
            && Math.Floor(f * 100) == Math.Floor(old * 100)) return;     // yüzde değişmediyse yenileme
        SetPhase(phase, progress.Fraction);
    }

    /// <summary>Karta bağlı tek satırlık duyuru. <paramref name="failed"/> eylemi
    /// "Tekrar dene"ye çevirir; sonraki başarılı Apply bayrağı temizler.</summary>
    internal void SetMessage(string message, bool isError = false, bool failed = false)
    {
        // All three fields are replaced at once, so a message sent without failed also clears the
        // retry flag.
        _message = message;
        _messageIsError = isError;
        _lastFailed = failed;
        Raise();
    }

    /// <summary>
    /// Notifies every derived property regardless of which input changed, since most of them depend
    /// on phase, status and shell flags together. The casts rely on both action commands being
    /// created as AsyncRelayCommand in the constructor.
    /// </summary>
    internal void Raise()
    {
        foreach (var n in new[]
        {
            nameof(Phase), nameof(StatusInfo), nameof(StatusText), nameof(AutomationName), nameof(Hint), nameof(HasHint),
            nameof(PrimaryAction), nameof(SecondaryAction), nameof(PrimaryLabel), nameof(SecondaryLabel),
            nameof(HasPrimary), nameof(HasSecondary),
            nameof(PrimaryAutomationName), nameof(SecondaryAutomationName),
            nameof(HasProgress), nameof(IsIndeterminate), nameof(ProgressPercent),
            nameof(ProgressAutomationName), nameof(ProgressText), nameof(ShowStatusChip),
            nameof(DetailLines), nameof(DetailActions),
            nameof(Message), nameof(HasMessage), nameof(MessageIsError),
            nameof(InMyApps), nameof(UpdateVersion), nameof(UpdateRoute), nameof(Favorite),
            nameof(ReinstallBlocked), nameof(IsListed),
            nameof(OpeningText),
        }) OnPropertyChanged(n);
        ((AsyncRelayCommand)PrimaryCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)SecondaryCommand).RaiseCanExecuteChanged();
    }
}

/// <summary>
/// Uygulamalar sayfasındaki görünüm sekmelerinden biri.
/// </summary>

public sealed class AppViewTabViewModel(AppsPageViewModel page, string key) : ObservableObject
{
    /// <summary>
    /// Text and IsSelected are read from the page on each get, so the page must call Raise after
    /// the selected view changes.
    /// </summary>
    public string Key { get; } = key;
    public string Text => page.TabText(Key);
    public bool IsSelected => page.View == Key;

    /// <summary>Otomasyon adında seçim durumu da okunsun diye.</summary>
    public string AutomationName => $"{Text}{(IsSelected ? " (seçili)" : "")}";
    /// <summary>
    /// Selecting passes this tab's key to the page with the second argument set to true.
    /// </summary>
    public ICommand SelectCommand { get; } = new RelayCommand(() => page.Select(key, true));

    /// <summary>
    /// Re-notifies the three page-derived properties; Key is fixed for the tab's lifetime.
    /// </summary>
    internal void Raise()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(AutomationName));
    }
}
