/*
 * Handles certificate-register actions that start from card readings or from the daily due-notice
 * check, and manages the lifecycle of the database component that holds the register. A pending
 * card proposal lives in _cardProposal and ends in one of four ways: accepted as a renewal,
 * accepted as new, declined, or cleared. After each of these the proposal bindings are raised and
 * the pages refreshed. Register changes go through WriteRegister, which reports success as a bool.
 * The component section is a state machine held in _componentFlow (Prompt, Working, Succeeded,
 * Failed), with a separate _componentBusy flag for update and removal. Every flow change funnels
 * through RaiseComponentChanged, which keeps bound properties and command enablement in step.
 * Setup, update and removal each stop plugins before calling the component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Reverts the last automatic addition in one register write: older records captured in
    /// _lastAutoAdd are saved back, and the added ids are deleted. It returns silently without
    /// consent, or when there is nothing to undo (null or empty).
    /// </summary>
    private void UndoAutoAdd()
    {
        if (!CertificateConsent || _lastAutoAdd is not { IsEmpty: false } undo) return;
        // Geri alınan kayıtların kartları bu oturumda yeniden önerilmesin.
        var forgettable = CertificateRecords
            .Where(r => undo.AddedIds.Contains(r.Id) && r.SerialHash is not null)
            .Select(r => r.SerialHash!)
            .ToArray();
        // The serial hashes are gathered before the write, from the records as they stand before
        // deletion. Restores run before deletes inside one write. If the write fails, nothing
        // after this point runs, so the undo stays available and no serial is declined.
        if (!WriteRegister(r =>
        {
            foreach (var record in undo.RestoredOlder) r.SaveRecord(record);
            foreach (var id in undo.AddedIds) r.DeleteRecord(id);
        }, "Otomatik eklemenin geri alınması"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return;
        }
        // Declined serials go only into the session set, not into the persisted Declined list that
        // DeclineCard writes. The same cards may therefore be proposed again in a later session.
        foreach (var serial in forgettable) _sessionDeclined.Add(serial);
        // Clearing _lastAutoAdd makes the undo one-shot; the notifications that follow disable the
        // command and hide the undo text.
        _lastAutoAdd = null;
        LastAutoAddText = null;
        UndoAutoAddCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanUndoAutoAdd));
        OnPropertyChanged(nameof(LastAutoAddText));
        AddEvent("certificates.auto_add_undone", CertificateTexts.HistoryAutoUndone(undo.AddedIds.Count), EventKind.Certificate);
        ShowToast("Otomatik ekleme geri alındı; defter önceki hâline döndü.", ToastKind.Info);
        RefreshCertificatePages();
    }
    /// <summary>
    /// Notifies every binding that depends on _cardProposal. Call it after each change to that
    /// field so the three card commands re-evaluate whether they can execute.
    /// </summary>
    private void RaiseCardProposal()
    {
        OnPropertyChanged(nameof(CardProposal));
        OnPropertyChanged(nameof(HasCardProposal));
        OnPropertyChanged(nameof(CardProposalFirm));
        AcceptCardRenewalCommand.RaiseCanExecuteChanged();
        AcceptCardAsNewCommand.RaiseCanExecuteChanged();
        DeclineCardCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Builds a card-sourced record with a fresh id, with created and updated times both set to at.
    /// The firm name is trimmed here, so callers may pass untrimmed text. The numbers and email
    /// come straight from the reading and may be null.
    /// </summary>
    private RegisterRecord RecordFromCard(RegisterCardReading reading, string firm, DateTimeOffset at) =>
        new(RegisterRecord.NewId(), firm.Trim(), null, reading.Kind, reading.ProviderCode,
            reading.SerialHash, reading.HolderHash, reading.ValidUntil, null, 0, RegisterSource.Card, null, null, at, at)
        { FirmVkn = reading.Numbers.Firm, HolderTckn = reading.Numbers.Holder, ContactEmail = reading.Email };

    /// <summary>
    /// Defterdeki kayıtlarda eksik kimlik numaralarını ve e-postayı, aynı seri karmalı okunan kartın
    /// değerleriyle doldurur; dolu alanlara dokunmaz.
    /// </summary>
    private void BackfillNumbers()
    {
        var records = CertificateRecords;
        // Readings that carry no number and no email are skipped before the lookup. Otherwise the
        // first record with the same serial hash is the one that gets filled.
        foreach (var facts in CardReadings())
        {
            var (vkn, tckn) = facts.Reading.Numbers;
            if (vkn is null && tckn is null && facts.Reading.Email is null) continue;
            var record = records.FirstOrDefault(r => r.SerialHash == facts.Reading.SerialHash);
            if (record is null) continue;
            // Only null fields are filled. For example, a record with FirmVkn set and HolderTckn
            // null, read from a card holding both numbers, keeps its own VKN and gains the card's
            // TCKN.
            var filled = record with
            {
                FirmVkn = record.FirmVkn ?? vkn,
                HolderTckn = record.HolderTckn ?? tckn,
                ContactEmail = record.ContactEmail ?? facts.Reading.Email,
            };
            // The with-copy is compared by value. The write is skipped when every field the card
            // could fill was already set, or when the card was null in exactly those places.
            if (filled == record) continue;
            // Defter yazılamazsa geçmişe de yazılmaz.
            if (WriteRegister(r => r.SaveRecord(filled), "Kimlik numarası (karttan)"))
                AddEvent("certificates.numbers_filled", CertificateTexts.HistoryNumbersFilled(record.Kind), EventKind.Certificate);
        }
    }
    /// <summary>
    /// Replaces the older record with one built from the card under the older firm name. It
    /// requires a proposal marked as a renewal that carries an Older record, plus consent.
    /// </summary>
    private void AcceptCardRenewal()
    {
        if (_cardProposal is not { IsRenewal: true, Older: { } older } || !CertificateConsent)
            return;
        var at = Now;
        // Eskinin sahibi, notu ve iletişim bilgileri yenilemeyle devralınır.
        var newer = RecordFromCard(_cardProposal.Reading, older.FirmName, at) with
        {
            FirmVknHash = older.FirmVknHash,
            Owner = older.Owner,
            Note = older.Note,
            HolderName = older.HolderName,
            FirmVkn = _cardProposal.Reading.Numbers.Firm ?? older.FirmVkn,
            HolderTckn = _cardProposal.Reading.Numbers.Holder ?? older.HolderTckn,
            ContactEmail = older.ContactEmail ?? _cardProposal.Reading.Email,
            ContactPhone = older.ContactPhone,
        };
        // If the write fails, the proposal is left in place, so the user can retry the renewal.
        if (!WriteRegister(r => r.ReplaceRecord(older, newer), "Yenilenen kart"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return;
        }
        AddEvent("certificates.record_renewed", CertificateTexts.HistoryRenewed(older.Kind), EventKind.Certificate);
        ShowToast("Kayıt yenilenen kartla güncellendi.", ToastKind.Success);
        // The proposal is dropped only after a successful write and history entry;
        // RaiseCardProposal then disables the three card commands.
        _cardProposal = null;
        RaiseCardProposal();
        RefreshCertificatePages();
    }

    /// <summary>
    /// Adds the card as a separate record under the editable CardProposalFirm text rather than any
    /// name from the reading.
    /// </summary>
    private void AcceptCardAsNew()
    {
        if (_cardProposal is not { } proposal || !CertificateConsent)
            return;
        var firm = CardProposalFirm.Trim();
        // The name is checked after trimming. For example, "   " trims to length 0 and is
        // rejected, and a name one character over RegisterRecord.MaxFirmName is rejected too. Both
        // cases return without any message.
        if (firm.Length is 0 or > RegisterRecord.MaxFirmName)
            return;
        var record = RecordFromCard(proposal.Reading, firm, Now);
        // If the write fails, the proposal stays so the user can correct the firm name or retry.
        if (!WriteRegister(r => r.SaveRecord(record), "Karttan kayıt"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return;
        }
        AddEvent("certificates.record_added", CertificateTexts.HistoryAdded(record.Kind, record.Source), EventKind.Certificate);
        ShowToast("Kart sertifika defterine eklendi.", ToastKind.Success);
        _cardProposal = null;
        RaiseCardProposal();
        RefreshCertificatePages();
    }
    private void DeclineCard()
    {
        var proposal = _cardProposal;
        if (proposal is null) return;
        // The session set is updated first, so the card is declined for this session even though
        // the result of the settings write below is not checked.
        _sessionDeclined.Add(proposal.Reading.SerialHash);
        var settings = CertificateSettings;
        // The serial is appended, duplicates are removed with ordinal comparison, and only the
        // last MaxDeclined entries are kept. With a limit of 3 and [a,b,c], declining d stores
        // [b,c,d]; declining b again keeps [a,b,c], because Distinct keeps first occurrences.
        WriteRegister(r => r.SaveRegisterSettings(settings with
        {
            Declined = settings.Declined.Append(proposal.Reading.SerialHash).Distinct(StringComparer.Ordinal).TakeLast(RegisterSettings.MaxDeclined).ToArray(),
        }), "Eklenmeyen kart");
        _cardProposal = null;
        RaiseCardProposal();
        // Only the current page is refreshed, since the register itself does not change here.
        CurrentPage.Refresh();
    }
    /// <summary>
    /// Drops a proposal without recording a decline, so the same card can be proposed again. When
    /// nothing is pending it raises no notifications.
    /// </summary>
    private void ClearCardProposal()
    {
        if (_cardProposal is null) return;
        _cardProposal = null;
        RaiseCardProposal();
    }

    /// <summary>
    /// Günlük sertifika kontrolü: vadesi gelen hatırlatmaları bulur, izlerini ve kontrol gününü deftere
    /// yazar, hatırlatma varsa metnini döndürür. Açılış dışında günde bir kez çalışır.
    /// </summary>
    public string? RunCertificateCheck(bool atStart)
    {
        if (!CertificateConsent) return null;
        var settings = CertificateSettings;
        var today = CertificateToday;
        // Passing atStart as true bypasses the once-per-day guard. Otherwise, once LastCheckDay
        // equals today, later calls return null without loading anything.
        if (!atStart && settings.LastCheckDay == today) return null;
        IReadOnlyList<DueNotice> due;
        // Load failures are logged and end the check without saving LastCheckDay, so the next call
        // on the same day tries again.
        try
        {
            var marks = Register.LoadNoticeMarks();
            due = RegisterRules.DueNotices(Register.LoadRecords(), today, settings.Thresholds, marks);
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Günlük kontrol yapılamadı: " + DiagnosticLine.Describe(ex));
            return null;
        }
        var at = Now;
        // Notice marks are added only when something is due, and the check time and day are saved
        // in the same write. The write's result is not checked, so the notice text is still
        // produced if saving fails.
        WriteRegister(r =>
        {
            if (due.Count > 0) r.AddNoticeMarks(RegisterRules.Marks(due), at);
            r.SaveRegisterSettings(settings with { LastCheck = at, LastCheckDay = today });
        }, "Günlük kontrol");
        _log.Write(DiagnosticLevel.Info, "sertifika takibi", $"Günlük kontrol: {due.Count} hatırlatma.");
        RefreshCertificatePages();
        // A null text ends the check without a history entry or CertificateNoticeRaised.
        var text = RegisterRules.NoticeText(due);
        if (text is null) return null;
        AddEvent("certificates.notified", CertificateTexts.HistoryNotified(due.Count), EventKind.Certificate);
        // Subscribers receive the text before it is returned, so the caller and listeners see the
        // same string.
        CertificateNoticeRaised?.Invoke(this, text);
        return text;
    }

    /// <summary>
    /// Re-raises the consent and tracking bindings and refreshes the current page. It runs after
    /// register changes that can alter what those pages show.
    /// </summary>
    private void RefreshCertificatePages()
    {
        OnPropertyChanged(nameof(CertificateConsent));
        OnPropertyChanged(nameof(CertificateTracking));
        CurrentPage.Refresh();
    }

    // ---- Veritabanı bileşeni ----

    public AsyncRelayCommand ComponentInstallCommand { get; private set; }
    public RelayCommand ComponentNotNowCommand { get; private set; }
    public RelayCommand ComponentCancelCommand { get; private set; }
    public RelayCommand ComponentReportCommand { get; private set; }
    public RelayCommand ComponentCloseCommand { get; private set; }
    public RelayCommand ComponentContinueCommand { get; private set; }
    public RelayCommand ComponentNoticeCommand { get; private set; }
    public AsyncRelayCommand ComponentUpdateCommand { get; private set; }
    public AsyncRelayCommand ComponentCheckUpdatesCommand { get; private set; }
    public AsyncRelayCommand ComponentRemoveCommand { get; private set; }
    public AsyncRelayCommand ComponentDeleteDataCommand { get; private set; }
    /// <summary>
    /// Must run before RaiseComponentChanged is first used, because that method calls
    /// RaiseCanExecuteChanged on six of these commands.
    /// </summary>
    private void InitializeComponentCommands()
    {
        // Installing is disabled while the flow is Working, so a second setup cannot start during
        // a running one.
        ComponentInstallCommand = new AsyncRelayCommand(RunComponentSetupAsync, () => CanInstallComponent && _componentFlow != ComponentFlowState.Working);
        ComponentNotNowCommand = new RelayCommand(ComponentNotNow);
        // Cancel only signals the current token source. It is enabled only while the download
        // stage is running.
        ComponentCancelCommand = new RelayCommand(() => _componentCancel?.Cancel(), () => ComponentCanCancel);
        ComponentReportCommand = new RelayCommand(() => ReportProblem(null, false), () => CanReportProblem);
        ComponentCloseCommand = new RelayCommand(() => SetComponentFlow(ComponentFlowState.Prompt));
        ComponentContinueCommand = new RelayCommand(() => { SetComponentFlow(ComponentFlowState.Prompt); CurrentPage.Refresh(); });
        ComponentNoticeCommand = new RelayCommand(ShowCertificateNotice);
        ComponentUpdateCommand = new AsyncRelayCommand(CheckComponentUpdateAsync, () => CanUpdateComponent);
        ComponentCheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAfterExpiryAsync, () => CanInstallComponent && !_componentBusy && _componentFlow != ComponentFlowState.Working);
        ComponentRemoveCommand = new AsyncRelayCommand(() => RemoveComponentAsync(deleteData: false), () => CanRemoveComponent);
        ComponentDeleteDataCommand = new AsyncRelayCommand(() => RemoveComponentAsync(deleteData: true), () => CanRemoveComponent);
    }
    public bool CanInstallComponent => !IsDemoMode && _component != null;
    /// <summary>
    /// Outside demo mode the gate also stays active after a successful install (Succeeded), so the
    /// success screen remains until Close or Continue returns the flow to Prompt.
    /// </summary>
    public bool ComponentGateActive => ComponentGate.Requires(ComponentNeed.Register, IsDemoMode, ComponentGate.RegisterReady(Register))
        || (!IsDemoMode && _componentFlow == ComponentFlowState.Succeeded);
    /// <summary>
    /// Unlike the gate above, this also counts the component as ready only when it reports
    /// Installed.
    /// </summary>
    public bool ComponentRequiredFor(ComponentNeed need) => ComponentGate.Requires(need, IsDemoMode, ComponentGate.RegisterReady(Register) && _component?.Status.Installed == true);
    public ComponentFlowState ComponentFlow => _componentFlow;
    public bool ComponentIsPrompt => _componentFlow == ComponentFlowState.Prompt;
    public bool ComponentIsWorking => _componentFlow == ComponentFlowState.Working;
    public bool ComponentIsSucceeded => _componentFlow == ComponentFlowState.Succeeded;
    public bool ComponentIsFailed => _componentFlow == ComponentFlowState.Failed;
    private bool HasLegacyRegister => _component?.HasLegacyRegister == true;
    public string ComponentPromptTitle => ComponentTexts.PromptTitle(_componentNeed);
    public string ComponentPromptText => ComponentTexts.PromptText(_componentNeed, HasLegacyRegister);
    public string ComponentPromptWait => "Bileşen kurulana kadar sertifika defteri açılmaz ve hatırlatma verilmez; diğer özellikler etkilenmez.";
    public bool ComponentPromptWaitShown => _componentNeed == ComponentNeed.Register;
    public bool ComponentCanInstall => CanInstallComponent;
    public string ComponentProgressText => ComponentTexts.StageText(_componentProgress);
    public double ComponentProgressPercent => ComponentTexts.Overall(_componentProgress) * 100;
    /// <summary>
    /// Cancelling is offered only during downloading; the later stages cannot be interrupted, and
    /// ComponentProgressHint switches its text to match.
    /// </summary>
    public bool ComponentCanCancel => _componentFlow == ComponentFlowState.Working && _componentProgress.Stage == ComponentSetupStage.Downloading;
    public string ComponentProgressHint => ComponentCanCancel
        ? "Bileşen arka planda kuruluyor; pencereyi kapatmayın. İndirme sürerken “Vazgeç”le durdurabilirsiniz."
        : "Bileşen arka planda kuruluyor; pencereyi kapatmayın. Bu aşamada durdurulamaz.";
    public string ComponentSuccessText => ComponentTexts.Success(_componentMoved);
    public string ComponentErrorMessage => ComponentTexts.ErrorMessage(_componentErrorCode);
    public string ComponentErrorDetail => ComponentTexts.ErrorDetail(_componentErrorCode);
    public bool ComponentCanReport => CanReportProblem;
    /// <summary>İmzanın süresi dolduysa hata ekranının asıl düğmesi güncellemeleri denetler.</summary>
    public bool ComponentErrorChecksUpdates => _componentErrorCode == "PGCOMP_SIGNATURE_EXPIRED";
    public bool ComponentErrorRetryShown => !ComponentErrorChecksUpdates;
    /// <summary>
    /// All flow changes should go through here so that the dependent bindings and commands are
    /// refreshed together.
    /// </summary>
    private void SetComponentFlow(ComponentFlowState state) { _componentFlow = state; RaiseComponentChanged(); }
    private void RaiseComponentChanged()
    {
        // A new property that derives from flow, progress, error code, note or status must be
        // added to this list, or its binding will show stale values.
        foreach (var p in new[] { nameof(ComponentGateActive), nameof(ComponentFlow), nameof(ComponentIsPrompt), nameof(ComponentIsWorking),
            nameof(ComponentIsSucceeded), nameof(ComponentIsFailed), nameof(ComponentPromptTitle), nameof(ComponentPromptText),
            nameof(ComponentProgressText), nameof(ComponentProgressPercent), nameof(ComponentCanCancel), nameof(ComponentProgressHint),
            nameof(ComponentSuccessText), nameof(ComponentErrorMessage), nameof(ComponentErrorDetail), nameof(ComponentErrorChecksUpdates),
            nameof(ComponentErrorRetryShown), nameof(ComponentStatusText), nameof(ComponentIsInstalled), nameof(ComponentSettingsNote),
            nameof(HasComponentSettingsNote), nameof(DataFolderNoteText), nameof(CertificateRegisterNeedsComponent), nameof(ComponentPromptWaitShown), nameof(PluginComponentGateVisible) })
            OnPropertyChanged(p);
        ComponentInstallCommand.RaiseCanExecuteChanged();
        ComponentCancelCommand.RaiseCanExecuteChanged();
        ComponentUpdateCommand.RaiseCanExecuteChanged();
        ComponentCheckUpdatesCommand.RaiseCanExecuteChanged();
        ComponentRemoveCommand.RaiseCanExecuteChanged();
        ComponentDeleteDataCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Defers installation. It drops any plugin install that was waiting on the component and moves
    /// away from the certificates page to the first navigation entry.
    /// </summary>
    private void ComponentNotNow()
    {
        _log.Write(DiagnosticLevel.Info, "veritabanı bileşeni", "Kurulum ertelendi (“Şimdi değil”).");
        DropPendingPluginInstall();
        if (CurrentPage.NavKey == "certificates") Navigate(Texts.Navigation[0].Item1);
    }

    /// <summary>
    /// The need selects the prompt texts, and after setup it decides whether the flow continues
    /// into a plugin install.
    /// </summary>
    public void AskForComponent(ComponentNeed need)
    {
        _componentNeed = need;
        SetComponentFlow(ComponentFlowState.Prompt);
    }
    private async Task RunComponentSetupAsync()
    {
        if (_component == null || IsDemoMode) return;
        // Any earlier token source is disposed and replaced, so _componentCancel always belongs to
        // the current run.
        _componentCancel?.Dispose();
        var cancel = _componentCancel = new CancellationTokenSource();
        // Progress is reset to Downloading at zero before entering Working, so the cancel button
        // is enabled and the bar starts empty.
        _componentProgress = new ComponentSetupProgress(ComponentSetupStage.Downloading, 0, 0, 0);
        SetComponentFlow(ComponentFlowState.Working);
        _log.Write(DiagnosticLevel.Info, "veritabanı bileşeni", "İndirme ve kurulum başladı.");
        // Plugins are stopped before setup; the finally block restarts them on every outcome,
        // including cancellation and caught errors.
        var pluginsRunning = await StopPluginsForComponentAsync();
        var progress = new Progress<ComponentSetupProgress>(p =>
        {
            // Reports that arrive after the flow has left Working are ignored, so a late Progress
            // callback cannot overwrite the final state.
            if (_componentFlow != ComponentFlowState.Working) return;
            _componentProgress = p;
            RaiseComponentChanged();
        });
        ComponentSetupResult result;
        try
        {
            result = await _component.SetupAsync(progress, cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes an unsuccessful result instead of propagating.
            result = new ComponentSetupResult(false, "COMPONENT_CANCELLED", null, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid-operation errors are turned into a result. Other
            // exceptions leave the method after the finally block has restarted plugins.
            result = new ComponentSetupResult(false, "COMPONENT_IO_ERROR", null, 0);
            _log.Write(DiagnosticLevel.Warning, "veritabanı bileşeni", $"Kurulum özel durumla durdu: {BraviVo.Core.DiagnosticLine.Describe(ex)}");
        }
        finally
        {
            RestartPluginsAfterComponent(pluginsRunning);
        }
        // Success requires both Ok and a register; the new register is adopted before the flow
        // state changes.
        if (result.Ok && result.Register is { } installed)
        {
            UseCertificateRegister(installed);
            _componentMoved = result.MovedRecords;
            _log.Write(DiagnosticLevel.Info, "veritabanı bileşeni", $"Hazır; {result.MovedRecords.ToString(CultureInfo.InvariantCulture)} kayıt taşındı.");
            if (_componentNeed == ComponentNeed.Plugin)
            {
                // Bileşen eklenti için istendiyse kurulum eklentiyle sürer.
                _componentNeed = ComponentNeed.Register;
                // The need is reset to Register so a later prompt shows register texts. The flow
                // returns to Prompt rather than Succeeded, so no success screen is shown and the
                // plugin install carries on.
                SetComponentFlow(ComponentFlowState.Prompt);
                ShowToast(ComponentTexts.Success(result.MovedRecords), ToastKind.Success);
                ContinuePluginInstall();
                return;
            }
            SetComponentFlow(ComponentFlowState.Succeeded);
            CurrentPage.Refresh();
        }
        else if (result.Cancelled)
        {
            _log.Write(DiagnosticLevel.Info, "veritabanı bileşeni", "İndirme durduruldu.");
            SetComponentFlow(ComponentFlowState.Prompt);
        }
        else
        {
            // The raw code is mapped to a display code for the error screen, and both codes are
            // logged.
            _componentErrorCode = ComponentTexts.ErrorCode(result.Code);
            _log.Write(DiagnosticLevel.Warning, "veritabanı bileşeni", $"Kurulamadı: {_componentErrorCode} ({result.Code}).");
            SetComponentFlow(ComponentFlowState.Failed);
        }
    }
    /// <summary>
    /// With no component object the status falls back to NotInstalled, so every property built on
    /// it reads as not installed.
    /// </summary>
    public ComponentStatus ComponentStatusValue => _component?.Status ?? ComponentStatus.NotInstalled;
    public bool ComponentIsInstalled => !IsDemoMode && ComponentStatusValue.Installed;
    public string DataFolderNoteText => ComponentIsInstalled
        ? "Tercihler, geçmiş ve güncelleme durumu çekirdek klasöründe, sertifika defteri ise veri klasöründeki " +
          "veritabanı bileşeninde durur; tanılama kaydı ve sorun bildirimleri de bu klasördedir. Klasör OneDrive'la " +
          "eşitlenmez. Verileriniz bu Windows hesabıyla korunur; bilgisayarı başkasıyla paylaşıyorsanız ayrı Windows " +
          "hesabı açın."
        : "Geçmiş, tercihler, tanılama kaydı ve sorun bildirimleri yalnız bu klasördedir; klasör OneDrive'la eşitlenmez. " +
          "Verileriniz bu Windows hesabıyla korunur; bilgisayarı başkasıyla paylaşıyorsanız ayrı Windows hesabı açın.";
    public string ComponentSectionTitle => "Veritabanı bileşeni";
    public string ComponentSectionNote => !IsDemoMode
        ? PluginsAvailable
            ? "Sertifika defteri ve Pusula içinde açılan bazı uygulamaların verisi bu bilgisayardaki ayrı bir " +
              "veritabanı bileşeninde tutulur. Bileşen yalnız bu Windows hesabında çalışır, ağa port açmaz."
            : "Sertifika defteri (ve ileride eklenti verisi) bu bilgisayardaki ayrı bir veritabanı bileşeninde tutulur. " +
              "Bileşen yalnız bu Windows hesabında çalışır, ağa port açmaz."
        : "Demo modunda veritabanı bileşeni kurulmaz.";
    public bool ComponentSectionActionsVisible => !IsDemoMode && _component != null;
    public string ComponentStatusText
    {
        get
        {
            var status = ComponentStatusValue;
            // The version text is shown only when the component is installed and reports a
            // version; otherwise it reads as not installed.
            return status.Installed && status.Version is { } version
                ? ComponentTexts.InstalledText(version, status.UnpackedBytes)
                : "Kurulu değil";
        }
    }
    public string ComponentSettingsNote => _componentSettingsNote ?? "";
    public bool HasComponentSettingsNote => _componentSettingsNote != null;
    public string ComponentUpdateLabel => _componentBusy ? "Denetleniyor…" : "Güncellemeleri denetle";
    private bool CanUpdateComponent => !IsDemoMode && _component != null && ComponentStatusValue.Installed && !_componentBusy;
    /// <summary>
    /// Unlike updating, removal is also blocked while a setup is Working.
    /// </summary>
    private bool CanRemoveComponent => !IsDemoMode && _component != null && ComponentStatusValue.Installed && !_componentBusy && _componentFlow != ComponentFlowState.Working;
    /// <summary>
    /// A null note hides the note area. The update label is raised separately because it is not in
    /// RaiseComponentChanged's list.
    /// </summary>
    private void SetComponentNote(string? note) { _componentSettingsNote = note; RaiseComponentChanged(); OnPropertyChanged(nameof(ComponentUpdateLabel)); }

    /// <summary>Bileşen kuruluysa güncellemeleri denetler, değilse kurulumu yeniden başlatır.</summary>
    private Task CheckUpdatesAfterExpiryAsync() => ComponentStatusValue.Installed ? CheckComponentUpdateAsync() : RunComponentSetupAsync();
    /// <summary>
    /// While _componentBusy is set, update, update check and removal are disabled. The old note is
    /// cleared first.
    /// </summary>
    private async Task CheckComponentUpdateAsync()
    {
        if (_component == null) return;
        _componentBusy = true;
        SetComponentNote(null);
        try
        {
            var pluginsRunning = await StopPluginsForComponentAsync();
            ComponentUpdateResult result;
            try
            {
                // The update runs with no progress reporter and cannot be cancelled; plugins are
                // restarted even if it throws.
                result = await _component.UpdateAsync(null, CancellationToken.None);
            }
            finally
            {
                RestartPluginsAfterComponent(pluginsRunning);
            }
            // Busy is cleared before the note is set so the label returns to its default. The
            // outer finally clears it again when the update throws.
            _componentBusy = false;
            // Three outcomes: Ok and already current gives the up-to-date text; Ok otherwise gives
            // the updated text with the version, or an empty one; a failure gives the fallback
            // text plus the mapped error detail.
            var note = result.Ok
                ? result.AlreadyCurrent ? "Veritabanı bileşeni güncel." : ComponentTexts.Updated(result.Version ?? "")
                : "Bileşen güncellenemedi; kurulu sürüm olduğu gibi çalışıyor. " + ComponentTexts.ErrorDetail(ComponentTexts.ErrorCode(result.Code));
            _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "veritabanı bileşeni", "Güncelleme denetimi: " + result.Code);
            SetComponentNote(note);
            ShowToast(note, result.Ok ? ToastKind.Success : ToastKind.Warning);
        }
        finally { _componentBusy = false; OnPropertyChanged(nameof(ComponentUpdateLabel)); RaiseComponentChanged(); }
    }
    private async Task RemoveComponentAsync(bool deleteData)
    {
        if (_component == null) return;
        // Deleting data uses the destructive confirmation; plain removal uses the ordinary one.
        // Any result other than Confirm ends the method with nothing changed.
        var proceed = deleteData
            ? _dialogs.ConfirmDestructive("Verileriniz de silinsin mi?",
                "Sertifika defteriniz, hatırlatma izleri ve bu bilgisayardaki veritabanı yedekleri bu bilgisayardan silinir. " +
                "Bu işlem geri alınamaz. Önce “Defteri yedekle” ile kendi yedeğinizi almanızı öneririz.",
                "Bileşeni ve verilerimi sil")
            : _dialogs.Confirm("Veritabanı bileşeni kaldırılsın mı?",
                "Bileşenin program dosyaları silinir; sertifika defteriniz bileşen yeniden kurulana kadar kapalı kalır. " +
                "Verileriniz (defter ve yedekler) silinmez; bileşeni yeniden kurunca kaldığınız yerden sürer.",
                "Yalnız bileşeni kaldır");
        if (proceed != DialogResultKind.Confirm) return;
        _componentBusy = true;
        RaiseComponentChanged();
        try
        {
            // Plugins are stopped but not restarted; the finally block calls ReleasePlugins
            // instead.
            await StopPluginsForComponentAsync();
            var result = await _component.RemoveAsync(deleteData, CancellationToken.None);
            _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "veritabanı bileşeni", (deleteData ? "Bileşen ve veri silme: " : "Bileşen kaldırma: ") + result.Code);
            if (result.Ok)
            {
                // The register is replaced with a ComponentRequiredRegister and the flow is set to
                // Prompt directly. SetComponentNote on the next lines raises the change
                // notifications.
                UseCertificateRegister(new ComponentRequiredRegister("component"));
                _componentFlow = ComponentFlowState.Prompt;
                var note = deleteData
                    ? "Veritabanı bileşeni ve verileriniz silindi."
                    : "Veritabanı bileşeni kaldırıldı; verileriniz duruyor.";
                SetComponentNote(note);
                ShowToast(note, ToastKind.Success);
            }
            else
            {
                // On failure the current register is kept, and the component's code detail is
                // appended to the note only.
                SetComponentNote("Bileşen kaldırılamadı: veritabanı hâlâ çalışıyor olabilir. Pusula'yı kapatıp yeniden açın ve yeniden deneyin. " + ComponentTexts.ErrorDetail(result.Code));
                ShowToast("Bileşen kaldırılamadı: veritabanı hâlâ çalışıyor olabilir. Pusula'yı kapatıp yeniden açın ve yeniden deneyin.", ToastKind.Error);
            }
        }
        finally { ReleasePlugins(); _componentBusy = false; RaiseComponentChanged(); }
    }
}
