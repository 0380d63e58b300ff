/*
 * Runs the app-card actions (update, uninstall, release check, shortcut removal, opening a web
 * page), applies incoming app links by highlighting a card, keeps the first-steps guide and
 * startup notice in settings, and fronts the certificate register with consent, thresholds and
 * record edits. App actions check CanManageApps, ask for confirmation through _dialogs, then
 * either queue a job or call _apps, log an event and set the card message. Settings-backed
 * properties call SafeLoadSettings on every read and save through Persist with a `with` copy, then
 * raise change notifications. Certificate work goes through the lazily created Register, and
 * WriteRegister turns write failures into a logged false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Picks one of three update paths from card.UpdateRoute. Nothing happens when management is
    /// off, support has ended or no UpdateVersion is known, and any other route value falls through
    /// the switch without action.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateAppAsync(AppCardViewModel card)
    {
        if (!CanManageApps || card.SupportEnded)
        {
            return;
        }

        string? target = card.UpdateVersion;
        if (target is null)
        {
            return;
        }

        switch (card.UpdateRoute)
        {
            case AppUpdateRoute.ProductUpdater:
                // The confirm button label depends on whether the app is running. Any answer other
                // than Confirm returns before an event is logged.
                if (_dialogs.Confirm("Uygulamalar", AppTexts.ProductUpdateConsent(card.App, target), card.Status?.Running == true ? "Uygulamaya dön" : "Aç")
                    != DialogResultKind.Confirm)
                {
                    return;
                }

                AddEvent("apps.update_via_product", card.Name + ": " + target + " güncellemesi için uygulama açılıyor; güncellemeyi uygulamanın kendi güncelleyicisi yapar.", EventKind.Install);
                // The update is left to the product's own updater; this step only opens the app.
                await OpenAppAsync(card);
                break;

            case AppUpdateRoute.VerifiedReinstall:
                // A verified reinstall goes through the normal install request, so that flow's own
                // checks and confirmation apply.
                await RequestInstallAsync(card);
                break;

            case AppUpdateRoute.DownloadPage:
                // Apps with no download page are skipped, and OpenAppPageAsync also checks the URL
                // against OfficialUriPolicy.
                if (card.App.DownloadPage is string page)
                {
                    await OpenAppPageAsync(card, page);
                }

                break;
        }
    }

    /// <summary>
    /// Needs both CanManageApps and CanStartApps. The removal itself runs later as a queued
    /// AppJob.Uninstall, which RemoveAppCoreAsync handles.
    /// </summary>
    internal async System.Threading.Tasks.Task UninstallAppAsync(AppCardViewModel card)
    {
        if (!CanManageApps || !CanStartApps())
        {
            return;
        }

        // Re-observes first, so the install state, running flag and copy come from a fresh read.
        await ObserveAppAsync(card);

        AppStatus? status = card.Status;
        // Only an installed app with a known InstalledCopy goes on; that copy is used for the
        // consent text and the event.
        if (status is null || status.Installation != AppInstallation.Installed || status.Copy is not { } copy)
        {
            return;
        }

        // A running app gets a message and is not uninstalled.
        if (status.Running)
        {
            _dialogs.Inform("Uygulamalar", AppTexts.CloseFirst(card.App, "Kaldırmadan"));
            return;
        }

        if (_dialogs.ConfirmDestructive(AppTexts.UninstallTitle(card.App), AppTexts.UninstallConsent(card.App, copy), "Kaldır") != DialogResultKind.Confirm)
        {
            return;
        }

        AddEvent("apps.uninstall_consented", card.Name + " " + copy.Version + ": kaldırma onaylandı; uygulamanın kendi kaldırma programı arka planda çalışacak.", EventKind.Install);
        // Clears any earlier card message before the job is queued.
        card.SetMessage(null, false, false);
        Enqueue(card, AppJob.Uninstall);
    }

    /// <summary>
    /// Queued uninstall work: runs the uninstaller, re-observes the app, then reports one of three
    /// outcomes from run.Outcome and the new install state.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveAppCoreAsync(AppCardViewModel card)
    {
        // Reads the copy again because the status may have changed between queueing and running.
        // With no copy there is nothing to remove.
        InstalledCopy? copy = card.Status?.Copy;
        if (copy is null)
        {
            return;
        }

        // The phase stays Uninstalling only for the call and is always set back to Idle, even
        // after an exception, because the catch turns the error into a result and does not
        // rethrow.
        card.SetPhase(AppCardPhase.Uninstalling);
        AppRunResult run;
        try
        {
            run = await _apps.UninstallAsync(card.App, copy, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Error, "uygulamalar", card.Id + ": kaldırma hatası: " + DiagnosticLine.Describe(ex));
            // An exception becomes a result with code APP_UNINSTALLER_START_FAILED and a null
            // Outcome, so it is reported below as not started.
            run = new AppRunResult("APP_UNINSTALLER_START_FAILED", null, null, null, null);
        }

        card.SetPhase(AppCardPhase.Idle);

        // Success is judged from a fresh observation, not from the uninstaller's exit code.
        await ObserveAppAsync(card);
        // A null Outcome means the uninstaller never ran. The refusal text is shown with the flag
        // that is also set on failures.
        if (run.Outcome is null)
        {
            AddEvent("apps.uninstall_not_started", card.Name + ": kaldırma başlatılmadı (kod: " + run.Code + ").", EventKind.Install);
            SetAppResult(card, AppTexts.Refused(card.App, run.Code), true, false);
            return;
        }

        // Verified removal: the event states that the app's data folder was left in place.
        if (card.Status?.Installation == AppInstallation.NotInstalled)
        {
            AddEvent("apps.uninstall_verified", card.Name + " kaldırıldı; verileri (" + card.App.DataFolder + ") yerinde bırakıldı.", EventKind.Install);
            SetAppResult(card, AppTexts.Removed(card.App), false, false);
            return;
        }

        // If the app is still installed after a run, the user either cancelled or the result could
        // not be verified. A cancellation is shown without the failure flag; every other outcome
        // is shown with it.
        AddEvent(run.Outcome == InstallOutcome.Cancelled ? "apps.uninstall_cancelled" : "apps.uninstall_unverified",
            $"{card.Name}: kaldırma tamamlanmadı (çıkış kodu {run.ExitCode}).", EventKind.Install);
        SetAppResult(card, AppTexts.UninstallUnverified(card.App, run.Outcome), run.Outcome != InstallOutcome.Cancelled, false);
    }

    // --- ÇALIŞAN AKIŞLAR --------------------------------------------------

    internal async System.Threading.Tasks.Task CheckAppReleaseAsync(AppCardViewModel card)
    {
        // Asks _apps for the latest release, stores it on the card when one is found, and shows
        // the message both as an event and on the card. Skipped when management is off or support
        // has ended.
        if (!CanManageApps || card.SupportEnded)
        {
            return;
        }

        (string Code, AppReleaseInfo? Release) result;
        try
        {
            result = await _apps.LatestReleaseAsync(card.App, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "uygulamalar", card.Id + " sürüm bilgisi okunamadı: " + DiagnosticLine.Describe(ex));
            // A feed failure is put into the same tuple shape, with code APP_FEED_FAILED and no
            // release, so the code below has one path.
            result = ("APP_FEED_FAILED", null);
        }

        if (result.Release is not null)
        {
            // The card's latest release changes only on success; a failed check keeps the one
            // known before.
            card.SetLatest(result.Release);
        }

        // The message combines the code, the release (which may be null) and the installed version
        // (null when no copy is known).
        string message = AppTexts.ReleaseCheck(card.App, result.Code, result.Release, card.Status?.Copy?.Version);
        AddEvent(result.Release is null ? "apps.release_check_failed" : "apps.release_checked", card.Name + ": " + message, EventKind.Install);
        card.SetMessage(message, result.Release is null, false);
        // Refreshes the apps page so it shows the new latest-version information.
        RefreshAppsPage();
    }

    internal async System.Threading.Tasks.Task RemoveAppShortcutAsync(AppCardViewModel card)
    {
        // Offered only when an observation has found a desktop shortcut. Its path supplies the
        // file name for the consent text.
        if (!CanManageApps || card.Observation?.DesktopShortcut is null)
        {
            return;
        }

        if (_dialogs.Confirm("Uygulamalar", AppTexts.RemoveShortcutConsent(card.App, System.IO.Path.GetFileNameWithoutExtension(card.Observation.DesktopShortcut)), "Geri Dönüşüm Kutusu'na taşı") != DialogResultKind.Confirm)
        {
            return;
        }

        string code;
        try
        {
            code = await _apps.RemoveDesktopShortcutAsync(card.App);
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "uygulamalar", card.Id + " kısayolu taşınamadı: " + DiagnosticLine.Describe(ex));
            // Exceptions map to SHORTCUT_REMOVE_FAILED. Only the exact code SHORTCUT_REMOVED
            // counts as success; any other code is shown as a failure.
            code = "SHORTCUT_REMOVE_FAILED";
        }

        string message = AppTexts.ShortcutResult(card.App, code);
        AddEvent(code == "SHORTCUT_REMOVED" ? "apps.shortcut_removed" : "apps.shortcut_remove_failed", card.Name + ": " + message, EventKind.Install);
        card.SetMessage(message, code != "SHORTCUT_REMOVED", false);
        // Re-observes so the card's DesktopShortcut shows whether the shortcut is still there.
        await ObserveAppAsync(card);
        RefreshAppsPage();
    }

    internal System.Threading.Tasks.Task OpenAppPageAsync(AppCardViewModel card, string url)
    {
        // URLs that OfficialUriPolicy does not allow are dropped with no event and no dialog.
        if (!OfficialUriPolicy.IsAllowedAppPage(url))
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        try
        {
            // Opening happens synchronously; every path returns an already completed task.
            _launcher.Open(url);
            AddEvent("apps.web_opened", card.Name + ": " + AppTexts.Host(url) + " varsayılan tarayıcıda açıldı.", EventKind.Portal);
            ShowToast(AppTexts.Host(url) + " tarayıcıda açılıyor.", ToastKind.Info);

        }
        catch (Exception)
        {
            // Any launch failure shows a fixed dialog with code LAUNCH_FAILED. The exception is
            // not logged.
            _dialogs.Inform("Uygulamalar", "Sayfa açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
        }

        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Gelen uygulama bağlantısını işler. Yalnız ilgili kartı vurgular; kurulum,
    /// güncelleme veya kaldırma başlatmaz.
    /// </summary>
    public void OpenAppsFromLink(AppLinkRequest? request)
    {
        // A null request means the link was not recognised. It is reported, and nothing else
        // changes.
        if (request is null)
        {
            AddEvent("apps.link_refused", "Gelen bağlantı tanınmadı; hiçbir işlem yapılmadı.", EventKind.Install);
            ShowToast("Gelen bağlantı tanınmadı; hiçbir işlem yapılmadı.", ToastKind.Warning);
            return;
        }

        // Clears earlier highlights before a new link is applied, so only this link's card stays
        // marked.
        ClearAppHighlights();

        // Okuma daha başlamamışsa önce okunur, sonra bağlantı uygulanır.
        if (CanManageApps && !_appsObserved && !request.NotListed)
        {
            // Shows the apps page at once. ApplyLinkAfterAsync applies the link only after the
            // first RefreshAppsAsync has finished, and its task is kept in LinkWork. NotListed
            // requests skip this wait.
            _log.Write(DiagnosticLevel.Info, "gezinme", "Sayfa: apps (bağlantı, ilk okuma bekleniyor)");
            AppsPageViewModel page = new AppsPageViewModel(this, "tum");
            CurrentPage = page;
            UpdateNavigation();
            LinkWork = ApplyLinkAfterAsync(request, page, RefreshAppsAsync());
            return;
        }

        // If the apps have already been read, or management is off, the link is applied at once
        // and a refresh follows.
        ApplyLink(request, opened: null);
        RefreshAppsAsync();
    }

    /// <summary>
    /// Waits for the refresh. A refresh failure is logged, but the link is still applied to
    /// whatever cards are present.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyLinkAfterAsync(AppLinkRequest request, AppsPageViewModel page, System.Threading.Tasks.Task refresh)
    {
        try
        {
            await refresh;
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "uygulamalar", "Bağlantı için okuma bitmedi: " + DiagnosticLine.Describe(ex));
        }

        // Kullanıcı bu arada sayfadan ayrıldıysa yeniden açılmaz.
        if (!ReferenceEquals(CurrentPage, page))
        {
            return;
        }

        // The page is passed as opened, so a link that cannot be resolved leaves the current page
        // alone.
        ApplyLink(request, page);
    }

    /// <summary>
    /// Resolves the app id to a listed card or its replacement, highlights that card and adds a
    /// link note, then opens a new apps page focused on it. No action on the app is started.
    /// </summary>
    private void ApplyLink(AppLinkRequest request, AppsPageViewModel? opened)
    {
        IAppCard? card = request.AppId is { } appId
            ? ListedOrReplacement(appId)
            : null;

        if (card is not null)
        {
            SetHighlighted(card, true);
            SetLinkNote(card);
            AddEvent("apps.link_received", "Bağlantıyla " + card.Name + " seçildi; hiçbir işlem başlatılmadı.", EventKind.Install);
        }
        else if (request.NotListed || request.AppId is not null)
        {
            AddEvent("apps.link_not_listed", "Bağlantıdaki uygulama listede yok; hiçbir işlem yapılmadı.", EventKind.Install);
            ShowToast("Bağlantıdaki uygulama listede yok; hiçbir işlem yapılmadı.", ToastKind.Info);
        }

        _log.Write(DiagnosticLevel.Info, "gezinme", "Sayfa: apps (bağlantı" + (card is null ? "" : ": " + card.Id) + ")");

        if (opened is not null && card is null)
        {
            // Sayfa açıkken gelen ve çözülemeyen bağlantı daha önceki seçimi ezmez.
            return;
        }

        // A new page is built each time so that the selection targets card?.Id. With no card, the
        // page opens on the "tum" view with nothing selected.
        CurrentPage = new AppsPageViewModel(this, "tum", card?.Id);
        UpdateNavigation();
    }

    /// <summary>Uygulamalar sekmesine geçildiğinde okumayı yeniler.</summary>
    public void AppsActivated()
    {
        // Refreshes only when the apps page is current, management is allowed and _appActive is
        // null.
        if (CurrentPage is AppsPageViewModel && CanManageApps && _appActive is null)
        {
            RefreshAppsAsync();
        }
    }

    /// <summary>Hoş Geldiniz ekranı: otomatik Windows başlangıcını yeni kurulumda bir kez anlatır.</summary>
    public bool ShowStartupNotice
    {
        // True only for an installed copy whose settings start with Windows and whose notice is
        // not yet marked shown. Demo mode, a missing startup helper or any exception while reading
        // all give false.
        get
        {
            if (IsDemoMode || _startup is null)
            {
                return false;
            }

            try
            {
                return _startup.IsInstalledCopy && SafeLoadSettings() is { StartWithWindows: true } s && !s.StartupNoticeShown;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Marks the notice as shown in settings, then raises ShowStartupNotice and refreshes the
    /// current page so the notice goes away at once.
    /// </summary>
    public RelayCommand DismissStartupNoticeCommand => _dismissStartupNotice ??= new RelayCommand(() =>
    {
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { StartupNoticeShown = true }));
        OnPropertyChanged(nameof(ShowStartupNotice));
        CurrentPage.Refresh();
    });

    public RelayCommand StartupNoticeSettingsCommand => _startupNoticeSettings ??= new RelayCommand(() => OpenSettings("genel"));

    // --- ilk kurulum rehberi ---

    public IReadOnlyList<FirstStepViewModel> FirstStepItems => FirstSteps.All.Select(step => new FirstStepViewModel(
        step,
        IsFirstStepDone(step.Id),
        new RelayCommand(() => OpenFirstStep(step.Id))))
        .ToArray();

    /// <summary>
    /// True when every step in FirstSteps.All is recorded as done; an empty step list also gives
    /// true. FirstStepItems builds new view models and commands on each read, so bindings see
    /// changes only when RaiseFirstSteps raises it.
    /// </summary>
    public bool FirstStepsAllDone => FirstSteps.All.All(step => IsFirstStepDone(step.Id));

    /// <summary>
    /// Read from settings on every access; no copy is cached.
    /// </summary>
    public bool FirstStepsHidden => SafeLoadSettings().FirstStepsHidden;

    /// <summary>Hiç kapatılmadıysa ve henüz tamamlanmadıysa gösterilir.</summary>
    public bool ShowFirstSteps => !FirstStepsHidden && !FirstStepsAllDone;

    /// <summary>Rehber kapatıldıysa ve tamamlanmadıysa Yardım'da geri getirme satırı görünür.</summary>
    public bool ShowFirstStepsHelpItem => FirstStepsHidden && !FirstStepsAllDone;

    /// <summary>
    /// Example: with 4 steps of which 3 are done, the summary reads "3 / 4 tamamlandı". Once all
    /// steps are done it switches to the ready text.
    /// </summary>
    public string FirstStepsSummary => FirstStepsAllDone
        ? "Hazırsınız."
        : $"{FirstSteps.All.Count(step => IsFirstStepDone(step.Id))} / {FirstSteps.All.Count} tamamlandı";

    public RelayCommand HideFirstStepsCommand => _hideFirstSteps ??= new RelayCommand(() => SetFirstStepsHidden(true));

    /// <summary>
    /// Showing the guide again also goes to the home page.
    /// </summary>
    public RelayCommand ShowFirstStepsCommand => _showFirstSteps ??= new RelayCommand(() =>
    {
        SetFirstStepsHidden(false);
        Navigate("home");
    });

    /// <summary>
    /// Skips the save and notifications when the stored flag already matches. Settings are loaded
    /// again inside Persist, so the write starts from the latest stored copy.
    /// </summary>
    private void SetFirstStepsHidden(bool hidden)
    {
        if (SafeLoadSettings().FirstStepsHidden == hidden)
        {
            return;
        }

        Persist(() => _store.SaveSettings(SafeLoadSettings() with { FirstStepsHidden = hidden }));
        RaiseFirstSteps();
    }

    /// <summary>Adım düğmesi yalnız var olan sayfaya gider, yeni bir dal açmaz.</summary>
    public void OpenFirstStep(string id)
    {
        // Unknown ids do nothing. "kontrol" goes home and starts a scan only if ScanCommand can
        // run; "kilavuz" runs OpenGuideCommand only if it is enabled.
        switch (id)
        {
            case "kontrol":
                Navigate("home");
                if (ScanCommand.CanExecute(null))
                {
                    ScanCommand.Execute(null);
                }
                break;
            case "guncelleme":
                OpenSettings("guncelleme");
                break;
            case "yildiz":
                Navigate("jobs");
                break;
            case "kilavuz":
                if (OpenGuideCommand.CanExecute(null))
                {
                    OpenGuideCommand.Execute(null);
                }
                break;
        }
    }

    /// <summary>Adımı tamamlandı olarak kaydeder; zaten tamamlanmışsa dokunulmaz.</summary>
    internal void MarkFirstStepDone(string id)
    {
        // Ids are compared ordinally, so a step already done is not added twice. A null list
        // counts as empty.
        AppSettings settings = SafeLoadSettings();
        if (settings.FirstStepsDone?.Contains(id, StringComparer.Ordinal) == true)
        {
            return;
        }

        // Example: a done list of ["kontrol"] plus "yildiz" saves ["kontrol","yildiz"]. The write
        // uses the settings loaded above, not a new load.
        Persist(() => _store.SaveSettings(settings with { FirstStepsDone = (settings.FirstStepsDone ?? Array.Empty<string>()).Append(id).ToArray() }));
        RaiseFirstSteps();
    }

    /// <summary>FirstStepsDone kabuğun tamamını ilgilendiren kök işaret: hem başlık özeti/rozetleri hem Ana sayfa'nın hızlı başlangıç kartı hemen değişsin.</summary>
    internal void RaiseFirstSteps()
    {
        // Raises every property derived from the done list and the hidden flag. A new property in
        // that group has to be added here too.
        foreach (string property in new[] { nameof(FirstStepItems), nameof(FirstStepsAllDone), nameof(FirstStepsHidden), nameof(ShowFirstSteps), nameof(ShowFirstStepsHelpItem), nameof(FirstStepsSummary) })
        {
            OnPropertyChanged(property);
        }

        // Only the home page is refreshed; other pages stay as they are.
        if (CurrentPage is HomePageViewModel home)
        {
            home.Refresh();
        }
    }

    /// <summary>
    /// Klavye kısayolları; sekme şeridi görünürken ona ait kısayollar da eklenir.
    /// </summary>
    public RelayCommand ShowShortcutsCommand => _showShortcuts ??= new RelayCommand(() => _dialogs.ShowShortcuts(
        "Klavye kısayolları",
        ShowTabStrip
            ? BehaviourTexts.Shortcuts.Concat(PluginTexts.TabShortcuts).ToArray()
            : BehaviourTexts.Shortcuts));

    /// <summary>Ayarlar'daki salt okunur kutuya yazılan kısayol listesi; listeyle aynı kaynaktan beslenir.</summary>
    public static string ShortcutsText => string.Join("\n", BehaviourTexts.Shortcuts.Select(s => s.Key + "  ·  " + s.Label));

    /// <summary>
    /// Falls back to a fixed default path text when no support service gives a folder.
    /// </summary>
    public string DataFolderText => _support?.DataFolder ?? "%LOCALAPPDATA%\\BraviVo\\Pusula";
    /// <summary>
    /// Opening is off in demo mode and when no data folder is known. The same check is the
    /// command's CanExecute.
    /// </summary>
    public bool CanOpenDataFolder => !IsDemoMode && _support?.DataFolder is not null;

    public RelayCommand OpenDataFolderCommand => _openDataFolder ??= new RelayCommand(() =>
    {
        if (!CanOpenDataFolder)
        {
            return;
        }

        bool opened;
        try
        {
            // An exception from the open call counts as a false return. The result is logged, and
            // a failure shows the folder path so the user can find it by hand.
            opened = _support!.OpenDataFolder();
        }
        catch (Exception)
        {
            opened = false;
        }

        _log.Write(opened ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "ayarlar", "Veri klasörü: " + (opened ? "açıldı" : "açılamadı") + ".");
        if (!opened)
        {
            _dialogs.Inform("Verilerin yeri", SettingsTexts.DataFolderFailed(DataFolderText));
        }
    }, () => CanOpenDataFolder);

    /// <summary>"Sorun bildir" aydınlatma metnini gösterir.</summary>
    public RelayCommand ShowReportPrivacyCommand => _showReportPrivacy ??= new RelayCommand(() =>
        _dialogs.Inform("Sorun bildirimi · aydınlatma metni", ReportTexts.Notice(SyncAvailable)));

    // --- sertifika takibi ------

    public event EventHandler<string>? CertificateNoticeRaised;

    /// <summary>
    /// The register is created on first use and cached. UseCertificateRegister replaces it
    /// directly, without going through CreateRegister.
    /// </summary>
    private ICertificateRegister Register => _registerStore ??= CreateRegister();

    public void UseCertificateRegister(ICertificateRegister register) => _registerStore = register;

    public bool CertificateRegisterIsTemporary => Register is InMemoryCertificateRegister;

    public bool CertificateRegisterNeedsComponent => Register is ComponentRequiredRegister;

    private ICertificateRegister CreateRegister()
    {
        if (IsDemoMode)
        {
            return DemoCertificates.Create(DemoAssessor.Now);
        }

        // Demo mode gets a demo register built at the demo clock. Otherwise the store is used if
        // it implements ICertificateRegister, or else an InMemoryCertificateRegister.
        return _store as ICertificateRegister ?? new InMemoryCertificateRegister();
    }

    public RegisterSettings CertificateSettings
    {
        get
        {
            // Each access reads again. A read error is logged and RegisterSettings.Default is
            // returned, so callers always get settings.
            try
            {
                return Register.LoadRegisterSettings();
            }
            catch (Exception ex)
            {
                _log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Ayarlar okunamadı: " + DiagnosticLine.Describe(ex));
                return RegisterSettings.Default;
            }
        }
    }

    public bool CertificateConsent => CertificateSettings.CurrentConsent;

    public IReadOnlyList<RegisterRecord> CertificateRecords
    {
        get
        {
            // Without consent no records are read and an empty list is returned. A read error also
            // returns an empty list.
            if (!CertificateConsent)
            {
                return Array.Empty<RegisterRecord>();
            }

            try
            {
                return Register.LoadRecords();
            }
            catch (Exception ex)
            {
                _log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Kayıtlar okunamadı: " + DiagnosticLine.Describe(ex));
                return Array.Empty<RegisterRecord>();
            }
        }
    }

    public RegisterThresholds CertificateThresholds => CertificateSettings.Thresholds;

    /// <summary>
    /// Today's date in Turkey time, from the demo clock in demo mode and from the UTC clock
    /// otherwise.
    /// </summary>
    public DateOnly CertificateToday => RegisterRules.TurkeyDate(IsDemoMode ? DemoAssessor.Now : _clock.UtcNow);

    private DateTimeOffset Now => IsDemoMode ? DemoAssessor.Now : _clock.UtcNow;

    /// <summary>
    /// Vergi numarasının anahtarlı özetini verir; anahtar yoksa özet çıkmaz.
    /// </summary>
    public string? CertificateVknHash(string vkn)
    {
        // With no hash key in settings, the result is null. With a key, the number is first
        // digested and the digest is then keyed; a null digest also gives null.
        byte[]? key = CertificateSettings.HashKeyBytes();
        string? digest = key is null ? null : RegisterHash.VknDigest(vkn);
        return digest is null ? null : RegisterHash.Keyed(key, digest);
    }

    public DateTimeOffset CertificateNow => Now;

    public bool ConfirmDiscardForm() => _dialogs.ConfirmDestructive("Kaydetmeden çıkılsın mı?", "Yazdıklarınız kaybolacak.", "Kaydetmeden çık") == DialogResultKind.Confirm;

    /// <summary>
    /// The dialog asks its own question, so that trailing sentence is removed from the message with
    /// an ordinal replace.
    /// </summary>
    public bool ConfirmNumberCheck(string message) => _dialogs.Confirm("Yine de kaydedilsin mi?", message.Replace(" Yine de kaydedilsin mi?", "", StringComparison.Ordinal), "Yine de kaydet") == DialogResultKind.Confirm;

    public bool ConfirmVknCheck() => _dialogs.Confirm("Yine de kaydedilsin mi?", "Vergi numarası doğrulanamadı (kontrol basamağı tutmuyor).", "Yine de kaydet") == DialogResultKind.Confirm;

    /// <summary>
    /// Runs the write against Register. Any exception is logged under the given label and returned
    /// as false, and the caller decides whether to show a toast.
    /// </summary>
    private bool WriteRegister(Action<ICertificateRegister> write, string what)
    {
        try
        {
            write(Register);
            return true;
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "sertifika takibi", what + " yazılamadı: " + DiagnosticLine.Describe(ex));
            return false;
        }
    }

    /// <summary>Aydınlatma metni açık düğmeden de okunabilir.</summary>
    public void ShowCertificateNotice() => _dialogs.Inform("Sertifika takibi aydınlatma metni", CertificateTexts.Notice);

    public void GrantCertificateConsent()
    {
        // Copies the current settings with consent on and the notice version set. An existing hash
        // key is kept and a new one is made only when none can be read, so digests keyed earlier
        // still match.
        RegisterSettings current = CertificateSettings;
        if (!WriteRegister(r => r.SaveRegisterSettings(current with
        {
            Consent = true,
            ConsentNotice = "1.4",
            HashKey = current.HashKeyBytes() is null ? RegisterSettings.NewHashKey() : current.HashKey,
        }), "Sertifika takibi onayı"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return;
        }

        AddEvent("certificates.consent_granted", "Sertifika takibi açıldı (aydınlatma metni sürüm 1.4).", EventKind.Certificate);
        ShowToast("Sertifika takibi açıldı. Kayıtlar yalnız bu bilgisayarda tutulur.", ToastKind.Success);
        // After consent is saved, the card evaluation for the register runs and the certificate
        // pages are refreshed.
        EvaluateCardForRegister();
        RefreshCertificatePages();
    }

    public bool WithdrawCertificateConsent()
    {
        // The record count is read before the confirmation so the warning can say how many records
        // will be lost.
        int count = CertificateRecords.Count;
        if (_dialogs.ConfirmDestructive("Sertifika takibi kapatılsın mı?", CertificateTexts.WithdrawMessage(count), "Kapat ve sil") != DialogResultKind.Confirm)
        {
            return false;
        }

        RegisterSettings current = CertificateSettings;
        // Deletes all records and replaces the settings with RegisterSettings.Default, carrying
        // over only the thresholds.
        if (!WriteRegister(r =>
        {
            r.DeleteAll();
            r.SaveRegisterSettings(RegisterSettings.Default with { Thresholds = current.Thresholds });
        }, "Sertifika defterinin silinmesi"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return false;
        }

        // Clears the auto-add proposal and undo state so no undo points at deleted records, then
        // notifies the undo command and its bound properties.
        _cardProposal = null;
        _lastAutoAdd = null;
        LastAutoAddText = null;
        UndoAutoAddCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanUndoAutoAdd));
        OnPropertyChanged(nameof(LastAutoAddText));
        AddEvent("certificates.consent_withdrawn", "Sertifika takibi kapatıldı; sertifika defteri silindi.", EventKind.Certificate);
        RefreshCertificatePages();
        // Subscribers are told after the pages have been refreshed.
        CertificateRegisterDeleted?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public event EventHandler? CertificateRegisterDeleted;

    public bool CertificateTracking
    {
        get => CertificateConsent;
        set
        {
            // Setting the same value does nothing. Turning tracking on only opens the certificates
            // page; turning it off asks to withdraw. The change notification is raised either way,
            // so a bound switch re-reads the real consent and springs back if the user cancelled.
            if (value == CertificateConsent)
            {
                return;
            }

            if (value)
            {
                Navigate("certificates");
            }
            else
            {
                WithdrawCertificateConsent();
            }

            OnPropertyChanged(nameof(CertificateTracking));
        }
    }

    public bool SaveCertificateThresholds(int urgent, int approaching, string noticeDays)
    {
        // A null from ParseDays or from Create both mean invalid input, and the toast lists the
        // allowed ranges.
        IReadOnlyList<int>? days = RegisterThresholds.ParseDays(noticeDays);
        RegisterThresholds? updated = days is null ? null : RegisterThresholds.Create(urgent, approaching, days);
        if (updated is null)
        {
            ShowToast("Eşikler kaydedilmedi: günler 1 ile 365 arasında olmalı, acil sayısı yaklaşıyor sayısından büyük olmamalı, en çok 8 uyarı günü yazılabilir.", ToastKind.Error);
            return false;
        }

        RegisterSettings current = CertificateSettings;
        // Unchanged thresholds count as saved, with no write and no event. Notice days are
        // compared in order.
        if (current.Thresholds.UrgentDays == updated.UrgentDays
            && current.Thresholds.ApproachingDays == updated.ApproachingDays
            && current.Thresholds.NoticeDays.SequenceEqual(updated.NoticeDays))
        {
            return true;
        }

        // A failed write returns false without a toast, unlike record saves.
        if (!WriteRegister(r => r.SaveRegisterSettings(current with { Thresholds = updated }), "Sertifika eşikleri"))
        {
            return false;
        }

        AddEvent("certificates.thresholds_changed", "Sertifika takibi eşikleri değiştirildi.", EventKind.Certificate);
        ShowToast("Kaydedildi.", ToastKind.Success);
        return true;
    }

    public bool SaveCertificateRecord(RegisterRecord record, bool isNew)
    {
        // Records cannot be saved without consent.
        if (!CertificateConsent)
        {
            return false;
        }

        if (!WriteRegister(r => r.SaveRecord(record), "Sertifika kaydı"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return false;
        }

        // New records log their kind and source; updates log only the kind.
        AddEvent(isNew ? "certificates.record_added" : "certificates.record_updated", isNew ? CertificateTexts.HistoryAdded(record.Kind, record.Source) : CertificateTexts.HistoryUpdated(record.Kind), EventKind.Certificate);
        ShowToast("Kaydedildi", ToastKind.Success);
        return true;
    }

    public bool DeleteCertificateRecord(RegisterRecord record)
    {
        IReadOnlyList<RegisterRecord> before = CertificateRecords;
        // The count from OlderForms over the current records goes into the confirmation text.
        int formsGone = OlderForms(record.Id, before);
        if (_dialogs.ConfirmDestructive("Kayıt silinsin mi?", CertificateTexts.DeleteMessage(record.FirmName, CertificateTexts.KindLabel(record.Kind), formsGone), "Sil") != DialogResultKind.Confirm)
        {
            return false;
        }

        int removed = 0;
        // The lambda assigns to removed, so the count from DeleteRecord is there for the history
        // entry after the write.
        if (!WriteRegister(r => removed = r.DeleteRecord(record.Id), "Sertifika kaydının silinmesi"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return false;
        }

        AddEvent("certificates.record_deleted", CertificateTexts.HistoryDeleted(record.Kind, removed), EventKind.Certificate);
        ShowToast("Kayıt silindi.", ToastKind.Success);
        return true;
    }
}
