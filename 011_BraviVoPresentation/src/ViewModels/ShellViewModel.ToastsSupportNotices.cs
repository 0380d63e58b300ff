/*
 * Handles the shell's short-lived toasts, its support and help actions, the theme and update-strip
 * settings, the one-time "what's new" display after an update, problem-report packages, sync
 * polling and the notice and tab state. Settings are read fresh through SafeLoadSettings on every
 * access and written back through Persist with a `with` copy, so unrelated fields are preserved.
 * Most external calls on _support are wrapped so that a failure becomes an Inform dialog or a
 * false result instead of an exception. Each command is created on first access and cached in its
 * backing field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The command is built once, and its can-execute re-reads _support each time it is queried.
    /// </summary>
    public RelayCommand OpenReleaseNotesPageCommand => _openReleaseNotesPage
        ??= new RelayCommand(OpenReleaseNotesPage, () => _support is not null);

    private void OpenReleaseNotesPage()
    {
        // Repeats the can-execute test because the method can still run when the command's state
        // is stale.
        if (_support is null) return;
        // On any failure the dialog shows the address as text so the user can type it in.
        try { _support.Open("https://pusula.example/indir/pusula/"); }
        catch (Exception) { _dialogs.Inform("Bütün sürüm notları", "Sayfa açılamadı. Adres: pusula.example/indir/pusula"); }
    }

    public RelayCommand CopyAboutInfoCommand => _copyAboutInfo ??= new RelayCommand(CopyAboutInfo);

    private void CopyAboutInfo()
    {
        // The success toast needs both a support object and a successful copy; otherwise the full
        // about text is shown as a toast so it can still be read. Short-circuiting keeps
        // CopyToClipboard from running when _support is null.
        if (_support is not null && CopyToClipboard(AboutInfo))
            ShowToast("Bilgiler panoya kopyalandı.", ToastKind.Success);
        else ShowToast(AboutInfo);
    }

    /// <summary>Sol liste; eşitleme açıkken "apps" satırının ardına Eşitleme satırı girer.</summary>
    public IReadOnlyList<NavGroupViewModel> NavigationGroups => _navigationGroups
        ??= WithPluginGroup(Texts.NavigationGroups.Select(g => new NavGroupViewModel(
                g.Item1,
                WithSync(g.Item2).Select(k => Navigation.Single(n => n.Key == k)).ToArray())))
            .ToArray();

    /// <summary>Uygulamalar grubu son grubun önüne girer; eklenti yoksa hiç eklenmez.</summary>
    private IEnumerable<NavGroupViewModel> WithPluginGroup(IEnumerable<NavGroupViewModel> groups)
    {
        // Copied into a list so the plugin group can be inserted by index.
        var list = groups.ToList();
        // Inserting at Count - 1 puts the group just before the last one; with three groups it
        // goes to index 2. This needs at least one group, because an empty list would give index
        // -1.
        if (PluginNavigation.Count > 0) list.Insert(list.Count - 1, new NavGroupViewModel("UYGULAMALAR", PluginNavigation));
        return list;
    }

    /// <summary>
    /// Yields every navigation pair and, when sync is on, adds a ("sync", …) pair right after the
    /// "apps" entry.
    /// </summary>
    private static IEnumerable<(string Key, string Label)> MenuItems(bool syncEnabled)
    {
        foreach (var item in Texts.Navigation) { yield return item; if (syncEnabled && item.Item1 == "apps") yield return ("sync", "Eşitleme"); }
    }

    /// <summary>
    /// Adds the "sync" key after "apps" when _syncEnabled is set. NavigationGroups resolves each
    /// key with Single, so a "sync" entry must then exist in Navigation.
    /// </summary>
    private IEnumerable<string> WithSync(IEnumerable<string> keys)
    {
        foreach (var key in keys) { yield return key; if (_syncEnabled && key == "apps") yield return "sync"; }
    }

    /// <summary>
    /// ThemeFrom reverses this mapping; any other stored name, null included, falls back to System.
    /// </summary>
    public static string ThemeName(AppTheme theme) => theme switch { AppTheme.Light => "acik", AppTheme.Dark => "koyu", _ => "sistem" };

    public static AppTheme ThemeFrom(string name) => name switch { "acik" => AppTheme.Light, "koyu" => AppTheme.Dark, _ => AppTheme.System };

    public AppTheme Theme
    {
        // Read from the store on each get, so the value always matches what is persisted.
        get => ThemeFrom(SafeLoadSettings().Theme);
        set
        {
            // Skips the write only when the value is unchanged and a theme is actually stored.
            // When nothing is stored the getter reports System, so choosing System still saves it
            // explicitly.
            if (Theme == value && SafeLoadSettings().Theme is not null) return;
            // Writes a `with` copy of freshly loaded settings, so only Theme changes.
            Persist(() => _store.SaveSettings(SafeLoadSettings() with { Theme = ThemeName(value) }));
            _log.Write(DiagnosticLevel.Info, "ayarlar", "Görünüm: " + SettingsTexts.ThemeLabel(value));
            OnPropertyChanged(nameof(Theme));
        }
    }

    /// <summary>Son bildirimin metni.</summary>
    public string? Toast => Toasts.Count > 0 ? Toasts[^1].Text : null;

    /// <summary>
    /// Toast, HasToast and LatestToast all derive from the end of Toasts, and RaiseToasts notifies
    /// all three together.
    /// </summary>
    public bool HasToast => Toasts.Count > 0;

    /// <summary>Son bildirim.</summary>
    public ToastItem? LatestToast => Toasts.Count > 0 ? Toasts[^1] : null;

    /// <summary>
    /// Logs the shown text itself and attaches no action.
    /// </summary>
    public void ShowToast(string message, ToastKind kind = ToastKind.Info) => ShowToast(message, kind, message, null, null);

    /// <summary>Aynı ileti üst üste binmez; en fazla üç bildirim durur, hatalar en son düşer; günlüğe de yazılır.</summary>
    public void ShowToast(string message, ToastKind kind, string logText, string? actionLabel, ICommand? action)
    {
        // Errors and warnings are logged at Error level, everything else at Info.
        _log.Write(kind is ToastKind.Error or ToastKind.Warning ? DiagnosticLevel.Error : DiagnosticLevel.Info, "bildirim", logText);
        // Any older toast with the same text is removed first, so a repeated message moves to the
        // end. ToArray takes a snapshot so the collection is not changed while it is being
        // enumerated.
        foreach (var older in Toasts.Where(t => t.Text == message).ToArray()) Toasts.Remove(older);
        // Declared before it is assigned so the command lambdas can capture the variable. The `!`
        // holds because those commands run only after the item exists.
        ToastItem? toast = null;
        toast = new ToastItem(message, kind, new RelayCommand(() => DismissToast(toast!)))
        {
            // The action command dismisses the toast before running the caller's action.
            ShownAt = _clock.UtcNow,
            ActionLabel = actionLabel,
            ActionCommand = action is null ? null : new RelayCommand(() => { DismissToast(toast!); action.Execute(null); })
        };
        // After adding, the oldest non-error toast is evicted until the count is at most
        // MaxToasts; the oldest error goes only when every toast is an error. If MaxToasts were 3,
        // [error A, info B, info C] plus info D gives [A, C, D]. With [E1, E2, E3], a new info
        // toast is itself the first non-error and is removed at once.
        Toasts.Add(toast);
        while (Toasts.Count > MaxToasts) Toasts.Remove(Toasts.FirstOrDefault(t => !t.IsError) ?? Toasts[0]);
        RaiseToasts();
    }

    /// <summary>
    /// Raises change notifications only when the toast was actually present, so a second dismiss
    /// does nothing.
    /// </summary>
    public void DismissToast(ToastItem toast) { if (Toasts.Remove(toast)) RaiseToasts(); }

    private void RaiseToasts() { OnPropertyChanged(nameof(Toast)); OnPropertyChanged(nameof(HasToast)); OnPropertyChanged(nameof(LatestToast)); }

    /// <summary>
    /// The put-off flag matches one version exactly, so an offer with a different Version brings
    /// the strip back.
    /// </summary>
    public bool IsUpdatePutOff => AvailableUpdate is { } offer && SafeLoadSettings().UpdateCardCollapsedFor == offer.Version;

    /// <summary>Şerit; Güncelleme sekmesindeyken gizlenir.</summary>
    public bool ShowUpdateStrip => CanUpdate && !IsUpdateTabOpen
        && UpdateBox.ShowsOnStrip(UpdateStateName, UpdateErrorType)
        && (UpdateStateName != "yeni" || !IsUpdatePutOff);

    /// <summary>
    /// The update tab counts as open only when the current page is a settings page with IsUpdateTab
    /// set.
    /// </summary>
    public bool IsUpdateTabOpen => CurrentPage is SettingsPageViewModel { IsUpdateTab: true };

    /// <summary>
    /// False when there is no strip box.
    /// </summary>
    public bool UpdateStripIsError => StripUpdateBox?.IsError ?? false;

    /// <summary>Güncelleme şeridini bu sürüm için erteler.</summary>
    public RelayCommand PutOffUpdateCommand => _putOffUpdate ??= new RelayCommand(PutOffUpdate, () => AvailableUpdate is not null);

    private void PutOffUpdate()
    {
        // Re-checks the offer because the can-execute state may be stale.
        if (AvailableUpdate is not { } offer) return;
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { UpdateCardCollapsedFor = offer.Version }));
        _log.Write(DiagnosticLevel.Info, "güncelleme", "Güncelleme şeridi ertelendi (" + offer.Version + "); Ayarlar › Güncelleme'de duruyor.");
        // Recomputes the update-related properties so the strip hides right away.
        RaiseUpdateState();
    }

    /// <summary>Güncellemeden sonra bir kez ve yalnız daha önce kullanan kişiye gösterilir.</summary>
    private void NoteVersionChange(UpdateOutcome? outcome)
    {
        // Notes are shown only in two cases. "jumped" means this run applied the update or a
        // stored older version was found. "existing" means no last-seen version is stored but
        // consent, startup or favourites are set, which marks an earlier user.
        var st = SafeLoadSettings();
        var previous = st.LastSeenVersion;
        var jumped = outcome is { Code: "UPDATE_APPLIED", Version: "1.4.0" } || (previous is not null && previous != "1.4.0" && IsOlder(previous, "1.4.0"));
        var existing = previous is null && (st.UpdateConsent is not null || st.StartWithWindows is not null || (st.Favorites?.Count > 0));
        // The current version is recorded before the early return, so the notes appear at most
        // once per version.
        if (previous != "1.4.0") Persist(() => _store.SaveSettings(SafeLoadSettings() with { LastSeenVersion = "1.4.0" }));
        if (!jumped && !existing) return;
        // Lists changes since the stored version only when it is older; otherwise it lists from
        // null. With "1.2.0" stored, the notes start after 1.2.0; with nothing stored but two
        // favourites, the starting point is null.
        var notes = ReleaseNotes.Since(previous is not null && IsOlder(previous, "1.4.0") ? previous : null,
            "1.4.0", "05.11.2026", null, null);
        // Nothing is queued when no notes apply.
        if (notes.IsEmpty) return;
        _whatsNewPending = ("1.4.0", notes);
        ShowPendingWhatsNew();
    }

    /// <summary>
    /// A version that fails to parse counts as not older, so malformed stored text never triggers
    /// the notes.
    /// </summary>
    private static bool IsOlder(string version, string than)
    { try { return NumericVersionComparer.Compare(version, than) < 0; } catch (FormatException) { return false; } }

    /// <summary>Mutabakat bekliyorsa önce o sorulur; kabul edilmezse notlar bekler.</summary>
    public void ShowPendingWhatsNew()
    {
        // While the window is visible, pending terms are asked first, and a refusal leaves the
        // notes queued. While it is hidden, the terms step is skipped and the notes stay pending
        // for a later call.
        if (IsWindowOnScreen && !EnsureTermsAccepted()) return;
        if (_whatsNewPending is not { } pending || !IsWindowOnScreen) return;
        // Cleared before showing so the same notes cannot open twice.
        _whatsNewPending = null;
        _log.Write(DiagnosticLevel.Info, "güncelleme", $"“Bu sürümde neler var” gösterildi ({pending.Version}, {pending.Notes.Sections.Count} sürüm).");
        _dialogs.ShowReleaseNotes("Bu sürümde neler var", UpdateTexts.WhatsNewLead(pending.Version), pending.Notes);
    }

    public void ClearHistory()
    {
        // In demo mode the text covers only the session's events; otherwise it is built from the
        // stored retention days.
        var sub = IsDemoMode ? "Bu demo oturumundaki olaylar silinir." : SettingsTexts.ClearHistoryMessage(SafeLoadSettings().RetentionDays);
        var title = IsDemoMode ? "Demo geçmişi silinsin mi?" : "Geçmiş silinsin mi?";
        // Any result other than Confirm cancels without deleting.
        if (_dialogs.ConfirmDestructive(title, sub, "Hepsini sil") != DialogResultKind.Confirm) return;
        ClearEvents();
        ShowToast("Geçmiş silindi.", ToastKind.Success);
    }

    public int RetentionDays => SafeLoadSettings().RetentionDays;

    public void OpenSettings(string tab)
    {
        // ConfirmLeave can veto the switch, leaving the current page in place.
        if (!ConfirmLeave()) return;
        _log.Write(DiagnosticLevel.Info, "gezinme", "Sayfa: settings (" + tab + ")");
        CurrentPage = new SettingsPageViewModel(this, tab);
        UpdateNavigation();
    }

    public bool CanContactSupport => _support is not null;

    public string SupportEmail => "destek@pusula.example";

    public string SupportPhone => "0 (555) 000 00 00";

    public string SupportHours => "Hafta içi 09.00–18.00";

    public RelayCommand EmailSupportCommand => _emailSupport ??= new RelayCommand(EmailSupport, () => CanContactSupport);

    public RelayCommand PhoneSupportCommand => _phoneSupport ??= new RelayCommand(PhoneSupport, () => CanContactSupport);

    public RelayCommand WhatsAppSupportCommand => _whatsAppSupport ??= new RelayCommand(WhatsAppSupport, () => CanContactSupport);

    private void EmailSupport()
    {
        if (_support is null) return;
        // The address is copied before the mail client opens, so both the toast and the failure
        // dialog can say whether the copy worked.
        var copied = CopyToClipboard("destek@pusula.example");
        try
        {
            _support.Open(SupportContact.EmailUri("1.4.0"));
            ShowToast(SupportTexts.EmailOpened(copied));
        }
        catch (Exception) { _dialogs.Inform("Destek", SupportTexts.EmailFailed(copied)); }
    }

    private void PhoneSupport()
    {
        if (_support is null) return;
        // The toast text depends on whether the phone number reached the clipboard.
        ShowToast(SupportTexts.PhoneShown(CopyToClipboard("0 (555) 000 00 00")));
    }

    private void WhatsAppSupport()
    {
        if (_support is null) return;
        try
        {
            _support.Open(SupportContact.WhatsAppUri("1.4.0"));
            ShowToast("WhatsApp açılıyor. Hazır mesajı okuyup siz gönderin.");
        }
        catch (Exception) { _dialogs.Inform("Destek", SupportTexts.WhatsAppFailed); }
    }

    /// <summary>
    /// Every exception becomes false. Callers check _support for null first, since this method
    /// dereferences it directly.
    /// </summary>
    private bool CopyToClipboard(string text) { try { return _support.Copy(text); } catch (Exception) { return false; } }

    /// <summary>
    /// Reporting is disabled in demo mode.
    /// </summary>
    public bool CanReportProblem => _support is not null && !IsDemoMode;

    public bool CanOpenGuide => _support is not null;

    public RelayCommand OpenGuideCommand => _openGuide ??= new RelayCommand(OpenGuide, () => CanOpenGuide);

    private void OpenGuide()
    {
        if (!CanOpenGuide) return;
        // The local guide is used only when one exists and the app is not in demo mode. If opening
        // it returns false, a dialog appears and there is no fallback to the online guide.
        if (_support.HasGuide && !IsDemoMode)
        {
            if (_support.OpenGuide())
            {
                ShowToast("Kullanım kılavuzu tarayıcınızda açılıyor.");
                MarkFirstStepDone("kilavuz");
                return;
            }
            _dialogs.Inform("Kullanım kılavuzu", "Kılavuz açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: GUIDE_OPEN_FAILED)");
            return;
        }
        try
        {
            _support.Open("https://pusula.example/kilavuz/pusula/");
            ShowToast("Kullanım kılavuzu pusula.example'da, tarayıcınızda açılıyor.");
            MarkFirstStepDone("kilavuz");
        }
        catch (Exception) { _dialogs.Inform("Kullanım kılavuzu", "Kılavuz açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: GUIDE_OPEN_FAILED)"); }
    }

    public bool IsSupportPanelOpen
    {
        get => _isSupportPanelOpen;
        // Logs only on a real change to open, since SetProperty returns true only when the value
        // changes.
        set { if (SetProperty(ref _isSupportPanelOpen, value) && value) _log.Write(DiagnosticLevel.Info, "destek", "BraviVo destek paneli açıldı."); }
    }

    public RelayCommand ToggleSupportPanelCommand => _toggleSupportPanel ??= new RelayCommand(() => IsSupportPanelOpen = !IsSupportPanelOpen);

    public RelayCommand ReportProblemCommand => _reportProblem ??= new RelayCommand(
        () => ReportProblem(null), () => CanReportProblem);

    /// <summary>Bildirim paketi hazırlanır, klasörde gösterilir; dosyayı kişi kendisi gönderir.</summary>
    public void ReportProblem(ProblemTrigger? trigger, bool automatic = false)
    {
        if (!CanReportProblem) return;
        var now = _clock.UtcNow;
        var code = ProblemReport.NewCode(now);
        // The log is read only when the logger also exposes its folder; a read failure yields "",
        // which later turns off the log attachment.
        var logText = _log is IDiagnosticLogFolder folder ? SafeReadLog(folder) : "";
        // Each portal assessment is reduced to its id, a state code and its code for the package.
        var portals = AssessAll().Select(x => (x.Item1.Id, StateCode(x.Item2.State), x.Item2.Code)).ToArray();
        var package = SupportPackage.BuildJson(new SupportPackage.Input("1.4.0", IsDemoMode, now, Snapshot, portals, Events.ToArray(), StoreStatus));
        var answer = _dialogs.ReportProblem(new ProblemReportRequest(trigger, code, logText, package, automatic, SyncAvailable));
        // A null answer means the dialog was cancelled, and nothing is saved.
        if (answer is null) return;
        // The description is redacted before it goes into the file, the email body or the message
        // text.
        var description = ProblemReport.RedactDescription(answer.Description);
        var includeLog = answer.IncludeLog && logText.Length > 0;
        var fileName = ProblemReport.FileName(code);
        string path;
        try
        {
            var zip = ProblemReport.BuildZip(
                ProblemReport.DescriptionFile(code, now, "1.4.0", trigger, description, answer.Screenshot is not null, includeLog),
                answer.Screenshot, includeLog ? logText : null, package);
            // If building or saving the archive fails, the user gets a dialog and the method stops
            // before any channel opens.
            path = _support.SaveReport(fileName, zip);
        }
        catch (Exception)
        {
            _dialogs.Inform("Sorun bildir", "Bildirim dosyası hazırlanamadı. Hiçbir şey gönderilmedi. (Kod: REPORT_SAVE_FAILED)");
            return;
        }
        // The copy result only changes the wording of the final dialog.
        var copied = SafeCopyFile(path);
        _support.RevealFile(path);
        var byEmail = answer.Channel == ReportChannel.Email;
        var channelName = byEmail ? "e-posta" : "WhatsApp";
        try
        {
            // Opening the channel is attempted only after the file is on disk. Both the failure
            // and success paths record the same event code, differing in text and dialog.
            _support.Open(byEmail
                ? SupportContact.ReportEmailUri("1.4.0", code, ProblemReport.EmailBody(code, trigger, description))
                : SupportContact.ReportWhatsAppUri("1.4.0", code, ProblemReport.WhatsAppText("1.4.0", code, trigger, description)));
        }
        catch (Exception)
        {
            AddEvent("support.report_prepared", $"Sorun bildirimi {code} hazırlandı; {channelName} açılamadı, dosya klasörde.", EventKind.Settings);
            _dialogs.Inform("Sorun bildir", ReportTexts.ChannelFailed(answer.Channel, fileName));
            return;
        }
        AddEvent("support.report_prepared", $"Sorun bildirimi {code} hazırlandı ({channelName}); dosyayı kişi kendisi gönderir.", EventKind.Settings);
        _dialogs.Inform("Sorun bildir", ReportTexts.Prepared(answer.Channel, fileName, copied));
    }

    public ProblemTrigger? DetectProblem()
    {
        // No detection runs in demo mode or during an install.
        if (IsDemoMode || IsInstalling) return null;
        if (ScanPhase == ScanPhase.Failed) return new ProblemTrigger(_scanErrorCode ?? "SCAN_FAILED", "Bilgisayar kontrol edilemedi.");
        // The checks below need a completed scan, a snapshot and at least one reader whose card
        // presence is OK.
        if (ScanPhase != ScanPhase.Completed || Snapshot is not { } snapshot
            || !snapshot.Pcsc.Readers.Any(r => r.CardPresence == CheckState.OK)) return null;
        // A non-null verified-kinds result means the card was recognised, so there is nothing to
        // report.
        if (VerifiedKinds(snapshot.Certificates) is not null) return null;
        // A hardware-bound certificate is present but its type could not be confirmed.
        if (snapshot.Certificates?.Candidates.Any(c => c.Evidence is { Present: true, HardwareBound: true }) == true)
            return new ProblemTrigger("CERT_KIND_UNVERIFIED", "Karttaki sertifikanın türü doğrulanamadı.");
        // A pending driver offer suppresses the generic card-not-read trigger.
        if (CardDriverOffer is not null) return null;
        return new ProblemTrigger("CARD_NOT_READ", "Takılı kart okunamadı; e-imza ya da mali mühür tanınmadı.");
    }

    private void OfferProblemReport()
    {
        // Offered only when reporting is allowed, the window is on screen and a problem is
        // detected.
        if (!CanReportProblem || !IsWindowOnScreen || DetectProblem() is not { } trigger) return;
        // The key combines device generation and trigger code. HashSet.Add returns false for a
        // repeat, so each problem is offered once per device generation.
        if (!_offeredProblems.Add($"{_deviceGeneration}:{trigger.Code}")) return;
        _log.Write(DiagnosticLevel.Info, "destek", $"Sorun bildirimi kendiliğinden açıldı: {trigger.Code}.");
        ReportProblem(trigger, automatic: true);
    }

    private static string SafeReadLog(IDiagnosticLogFolder folder) { try { return folder.ReadRecent(ProblemReport.LogWindow); } catch (Exception) { return ""; } }

    private bool SafeCopyFile(string path) { try { return _support.CopyFile(path); } catch (Exception) { return false; } }

    public SyncCoordinator? Sync { get; }

    public bool SyncAvailable => Sync is not null;

    public event EventHandler<Guid>? SyncFailureRequested;

    public bool TakeSyncScheduleRepaired()
    {
        // Read-and-clear: only the first caller after a repair sees true.
        var repaired = _syncScheduleRepaired;
        _syncScheduleRepaired = false;
        return repaired;
    }

    public void RunSyncStartup()
    {
        if (Sync is not { } sync) return;
        _syncScheduleRepaired = sync.ReconcileSchedules().Repaired;
        // If the sync page is open the flag is consumed for its banner; otherwise it stays set for
        // a later TakeSyncScheduleRepaired call.
        if (CurrentPage is SyncPageViewModel syncPage && TakeSyncScheduleRepaired()) syncPage.ShowBanner("Zamanlama kaydı onarıldı.", false);
    }

    public event EventHandler? SyncTrayChanged;

    public void PollSync()
    {
        if (Sync is not { } sync) return;
        // Only notices with history text are written to the event list, but every notice is
        // raised.
        foreach (var notice in sync.Poll())
        {
            if (notice.HistoryText.Length > 0) AddEvent("sync.run_finished", notice.HistoryText, EventKind.Sync);
            SyncNoticeRaised?.Invoke(this, notice);
        }
        // A handed-off failure raises SyncFailureRequested with its id, which can lead to
        // OpenSyncFailure.
        if (sync.TakeFailureHandoff() is { } failed) SyncFailureRequested?.Invoke(this, failed);
        if (CurrentPage is SyncPageViewModel syncPage) syncPage.Refresh();
        // The tray event is raised on every poll, whether or not anything changed.
        SyncTrayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null when sync is not available.
    /// </summary>
    public (string Glyph, string Tone)? SyncTray() => Sync?.TrayState();

    public event EventHandler<SyncNotice>? SyncNoticeRaised;

    public void OpenSyncFailure(Guid taskId)
    {
        if (Sync is null) return;
        NavigateCore("sync");
        (CurrentPage as SyncPageViewModel)?.ShowFailure(taskId);
    }

    /// <summary>
    /// The destructive flag chooses the confirmation style; only Confirm counts as yes.
    /// </summary>
    public bool ConfirmSyncRemove(string title, string message, string confirmText, bool destructive = true)
        => (destructive ? _dialogs.ConfirmDestructive(title, message, confirmText) : _dialogs.Confirm(title, message, confirmText)) == DialogResultKind.Confirm;

    public bool PluginRouteRequest(string id, string menuId)
    {
        // An id without a tab cannot be routed.
        var tab = TabFor(id); if (tab is null) return false;
        PluginMenuItem? it;
        // IO and permission errors give false, other exceptions propagate, and a missing plugin
        // host or entry also ends in false.
        try { it = _plugins?.Manager.Store.Installed(id)?.Manifest.Entries.Menu.FirstOrDefault(m => m.Id == menuId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        if (it is null) return false;
        tab.Page.RequestRoute(it);
        return true;
    }

    // ---- Bildirim merkezi ----

    public int NoticeCount => (int)Math.Min(Notices.Sum(n => (long)n.Count), int.MaxValue);

    /// <summary>
    /// NoticeCount sums the counts as long and clamps to int.MaxValue. The text caps at "99+" and
    /// uses the invariant culture so digits do not depend on the user's locale.
    /// </summary>
    public string NoticeCountText => NoticeCount > 99 ? "99+" : NoticeCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool HasNotices => Notices.Count > 0;

    /// <summary>
    /// When there are notices the name includes the count; otherwise it is the plain label.
    /// </summary>
    public string BellName => HasNotices ? PluginTexts.BellCount(NoticeCount) : "Bildirimler";

    public ICommand ToggleNoticesCommand => _toggleNotices ??= new RelayCommand(() => IsNotificationPaneOpen = !IsNotificationPaneOpen);

    public ICommand ClearNoticesCommand => _clearNotices ??= new RelayCommand(ClearNotices);

    /// <summary>
    /// A parameter that is not an AppNotice is ignored.
    /// </summary>
    public ICommand OpenNoticeCommand => _openNotice ??= new RelayCommand(p => { if (p is AppNotice n) OpenNotice(n); });

    public bool ShowTabStrip => PluginsAvailable;

    public AppTabViewModel ActiveTab => _activeTab;

    /// <summary>
    /// These read _activeTab directly, so AddPusulaTab or another assignment must run before they
    /// are bound.
    /// </summary>
    public AppTabStatus ActiveTabStatus => _activeTab.Status;

    public bool IsPusulaTabActive => _activeTab.IsPusula;

    public bool IsAppTabActive => !IsPusulaTabActive;

    /// <summary>
    /// Adds the tab and makes it active in one step.
    /// </summary>
    private void AddPusulaTab() => Tabs.Add(_activeTab = new AppTabViewModel(this));

    public bool IsWindowActive
    {
        get => _isWindowActive;
        // Foreground handling runs only when the value actually changes.
        set { if (SetProperty(ref _isWindowActive, value)) OnForegroundChanged(); }
    }

    public bool IsNotificationPaneOpen
    {
        get => _isNotificationPaneOpen;
        // Only the invoice templates page is told when the notification pane opens or closes.
        set { if (SetProperty(ref _isNotificationPaneOpen, value)) (CurrentPage as InvoiceTemplatesPageViewModel)?.NotificationPaneChanged(); }
    }

    /// <summary>
    /// A plugin counts as foreground only when the active non-Pusula tab runs that plugin id and
    /// the window is both active and on screen.
    /// </summary>
    public bool IsPluginForeground(string id) => ActiveTab is { IsPusula: false, Page: { IsRunning: true } page } && page.PluginId == id && IsWindowActive && IsWindowOnScreen;
}
