/*
 * Runs the shell's self-update flow and the shared helpers the shell needs. Consent, startup,
 * periodic and manual triggers all lead to CheckForUpdatesAsync. That check records the last-check
 * time and either stores an offer or calls Fail. InstallUpdateAsync then downloads the stored
 * offer, applies it and asks the host to shut down. The remaining members cover safe settings and
 * event storage, the history list, certificate choices, navigation guarded by ConfirmLeave, and
 * refreshes after a device change. Settings reads and writes go through SafeLoadSettings and
 * Persist, so a store failure is logged and flagged rather than thrown.
 */
using BraviVo.Core;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public string CheckUpdatesLabel => UpdatePhase == UpdatePhase.Checking ? "Denetleniyor…" : "Güncellemeleri denetle";

    private void SetUpdateConsent(bool granted)
    {
        // A call that repeats the consent already stored for PluginsAvailable does nothing, so it
        // saves nothing, logs no event and starts no check.
        if (!CanUpdate || SafeLoadSettings().CurrentUpdateConsentFor(PluginsAvailable) == granted) return;
        // A fresh settings copy is loaded just before writing, so the `with` expression changes
        // only the consent fields and keeps whatever else is stored.
        Persist(() => _store.SaveSettings(SafeLoadSettings() with
        {
            UpdateConsent = granted,
            UpdateConsentSource = "updates.example",
            UpdateConsentNotice = UpdateTexts.NoticeVersionFor(PluginsAvailable),
        }));
        AddEvent(granted ? "update.consent_granted" : "update.consent_declined",
            granted
                ? $"Otomatik güncelleme denetimine izin verildi (bravivo.tr, aydınlatma metni {UpdateTexts.NoticeVersionLineFor(PluginsAvailable).ToLowerInvariant()})."
                : "Otomatik güncelleme denetimi kapalı.",
            EventKind.Update);
        RaiseUpdateState();
        RaiseFirstSteps();
        // Granting consent starts a check at once, but only from Idle or Failed, so a check or
        // download already under way is never restarted.
        if (granted && UpdatePhase is UpdatePhase.Idle or UpdatePhase.Failed) CheckForUpdatesCommand.Execute(null);
    }

    public void RunStartupUpdateTasks()
    {
        if (!CanUpdate) return;
        // The updater's last outcome is read once per start. An exception counts as having no
        // outcome, so startup goes on.
        UpdateOutcome outcome;
        try { outcome = _updater.TakeLastOutcome(); }
        catch { outcome = null; }
        var failed = false;
        if (outcome is not null)
        {
            AddEvent(outcome.Code == "UPDATE_APPLIED" ? "update.applied" : "update.failed", UpdateTexts.OutcomeText(outcome), EventKind.Update);
            // The outcome counts as a failure unless its code is UPDATE_APPLIED and its version
            // matches the fixed version string. A failure is logged, shown through Fail and stops
            // this start's automatic check.
            if (outcome.Code != "UPDATE_APPLIED" || outcome.Version != "1.4.0")
            {
                _log.Write(DiagnosticLevel.Error, "güncelleme", $"Güncelleyicinin raporu: {outcome.Code} ({outcome.Version}).");
                Fail("outcome", outcome.Code);
                failed = true;
            }
        }
        // The automatic check runs only when consent is explicitly true for the current
        // PluginsAvailable value. A null or false consent skips it.
        if (!failed && SafeLoadSettings().CurrentUpdateConsentFor(PluginsAvailable) == true) CheckForUpdatesCommand.Execute(null);
        // Runs even when outcome is null, so a start with no updater report still reaches the
        // version-change step.
        NoteVersionChange(outcome);
    }

    /// <summary>
    /// Açıkken uygulama hiç kapatılmadığında günde bir denetim.
    /// </summary>
    public bool RunPeriodicUpdateCheck()
    {
        if (!CanUpdate) return false;
        var settings = SafeLoadSettings();
        if (settings is null || settings.CurrentUpdateConsentFor(PluginsAvailable) != true) return false;
        var last = settings.UpdateLastCheck;
        // A null UpdateLastCheck means no check has been recorded, so it passes. Otherwise the
        // call returns false until UpdateTexts.PeriodicCheck has elapsed since the stored time.
        if (last is not null && _clock.UtcNow - last.Value < UpdateTexts.PeriodicCheck) return false;
        // A running check, download or apply is left alone, so the timer can never start a second
        // update flow.
        if (UpdatePhase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Starting) return false;
        if (!CheckForUpdatesCommand.CanExecute(null)) return false;
        CheckForUpdatesCommand.Execute(null);
        return true;
    }

    private async Task CheckForUpdatesAsync()
    {
        if (!CanUpdate) return;
        // Clearing the previous code first means no stale result shows while the phase is
        // Checking.
        _updateCode = null;
        UpdatePhase = UpdatePhase.Checking;
        UpdateCheckResult result;
        // Any exception from the updater becomes an UPDATE_FAILED result with no offer, so the
        // failure branch below handles it.
        try { result = await _updater.CheckAsync(CancellationToken.None); }
        catch { result = new UpdateCheckResult("UPDATE_FAILED", null); }
        // The check time is saved whatever the result. After a failed check,
        // RunPeriodicUpdateCheck therefore still waits a full interval.
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { UpdateLastCheck = _clock.UtcNow }));
        _updateCode = result.Code;
        // The property pattern requires both the UPDATE_AVAILABLE code and a non-null offer. An
        // available code without an offer falls through to the failure branch.
        if (result is { Code: "UPDATE_AVAILABLE", Offer: { } offer })
        {
            // Yeni bulunan güncelleme, katlanmış kartı yeniden gösterir.
            if (SafeLoadSettings().UpdateCardCollapsedFor is not null) Persist(() => _store.SaveSettings(SafeLoadSettings() with { UpdateCardCollapsedFor = null }));
            // Başka bir sürüm bulununca açıklama yeniden katlanır.
            if (AvailableUpdate?.Version != offer.Version) _updateNotesExpanded = false;
            AvailableUpdate = offer;
            UpdatePhase = UpdatePhase.Available;
            AddEvent("update.available", $"Yeni sürüm yayımlandı: {offer.Version}. Kurulum onayınızı bekliyor.", EventKind.Update);
        }
        else if (result.Code == "UP_TO_DATE")
        {
            AvailableUpdate = null;
            UpdatePhase = UpdatePhase.UpToDate;
            AddEvent("update.checked", UpdateTexts.CheckedEvent(result.Code), EventKind.Update);
        }
        else if (result.Code == "UPDATE_NOT_PUBLISHED")
        {
            AvailableUpdate = null;
            Fail("check", result.Code);
        }
        else
        {
            AvailableUpdate = null;
            Fail("check", result.Code);
        }
    }

    private async Task InstallUpdateAsync()
    {
        // Nothing happens without a stored offer. The offer is captured in a local, so later
        // changes to AvailableUpdate don't affect this install.
        if (!CanUpdate || AvailableUpdate is not { } offer) return;
        if (AppsBusy)
        {
            _dialogs.Inform("Güncelleme", "Bir uygulama kurulumu veya kaldırması sürerken Pusula güncellemesi başlatılmaz; o bitince yeniden deneyin.");
            return;
        }
        if (IsScanning)
        {
            _dialogs.Inform("Güncelleme", "Bilgisayar kontrolü sürerken güncelleme başlatılmaz; kontrol bitince yeniden deneyin.");
            return;
        }
        if (_dialogs.Confirm(
                SharedScreenTexts.InstallConfirmTitle("Calvavia Pusula", offer.Version),
                "Önce verilerinizin yedeği alınır, sonra program kapanıp yeni sürümle açılır. Açık formlarınızı kaydedin.",
                "Şimdi güncelle") != DialogResultKind.Confirm)
            return;
        // The downloaded-bytes counter is reset before the phase switches, so the progress box
        // starts from zero.
        _updateDownloaded = 0;
        using (var cancel = new CancellationTokenSource())
        {
            // The source is kept in a field while the download runs, so other members can request
            // cancellation. The finally clears the field before `using` disposes the source.
            _installCancel = cancel;
            UpdatePhase = UpdatePhase.Downloading;
            // Progress<double> runs its handler through the captured synchronization context, so
            // reports can arrive after the phase has left Downloading. Those late reports are
            // ignored.
            var progress = new Progress<double>(value =>
            {
                if (UpdatePhase != UpdatePhase.Downloading) return;
                // The fraction is clamped to 0–1 and scaled by the offer size. For example, 0.5 of
                // a 10,000,000-byte offer gives 5,000,000. An unknown size always shows 0.
                _updateDownloaded = (long)(Math.Clamp(value, 0, 1) * (offer.Size ?? 0));
                RaiseUpdateBoxes();
            });
            UpdateStageResult staged;
            try { staged = await _updater.PrepareAsync(offer, progress, cancel.Token); }
            // Yalnız kendi iptalimiz vazgeçme sayılır; başka iptaller hata olarak işlenir.
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { staged = new UpdateStageResult("UPDATE_CANCELLED", null, null, null); }
            catch (Exception) { staged = new UpdateStageResult("UPDATE_FAILED", null, null, null); }
            finally { _installCancel = null; }
            // A result is treated as cancellation if the code says so, or if our token was
            // cancelled and the result isn't UPDATE_READY. A download that was fully verified just
            // as the user cancelled is still applied. The phase returns to Available so the offer
            // can be installed later.
            if (staged.Code == "UPDATE_CANCELLED" || cancel.IsCancellationRequested && staged.Code != "UPDATE_READY")
            {
                _updateDownloaded = null;
                _log.Write(DiagnosticLevel.Info, "güncelleme", $"{offer.Version} indirmesi kişinin “Vazgeç” seçimiyle durdu.");
                AddEvent("update.download_cancelled", $"{offer.Version} indirmesi durduruldu; kurulu sürüm değişmedi.", EventKind.Update);
                UpdatePhase = UpdatePhase.Available;
                return;
            }
            // The stage stays "download" unless preparation succeeds. Fail uses the stage to pick
            // the error type and text, so apply errors are reported separately from download
            // errors.
            var stage = "download";
            var code = staged.Code;
            if (code == "UPDATE_READY")
            {
                AddEvent("update.verified", $"{offer.Version} indirildi; imza ve dosya özetleri doğrulandı.", EventKind.Update);
                stage = "apply";
                // An exception from Apply becomes UPDATE_APPLY_FAILED, so it reaches Fail under
                // the "apply" stage.
                try { code = _updater.Apply(staged); }
                catch { code = "UPDATE_APPLY_FAILED"; }
            }
            _updateCode = code;
            _updateDownloaded = null;
            if (code == "UPDATE_APPLY_STARTED")
            {
                UpdatePhase = UpdatePhase.Starting;
                AddEvent("update.apply_started", $"{offer.Version} uygulanıyor; uygulama yeni sürümle yeniden açılacak.", EventKind.Update);
                // Only a successful apply start raises ShutdownRequested, so the host can close
                // the app for the new version.
                ShutdownRequested?.Invoke(this, EventArgs.Empty);
            }
            else Fail(stage, code);
        }
    }

    /// <summary>
    /// Puts the update area into Failed. It stores the code, error type and text for the bound
    /// properties, and logs and records an event. The event is update.check_failed for the "check"
    /// stage and update.failed for any other stage. A null code appears as UPDATE_FAILED in the
    /// event text.
    /// </summary>
    private void Fail(string stage, string code)
    {
        _updateCode = code;
        _updateErrorType = UpdateTexts.ErrorType(stage, code);
        _updateErrorText = UpdateTexts.ErrorText(stage, code);
        _log.Write(DiagnosticLevel.Error, "güncelleme", $"{stage}: {UpdateTexts.Error(code)}");
        // The error type chosen for this stage and code is used as a key into
        // SharedScreenTexts.Errors. Item1 of that entry is the short headline.
        var headline = SharedScreenTexts.Errors[_updateErrorType].Item1;
        AddEvent(stage == "check" ? "update.check_failed" : "update.failed", $"{headline} (kod: {code ?? "UPDATE_FAILED"}).", EventKind.Update);
        UpdatePhase = UpdatePhase.Failed;
    }

    /// <summary>
    /// Raises change notifications for every update-related property and refreshes every update
    /// command's CanExecute, so a single call brings all bindings in line after a change to update
    /// state.
    /// </summary>
    private void RaiseUpdateState()
    {
        foreach (var name in (string[])[nameof(UpdatePhase), nameof(ShowUpdateConsent), nameof(ShowUpdateConsentLead), nameof(ShowUpdateAvailable), nameof(UpdateStatusText), nameof(AutoCheckUpdates), nameof(InstallUpdateLabel), nameof(AvailableUpdate), nameof(IsUpdatePutOff), nameof(UpdateStateName), nameof(UpdateErrorType), nameof(UpdateLastCheckText), nameof(CheckUpdatesLabel), nameof(UpdateInstalledText)])
            OnPropertyChanged(name);
        RaiseUpdateBoxes();
        CheckForUpdatesCommand.RaiseCanExecuteChanged();
        InstallUpdateCommand.RaiseCanExecuteChanged();
        PutOffUpdateCommand.RaiseCanExecuteChanged();
        CancelUpdateCommand.RaiseCanExecuteChanged();
        RetryUpdateCommand.RaiseCanExecuteChanged();
    }

    public void RaiseUpdateBoxes()
    {
        OnPropertyChanged(nameof(SettingsUpdateBox));
        OnPropertyChanged(nameof(ShowUpdateStrip));
        OnPropertyChanged(nameof(StripUpdateBox));
        OnPropertyChanged(nameof(UpdateStripIsError));
    }

    /// <summary>
    /// A local write failure overrides the store's own status, so StorageNote then says new events
    /// stay only in this session.
    /// </summary>
    public string StoreStatus => _storeWriteFailed ? "store.write_failed" : _store.Status;

    /// <summary>
    /// In demo mode this always returns the demo note. Otherwise the text follows StoreStatus, and
    /// any unknown status uses the fallback message.
    /// </summary>
    public string StorageNote
    {
        get
        {
            if (IsDemoMode) return "Demo olayları kaydedilmez; uygulama kapanınca silinir.";
            return StoreStatus switch
            {
                "store.ok" => $"Olaylar bu Windows kullanıcısına özel yerel veritabanında {SafeLoadSettings().RetentionDays} gün saklanır; istediğiniz an silebilirsiniz.",
                "store.recreated" => "Bozuk yerel kayıt silinmeden ayrıldı ve yeni kayıt başlatıldı. Olaylar yerel veritabanında saklanır.",
                "store.newer_schema" => "Yerel kayıt daha yeni bir sürüme ait; değiştirilmedi. Olaylar yalnız bu oturumda tutulur.",
                "store.write_failed" => "Yerel kayda yazılamadı; yeni olaylar yalnız bu oturumda tutulur.",
                _ => "Yerel kayıt kullanılamıyor; olaylar yalnız bu oturumda tutulur.",
            };
        }
    }

    /// <summary>
    /// A read failure is logged and replaced by AppSettings.Default, so callers always get settings
    /// and never an exception.
    /// </summary>
    private AppSettings SafeLoadSettings()
    {
        try { return _store.LoadSettings(); }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Error, "yerel veri", "Ayarlar okunamadı; varsayılanlar kullanılıyor: " + DiagnosticLine.Describe(ex));
            return AppSettings.Default;
        }
    }

    private IReadOnlyList<HistoryEvent> SafeLoadEvents()
    {
        try { return _store.LoadEvents(); }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Error, "yerel veri", "Geçmiş okunamadı: " + DiagnosticLine.Describe(ex));
            // A read failure also sets the write-failed flag, so StorageNote warns that history is
            // kept only in this session.
            _storeWriteFailed = true;
            return Array.Empty<HistoryEvent>();
        }
    }

    /// <summary>
    /// Runs a store write and turns any exception into a log line plus the write-failed flag, so UI
    /// flows carry on after a storage error.
    /// </summary>
    private void Persist(Action write)
    {
        try { write(); }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Error, "yerel veri", "Yerel kayda yazılamadı: " + DiagnosticLine.Describe(ex));
            _storeWriteFailed = true;
        }
    }

    public RelayCommand OpenDiagnosticLogCommand { get; }

    /// <summary>
    /// Opening the folder needs a log that can reveal its folder and a non-demo session.
    /// OpenDiagnosticLog checks the same two conditions.
    /// </summary>
    public bool CanOpenDiagnosticLog => !IsDemoMode && _log is IDiagnosticLogFolder;

    public string DiagnosticLogNote
    {
        get
        {
            if (CanOpenDiagnosticLog)
                return "Hataları bulmak için adımlar ve hata kodları bu bilgisayarda 14 gün tutulur. PIN, T.C. kimlik ve sertifika sahibi yazılmaz; kayıt hiçbir yere gönderilmez.";
            return IsDemoMode ? "Demo modunda tanılama kaydı tutulmaz." : "Bu oturumda tanılama kaydı tutulmuyor.";
        }
    }

    private void OpenDiagnosticLog()
    {
        if (_log is not IDiagnosticLogFolder folder || IsDemoMode) return;
        string code;
        // RevealFolder reports the result as a code, and an exception is mapped to
        // LOG_FOLDER_OPEN_FAILED. Any code other than LOG_FOLDER_OPENED shows a dialog giving the
        // folder path and the code.
        try { code = folder.RevealFolder(); }
        catch { code = "LOG_FOLDER_OPEN_FAILED"; }
        _log.Write(DiagnosticText.LevelFor(code), "kayıt", $"Kayıt klasörü: {code}.");
        if (code != "LOG_FOLDER_OPENED")
            _dialogs.Inform("Tanılama kaydı", $"Kayıt klasörü açılamadı. Klasör: %LOCALAPPDATA%\\BraviVo\\Pusula\\logs (Kod: {code})");
    }

    /// <summary>
    /// Demo sessions assess against the chosen scenario, repair state and demo device. Real
    /// sessions use the current snapshot, clock, selected certificate and the catalog's latest
    /// versions.
    /// </summary>
    public PortalAssessment Assess(PortalProfile profile) => IsDemoMode
        ? DemoAssessor.Assess(profile, _demoScenario.Scenario, _demoRepaired, _demoSelection)
        : MeasuredAssessor.Assess(profile, Snapshot, _clock.UtcNow, _certificateSelection, Catalog.LatestVersions);

    public IReadOnlyList<DeviceOption> CertificateOptions(PortalProfile profile)
    {
        // Choices are offered only when a real scan has read certificates with state OK. Otherwise
        // the list is empty.
        if (IsDemoMode || Snapshot?.Certificates is not { State: CheckState.OK } scan) return Array.Empty<DeviceOption>();
        // Personal certificates always qualify. Financial seals qualify only when the profile
        // doesn't require "personal-nes". Both kinds must be present and hardware-bound.
        var personalOnly = profile.Requires.Contains("personal-nes");
        return scan.Candidates
            .Where(c => c.Evidence.Present && c.Evidence.HardwareBound
                && (c.Evidence.Kind == CertificateKind.Personal || !personalOnly && c.Evidence.Kind == CertificateKind.FinancialSeal))
            .Select((c, i) => new DeviceOption(
                c.Evidence.SessionId,
                $"{(c.Evidence.Kind == CertificateKind.FinancialSeal ? "Mali mühür" : "Kişisel e-imza")} {(char)('A' + i)} · bitiş {DisplayTime.Format(c.Evidence.NotAfter).Substring(0, 10)}"
                    + (c.Issuer is null ? "" : " · " + ShortIssuer(c.Issuer))))
            .ToArray();
    }

    private static string ShortIssuer(string issuer)
    {
        var first = issuer.Split(',')[0].Trim();
        // Keeps the issuer's first comma-separated part. Anything longer than 24 characters
        // becomes 23 characters plus "…", so a 30-character name shows as 24 characters.
        return first.Length > 24 ? first.Substring(0, 23) + "…" : first;
    }

    public void SelectCertificate(string sessionId)
    {
        if (IsDemoMode) return;
        // A blank or whitespace id clears the choice to null.
        _certificateSelection = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
        RefreshAll();
    }

    public IReadOnlyList<(PortalProfile Profile, PortalAssessment Assessment)> AssessAll()
        => Catalog.Profiles.Select(p => (p, Assess(p))).ToArray();

    public void Navigate(string key)
    {
        // An unknown key is ignored before any prompt. For a known key, ConfirmLeave runs first
        // and can cancel the move.
        if (Navigation.All(n => n.Key != key) || !ConfirmLeave()) return;
        NavigateCore(key);
    }

    public bool ConfirmLeave()
    {
        // An unsaved form takes priority over typed amounts. Leaving discards the form only after
        // the user confirms, and then the amounts prompt is skipped.
        if (CurrentPage.HasUnsavedForm)
        {
            if (_dialogs.ConfirmDestructive("Kaydetmeden çıkılsın mı?", "Yazdıklarınız kaybolacak.", "Kaydetmeden çık") != DialogResultKind.Confirm)
                return false;
            CurrentPage.DiscardForm();
            return true;
        }
        if (!CurrentPage.HasTypedAmounts) return true;
        return _dialogs.ConfirmDestructive("Tutarlar silinsin mi?", "Hesaplamalar kaydedilmez; bu sayfadan çıkınca yazdığınız tutarlar silinir.", "Sil ve çık") == DialogResultKind.Confirm;
    }

    private void NavigateCore(string key)
    {
        _log.Write(DiagnosticLevel.Info, "gezinme", "Sayfa: " + key);
        CurrentPage = CreatePage(key);
        UpdateNavigation();
    }

    public void OpenCalculator(string key)
    {
        var calculator = Calculators.Find(key);
        if (calculator is null || !calculator.IsAvailable(this) || !ConfirmLeave()) return;
        _log.Write(DiagnosticLevel.Info, "gezinme", "Hesap: " + key);
        CurrentPage = calculator.Create(this);
        UpdateNavigation();
    }

    /// <summary>
    /// The year is taken at a fixed UTC+3 offset. For example, 22:30 UTC on 31 December is already
    /// 01:30 on 1 January, so the following year is returned.
    /// </summary>
    public int CurrentYear => _clock.UtcNow.ToOffset(TimeSpan.FromHours(3)).Year;

    /// <summary>
    /// DateTime of the shifted value is the UTC+3 wall-clock time, so the date is the UTC+3
    /// calendar day and not the UTC day.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.UtcNow.ToOffset(TimeSpan.FromHours(3)).DateTime);

    public bool SaveSpreadsheet(string fileName, byte[] content) => _dialogs.SaveSpreadsheet(fileName, content);

    public void OpenPortal(string profileId)
    {
        var profile = Catalog.Profiles.FirstOrDefault(p => p.Id == profileId);
        if (profile is null) return;
        _log.Write(DiagnosticLevel.Info, "gezinme", "Hazırlık sayfası: " + profileId);
        CurrentPage = new PortalDetailViewModel(this, profile);
        UpdateNavigation();
    }

    public void RefreshAll()
    {
        CurrentPage.Refresh();
        OnPropertyChanged(nameof(LastScanText));
    }

    public void Tick()
    {
        OnPropertyChanged(nameof(LastScanText));
        // The clock text is refreshed on every tick, but the page is refreshed only once the
        // snapshot has expired.
        if (SnapshotExpired) CurrentPage.Refresh();
    }

    public bool DevicesChanged()
    {
        if (IsDemoMode) return false;
        // Each device change bumps the generation and clears the certificate choice, the job list
        // expansion and any card proposal. Results tied to the old devices are dropped.
        _deviceGeneration++;
        _certificateSelection = null;
        _showAllJobs = false;
        ClearCardProposal();
        // The event is logged only when a snapshot existed, so a burst of device changes produces
        // one history entry.
        if (_snapshot is not null)
        {
            _snapshot = null;
            AddEvent("card.change_observed", "Kart veya okuyucu değişikliği algılandı; önceki kontrol sonuçları geçersiz sayıldı.", EventKind.Scan);
        }
        RefreshAll();
        return _scannedThisSession && !IsScanning;
    }

    public void SelectDemoDevice(string sessionId)
    {
        if (!IsDemoMode) return;
        _demoSelection = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
        RefreshAll();
    }

    public void AddEvent(string code, string text, EventKind kind)
    {
        // Demo events use the demo clock, carry a "DEMO · " prefix and are never written to the
        // store.
        var historyEvent = new HistoryEvent(IsDemoMode ? DemoAssessor.Now : _clock.UtcNow, code, IsDemoMode ? "DEMO · " + text : text, kind, IsDemoMode);
        _log.Write(DiagnosticText.LevelFor(code), "geçmiş", $"{code} · {text}");
        // New events go to the front, so the list stays newest first. Trimming from the end keeps
        // at most 200, dropping the oldest.
        Events.Insert(0, historyEvent);
        while (Events.Count > 200) Events.RemoveAt(Events.Count - 1);
        if (!IsDemoMode) Persist(() => _store.AppendEvent(historyEvent));
    }

    public void ClearEvents()
    {
        Events.Clear();
        // The in-memory list is cleared even if the store write fails. Persist then sets the
        // write-failed flag.
        Persist(_store.ClearEvents);
        CurrentPage.Refresh();
    }

    public IReadOnlyList<HelperProfile> HelpersToStart(PortalProfile profile)
    {
        // Needs both a helper controller and observed helper states in the snapshot. Otherwise
        // nothing is offered to start.
        if (_helpers is null || Snapshot?.Helpers is not { } observed) return Array.Empty<HelperProfile>();
        // A requirement with no catalog helper or no observation is excluded, because the pattern
        // tests fail on null. A helper is kept only if it is a service or process, is not running
        // or stopped, and its license isn't Blocked. A null license finding passes that last test.
        return profile.Requires
            .Select(requirement => (Profile: Catalog.Helpers.Find(requirement), Observed: observed.FirstOrDefault(o => o.Id == requirement)))
            .Where(x => x.Profile?.Kind is HelperKind.Service or HelperKind.Process
                && x.Observed?.State is HelperRuntime.NotRunning or HelperRuntime.Stopped
                && LicenseFindingFor(x.Observed)?.State != CheckState.Blocked)
            .Select(x => x.Profile)
            .ToArray();
    }

    private LicenseFinding LicenseFindingFor(HelperObservation observed)
    {
        var license = observed?.License;
        // With no observation or no license there is nothing to judge, so the result is null.
        // Otherwise the license is evaluated for the current day from
        // HelperLicensePolicy.TurkishDay.
        return license is null ? null : HelperLicensePolicy.Evaluate(license, HelperLicensePolicy.TurkishDay(_clock.UtcNow));
    }
}
