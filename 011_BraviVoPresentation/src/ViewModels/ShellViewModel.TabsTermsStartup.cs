/*
 * Manages the shell's plugin tabs and the notices shown for them, along with the terms-acceptance
 * prompt and the startup and tray settings. Selecting a tab deactivates the old page, activates
 * the new one and clears the new plugin's notices. Closing a tab removes it at once, then finishes
 * in the background under `_tabStartGate`. That gate is shared with plugin starts and operation
 * stops, so a stop and a start for the same plugin never interleave. Settings are reread through
 * `SafeLoadSettings` on every access and written back as a `with` copy that changes only the one
 * field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public void SelectTab(AppTabViewModel tab) => SelectTabCore(tab, immediate: true);

    /// <summary>
    /// The index wraps in both directions, and only the sign of `direction` counts: with 3 tabs and
    /// the active tab at 0, direction -4 gives (0-1+3)%3 = 2. Adding `count` keeps the result
    /// non-negative, and direction 0 reselects the same tab, which is a no-op.
    /// </summary>
    public void SelectNextTab(int direction)
    {
        int count = this.Tabs.Count;
        this.SelectTabCore(this.Tabs[(this.Tabs.IndexOf(this._activeTab!) + Math.Sign(direction) + count) % count], immediate: false);
    }

    /// <summary>
    /// Reselecting the active tab, or passing a tab that is no longer in `Tabs`, does nothing. The
    /// old tab gets the same timestamp as the new one, which records when it was left;
    /// `TrimLivePages` orders by this value.
    /// </summary>
    private void SelectTabCore(AppTabViewModel tab, bool immediate)
    {
        AppTabViewModel next = tab;
        var previous = _activeTab!;
        if (next == previous || !Tabs.Contains(next)) return;

        var now = _clock.UtcNow;
        previous.LastActiveAt = now;
        next.LastActiveAt = now;
        previous.Page?.Deactivate();
        _activeTab = next;
        previous.IsSelected = false;
        next.IsSelected = true;
        // These are raised only after `_activeTab` and both `IsSelected` flags are updated, so
        // bindings never read a half-switched state.
        foreach (string name in new[] { nameof(ActiveTab), nameof(ActiveTabStatus), nameof(IsPusulaTabActive), nameof(IsAppTabActive) })
        {
            OnPropertyChanged(name);
        }

        next.Page?.Activate(immediate);
        // The Pusula tab carries no plugin notices; opening a plugin tab counts as seeing its
        // notices.
        if (!next.IsPusula) DropNotices(next.Key);
    }

    /// <summary>
    /// Status changes from background tabs are ignored, because only the active tab's status is
    /// shown and affects foreground handling.
    /// </summary>
    internal void TabStatusChanged(AppTabViewModel tab)
    {
        if (tab != _activeTab) return;
        OnPropertyChanged(nameof(ActiveTabStatus));
        OnForegroundChanged();
    }

    /// <summary>
    /// Runs when the active tab's status or the window's visibility changes. A plugin in the
    /// foreground loses its pending notices; otherwise its action tokens are dropped instead.
    /// </summary>
    private void OnForegroundChanged()
    {
        if (IsPusulaTabActive)
        {
            return;
        }

        if (IsPluginForeground(ActiveTab.Key))
        {
            DropNotices(ActiveTab.Key);
        }
        else
        {
            _plugins?.DropActionTokens(ActiveTab.Key);
        }
    }

    /// <summary>
    /// A null name drops the notice: either the plugin is in the foreground, or it has no tab and
    /// no readable installed manifest.
    /// </summary>
    private void OnNotified(string id, string code, int count)
    {
        string? name = IsPluginForeground(id) ? null
            : TabFor(id)?.Title ?? InstalledName(id);
        if (name is null)
        {
            return;
        }

        // A count of 0 means clear: it removes an existing notice for this plugin and code, and is
        // ignored when there is none.
        count = Math.Clamp(count, 0, MaxNoticeCount);

        // The match is replaced in place rather than re-added, so it keeps its position in the
        // list.
        var existing = Notices.FirstOrDefault(n => n.PluginId == id && n.Code == code);
        if (existing is not null)
        {
            if (count == 0) { Notices.Remove(existing); }
            else { Notices[Notices.IndexOf(existing)] = existing with { AppName = name, Count = count }; }
        }
        else
        {
            if (count == 0) return;

            // Once a plugin reaches `MaxNoticesPerApp`, new codes fold into its last notice under
            // `MergedNoticeCode`: a last count of 3 plus a new 4 gives 7, capped at
            // `MaxNoticeCount`.
            if (Notices.Count(n => n.PluginId == id) < MaxNoticesPerApp)
            {
                Notices.Add(new AppNotice(id, name, code, count));
            }
            else
            {
                AppNotice last = Notices.Last(n => n.PluginId == id);
                Notices[Notices.IndexOf(last)] = last with { AppName = name, Code = MergedNoticeCode, Count = Math.Min(last.Count + count, MaxNoticeCount) };
            }
        }

        NoticesChanged();
    }

    /// <summary>
    /// Read failures from the store yield null, which makes `OnNotified` discard the notice rather
    /// than throw.
    /// </summary>
    private string? InstalledName(string id)
    {
        try
        {
            return _plugins?.Manager.Store.Installed(id)?.Manifest.Name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// With no tab open, the plugin is opened without awaiting. `DropNotices` is still called after
    /// `SelectTab` because selecting an already active tab returns early and would leave its
    /// notices in place.
    /// </summary>
    private void OpenNotice(AppNotice notice)
    {
        AppTabViewModel? tab = TabFor(notice.PluginId);
        if (tab is null)
        {
            OpenPluginAsync(notice.PluginId);
            return;
        }

        SelectTab(tab);
        DropNotices(notice.PluginId);
    }

    private void DropNotices(string id)
    {
        // A snapshot is taken first so that `Notices` can be modified inside the loop. Change
        // notifications are raised only if something was actually removed.
        AppNotice[] stale = Notices.Where(n => n.PluginId == id).ToArray();
        if (stale.Length == 0) return;

        foreach (AppNotice notice in stale)
        {
            Notices.Remove(notice);
        }
        NoticesChanged();
    }

    private void ClearNotices()
    {
        Notices.Clear();
        NoticesChanged();
    }

    private void NoticesChanged()
    {
        foreach (var tab in Tabs.Where(t => !t.IsPusula))
        {
            // The sum is taken as a long and capped at `int.MaxValue`, so many large counts cannot
            // overflow the badge.
            tab.Badge = (int)Math.Min(Notices.Where(n => n.PluginId == tab.Key).Sum(n => (long)n.Count), int.MaxValue);
        }
        foreach (string name in new[] { nameof(NoticeCount), nameof(NoticeCountText), nameof(HasNotices), nameof(BellName) })
        {
            OnPropertyChanged(name);
        }
    }

    public void CloseActiveTab() => CloseTab(ActiveTab);

    public void CloseTab(AppTabViewModel tab)
    {
        // The Pusula tab can never be closed. Any dialog answer other than Confirm keeps a dirty
        // tab open.
        if (tab.IsPusula || !Tabs.Contains(tab)) return;

        if (tab.Page is { IsDirty: true }
            && _dialogs.ConfirmDestructive("Sekme kapatılsın mı?", "Kaydedilmemiş değişiklikler var.", "Kaydetmeden kapat")
            != DialogResultKind.Confirm)
        {
            return;
        }

        // Because the uncloseable Pusula tab is always in `Tabs`, a neighbour always exists. The
        // right-hand tab is preferred: in [Pusula, A, B], closing B selects A.
        int index = Tabs.IndexOf(tab);
        _closingTabs.Add(tab);
        if (tab.IsSelected)
        {
            SelectTab(Tabs[index + 1 < Tabs.Count ? index + 1 : index - 1]);
        }

        DropTab(tab);
        // Not awaited; the tab is already gone from `Tabs` and the plugin is stopped later under
        // the gate.
        FinishClosingAsync(tab);
    }

    private async Task FinishClosingAsync(AppTabViewModel tab)
    {
        try
        {
            await FinishClosingAsync(tab.Key);
        }
        finally
        {
            // Runs even if stopping throws, so the tab never stays marked as closing.
            _closingTabs.Remove(tab);
        }
    }

    /// <summary>Eklenti kapanınca: arka planda da çalışmayan bir eklenti sekmesiyle birlikte durur.</summary>
    private async Task FinishClosingAsync(string id)
    {
        // Waits behind any start or operation stop that is in progress for a plugin.
        await _tabStartGate.WaitAsync();
        try
        {
            // Bekleme sırasında geri gelen sekme bu kapanışın sahibi değil: koşuyu hangi yoldan gelmiş olursa olsun sebepsiz durdurma.
            if (TabFor(id) is not null) return;

            // A closure that happens while plugins are held is recorded so it can be handled after
            // the hold.
            if (_pluginsHeld) _closedDuringHold.Add(id);
            // Sonucu teslim edilmemiş bir elçi kapatın sekmesiyle birlikte ölmeyecek: bitince kendisi kapanır.
            if (OperationHolds(id)) { _closedDuringOperation.Add(id); return; }
            // A plugin that may run in the background keeps running after its tab closes.
            if (!RunsInBackground(id)) await _plugins!.StopAsync(id);
        }
        finally
        {
            _tabStartGate.Release();
        }

        // Teslimsiz sonucun ardındaki eklenti güncellemeyi de o ana ertelemiş olabilir: kapanınca sekme yoktu.
        if (_deferredUpdates.Remove(id)
            && _pluginCards.TryGetValue(id, out var deferredCard)
            && deferredCard is { Update: not null, Phase: PluginCardPhase.Idle })
        {
            // This runs only after the gate is released, and only while the card is still idle
            // with an update pending.
            await ApplyAutomaticUpdateAsync(deferredCard);
        }
    }

    private async Task FinishOperationAsync(string id)
    {
        // Completes a close that was deferred while an operation ran, unless a tab for the plugin
        // was reopened in the meantime.
        if (_closedDuringOperation.Remove(id) && TabFor(id) is null)
        {
            await FinishClosingAsync(id);
        }
    }

    private bool ClosedDuringOperation(string id) => _closedDuringOperation.Contains(id) && !RunsInBackground(id);

    internal bool OperationHolds(string id) =>
        _pluginCards.GetValueOrDefault(id)?.Phase is PluginCardPhase.Downloading or PluginCardPhase.Installing
            or PluginCardPhase.Verifying or PluginCardPhase.Removing;

    /// <summary>
    /// Null means no start was attempted because the page closed or its tab is no longer active. A
    /// false result with a code means plugins are held or an operation is running.
    /// </summary>
    internal async Task<PluginStartResult?> StartForTabAsync(PluginPageViewModel page)
    {
        await _tabStartGate.WaitAsync();
        try
        {
            string id = page.PluginId;
            if (page.IsClosed || !page.IsTabActive) return null;
            if (_pluginsHeld || OperationHolds(id)) return new PluginStartResult(false, "EKLENTI_ISLEM_SURUYOR");

            await MakeRoomAsync(id);
            // Rechecked because the user may have closed or left the tab while `MakeRoomAsync` was
            // awaited.
            if (page.IsClosed || !page.IsTabActive) return null;

            return await _plugins!.StartAsync(id, CancellationToken.None);
        }
        finally
        {
            _tabStartGate.Release();
        }
    }

    /// <summary>
    /// Stops the plugin in any state and returns whether it was running beforehand. Only plugins
    /// that were running are recorded in `_updatePlaces`.
    /// </summary>
    private async Task<bool> StopForOperationAsync(string id, bool keepPlace = false)
    {
        await _tabStartGate.WaitAsync();
        try
        {
            PluginState state = _plugins!.State(id);
            bool running = state is PluginState.Starting or PluginState.Running or PluginState.Restarting;
            if (running && keepPlace) _updatePlaces.Add(id);

            await _plugins.StopAsync(id);
            return running;
        }
        finally
        {
            _tabStartGate.Release();
        }
    }

    /// <summary>
    /// Drops at most one page per call, and only when more than 4 pages are live. The candidate is
    /// the least recently active page that is neither selected nor dirty; if all other live pages
    /// are dirty, nothing is dropped.
    /// </summary>
    internal void TrimLivePages()
    {
        AppTabViewModel[] live = Tabs.Where(t => t.Page is { HasLivePage: true }).ToArray();
        if (live.Length <= 4) return;

        live.Where(t => !t.IsSelected && !t.Page!.IsDirty)
            .OrderBy(t => t.LastActiveAt)
            .FirstOrDefault()?.Page!.DropPage();
    }

    public void PluginDirtyChanged(string id, bool dirty) => TabFor(id)?.Page?.SetDirty(dirty);

    public void PluginExternalLinkOff(string id)
    {
        ShowToast("Dış bağlantı izni kapalı. İzni Pusula'nın Ayarlar › Uygulamalar bölümünden açabilirsiniz.", ToastKind.Info);
    }

    /// <summary>
    /// The tab list is saved before selection, so the persisted list already includes the new tab.
    /// </summary>
    internal AppTabViewModel OpenAppTab(PluginInstalled installed, PluginMenuItem? item)
    {
        AppTabViewModel tab = AddTab(installed, item);
        SaveTabs();
        SelectTab(tab);
        return tab;
    }

    /// <summary>
    /// Saved ids are reopened in order. Ids whose install is missing, or whose installed version is
    /// withdrawn, are skipped, and the list is rewritten only when something was skipped.
    /// </summary>
    private void RestoreTabs()
    {
        if (!PluginsAvailable) return;

        PluginManager manager = _plugins!.Manager;
        bool dropped = false;
        foreach (string id in SafeLoadSettings().OpenTabs ?? Array.Empty<string>())
        {
            PluginInstalled? installed = manager.Store.Installed(id);
            if (installed is not null && manager.Standing(id, installed.Manifest.Version) != PluginStanding.Withdrawn)
            {
                AddTab(installed, FirstMenu(installed));
            }
            else
            {
                dropped = true;
            }
        }

        if (dropped) SaveTabs();
    }

    private void SaveTabs()
    {
        // Settings are reloaded and only `OpenTabs` is replaced, so other settings written in the
        // meantime survive.
        Persist(() => _store.SaveSettings(SafeLoadSettings() with
        {
            OpenTabs = Tabs.Where(t => !t.IsPusula).Select(t => t.Key).ToArray(),
        }));
    }

    /// <summary>
    /// Neither saves nor selects; callers decide that. The title comes from the manifest name and
    /// the icon from the first menu item.
    /// </summary>
    private AppTabViewModel AddTab(PluginInstalled installed, PluginMenuItem? item)
    {
        var page = new PluginPageViewModel(this, installed.Id, item, _plugins!);
        page.ApplyInstalled(installed);
        var tab = new AppTabViewModel(this, page, installed.Manifest.Name, FirstIcon(installed));
        Tabs.Add(tab);
        OpenAppPages.Add(page);
        return tab;
    }

    /// <summary>
    /// Picks the item with the lowest `Order`, keeping manifest order for ties; returns null when
    /// the manifest has no menu entries.
    /// </summary>
    private static PluginMenuItem? FirstMenu(PluginInstalled installed) =>
        installed.Manifest.Entries.Menu.OrderBy(m => m.Order).FirstOrDefault();

    private static string? FirstIcon(PluginInstalled installed) => FirstMenu(installed)?.Icon;

    private void DropTab(AppTabViewModel tab)
    {
        // The page is closed before it leaves the collections, then the shorter list is persisted.
        tab.Page!.CloseTab();
        Tabs.Remove(tab);
        OpenAppPages.Remove(tab.Page);
        SaveTabs();
    }

    private AppTabViewModel? TabFor(string id) => Tabs.FirstOrDefault(t => !t.IsPusula && t.Key == id);

    internal void LivePageGone(PluginPageViewModel page)
    {
        string id = page.PluginId;
        // Acts only for the tab's current page, with an update deferred and the catalog stopping
        // the installed version; the update is then started without awaiting.
        if (TabFor(id)?.Page != page || !_deferredUpdates.Contains(id) || !CatalogStopsInstalled(id)) return;

        _deferredUpdates.Remove(id);
        if (_pluginCards.TryGetValue(id, out var card) && card is { Update: not null, Phase: PluginCardPhase.Idle })
        {
            ApplyAutomaticUpdateAsync(card);
        }
    }

    /// <summary>
    /// Unlike `CloseTab`, this closes without a dirty-page prompt, and moves selection to the
    /// Pusula tab first.
    /// </summary>
    private void CloseTabFor(string id)
    {
        AppTabViewModel? tab = TabFor(id);
        if (tab is null) return;

        if (tab.IsSelected) SelectTab(Tabs[PusulaTabIndex]);
        DropTab(tab);
    }

    private void SyncTabs(IReadOnlyList<PluginInstalled> installed)
    {
        foreach (AppTabViewModel tab in Tabs.Where(t => !t.IsPusula))
        {
            PluginInstalled? current = installed.FirstOrDefault(p => p.Id == tab.Key);
            // Only tabs whose installed manifest hash differs from the page's `Revision` are
            // refreshed. Tabs with no matching install are left unchanged.
            if (current is not null && current.Pointer.ManifestSha256 != tab.Page!.Revision)
            {
                tab.Page.ApplyInstalled(current);
                tab.Update(current.Manifest.Name, FirstIcon(current));
            }
        }
    }

    private bool RunsInBackground(string id)
    {
        try
        {
            // Both the manifest's background flag and the granted `arkaplan.calis` permission
            // (ordinal match) are required. A read failure counts as false, so the plugin gets
            // stopped.
            return (_plugins!.Manager.Store.Installed(id)?.Manifest.Lifecycle.Background ?? false)
                && _plugins.Granted(id).Contains("arkaplan.calis", StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public BraviVo.Core.InvoiceTemplates.TemplateStore TemplateStore
    {
        // Created lazily on first read; a value assigned beforehand is used instead.
        get => _templateStore ??= new BraviVo.Core.InvoiceTemplates.TemplateStore(DefaultTemplateRoot(IsDemoMode));
        set => _templateStore = value;
    }

    public DateTimeOffset UtcNow => _clock.UtcNow;

    /// <summary>
    /// In demo mode each process gets its own temp folder, keyed by process id, so parallel demo
    /// runs do not share templates.
    /// </summary>
    public static string DefaultTemplateRoot(bool demo) => demo
        ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BraviVo-demo-sablonlar", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture))
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BraviVo", "Şablonlar");

    public (string Path, byte[] Bytes)? OpenFile(string title, string filter) => _dialogs.OpenFile(title, filter);

    public void OpenFolder(string path)
    {
        if (!_dialogs.OpenFolder(path)) _dialogs.Inform("Fatura şablonları", "Klasör açılamadı. (Kod: TEMPLATE_FOLDER_OPEN_FAILED)");
    }

    public event EventHandler? TermsDeclined;

    /// <summary>
    /// The in-memory `_termsAccepted` flag short-circuits the settings read once accepted in this
    /// session.
    /// </summary>
    public bool TermsAcceptanceNeeded => TermsEnabled && !IsDemoMode && !_termsAccepted
        && !TermsTexts.Accepts(SafeLoadSettings().TermsAcceptedVersion);

    public bool ShowTermsLink => TermsEnabled && !IsDemoMode;

    internal void ShowAppsTerms()
    {
        if (ShowTermsLink) _dialogs.ShowTerms(acceptance: false, true);
    }

    public RelayCommand ShowTermsCommand => _showTerms ??= new RelayCommand(() =>
    {
        if (ShowTermsLink) _dialogs.ShowTerms(acceptance: false, PluginsAvailable);
    });

    /// <summary>
    /// `_askingTerms` blocks a second dialog while one is open; that nested call returns false
    /// without raising `TermsDeclined`.
    /// </summary>
    public bool EnsureTermsAccepted()
    {
        if (!TermsAcceptanceNeeded) return true;
        if (_askingTerms) return false;

        _askingTerms = true;
        try
        {
            bool fullText = PluginsAvailable;
            var result = _dialogs.ShowTerms(acceptance: true, apps: fullText);
            if (result == DialogResultKind.Confirm)
            {
                _termsAccepted = true;
                var when = _clock.UtcNow;
                // The stored version matches the text actually shown, full or short depending on
                // `PluginsAvailable`.
                string version = TermsTexts.VersionFor(fullText);
                Persist(() => _store.SaveSettings(SafeLoadSettings() with
                {
                    TermsAcceptedVersion = version,
                    TermsAcceptedAt = when,
                }));
                _log.Write(DiagnosticLevel.Info, "koşullar", $"Kullanım koşulları kabul edildi (sürüm {version}).");
                OnPropertyChanged(nameof(TermsAcceptanceNeeded));
                return true;
            }

            TermsDeclined?.Invoke(this, EventArgs.Empty);
            return false;
        }
        finally
        {
            _askingTerms = false;
        }
    }

    /// <summary>
    /// Non-null only when both the version and the time were stored.
    /// </summary>
    public (string Version, DateTimeOffset At)? TermsAcceptance =>
        SafeLoadSettings() is { TermsAcceptedVersion: { } version, TermsAcceptedAt: { } at }
            ? (version, at) : null;

    public bool KeepRunningInTray
    {
        // Demo mode always reports false, and its setter ignores writes. Setting the current value
        // again neither saves nor logs.
        get => !IsDemoMode && SafeLoadSettings().KeepRunningInTray;
        set
        {
            if (IsDemoMode || SafeLoadSettings().KeepRunningInTray == value) return;
            Persist(() => _store.SaveSettings(SafeLoadSettings() with{KeepRunningInTray=value}));
            _log.Write(DiagnosticLevel.Info, "ayarlar",
                "Kapatınca saatin yanında çalışma: " + (value ? "açık" : "kapalı"));
            OnPropertyChanged(nameof(KeepRunningInTray));
        }
    }

    public bool OpenOnCardInsert
    {
        get { return !IsDemoMode && SafeLoadSettings().OpenOnCardInsert; }
        set
        {
            if (IsDemoMode || SafeLoadSettings().OpenOnCardInsert == value) return;
            Persist(() => _store.SaveSettings(SafeLoadSettings() with{OpenOnCardInsert = value}));
            _log.Write(DiagnosticLevel.Info, "ayarlar",
                "Kart takılınca açılma: " + (value ? "açık" : "kapalı"));
            OnPropertyChanged(nameof(OpenOnCardInsert));
        }
    }

    public bool CanStartWithWindows => _startup is not null;

    public bool StartWithWindows
    {
        get
        {
            // A missing startup service or a failing read both count as not registered.
            if (_startup is null) return false;
            try
            {
                return _startup.IsRegistered;
            }
            catch (Exception)
            {
                return false;
            }
        }

        set
        {
            if (_startup is null || StartWithWindows == value) return;
            try
            {
                // Settings are written only after registration succeeds. On failure the change
                // event is raised anyway, so a bound toggle snaps back to the real state.
                if (value) _startup.Register(); else _startup.Unregister();
            }
            catch (Exception ex)
            {
                _log.Write(DiagnosticLevel.Warning, "ayarlar",
                    "Windows açılış kaydı değiştirilemedi: " + DiagnosticLine.Describe(ex));
                _dialogs.Inform("Windows açılınca başlat",
                    "Windows açılış ayarı değiştirilemedi. Ayar eski hâlinde kaldı. (Kod: STARTUP_REGISTRATION_FAILED)");
                OnPropertyChanged(nameof(StartWithWindows));
                return;
            }
            Persist(() => _store.SaveSettings(SafeLoadSettings() with{StartWithWindows=value}));
            AddEvent(value?"startup.enabled":"startup.disabled",
                value?"Windows açılınca saatin yanında başlama açıldı.":"Windows açılınca başlama kapatıldı.", EventKind.Settings);
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    /// <summary>Ayar yok + programın kendi kopyası: açılış kaydını bir kez aç (varsayılan); sonraki değişiklikler ayara yazılsın.</summary>
    public void ApplyStartupDefault()
    {
        if (_startup is null) return;
        try
        {
            // Only an installed copy of the program touches the startup registration.
            if (!_startup.IsInstalledCopy) return;
            System.Nullable<bool> pref = SafeLoadSettings().StartWithWindows;
            // A stored choice is re-applied in both directions, re-registering if the entry went
            // missing.
            if (pref.HasValue)
            {
                if (!pref.GetValueOrDefault())
                {
                    if (_startup.IsRegistered) _startup.Unregister();
                }
                else if (!_startup.IsRegistered)
                {
                    _startup.Register();
                    _log.Write(DiagnosticLevel.Info, "ayarlar", "Windows açılış kaydı yeniden yazıldı (kişinin seçimi açık).");
                }
            }
            else
            {
                // With no stored choice, registration is enabled once and `true` is saved, so
                // later launches follow the stored setting.
                if (!_startup.IsRegistered) _startup.Register();
                Persist(() => _store.SaveSettings(SafeLoadSettings() with{StartWithWindows=true}));
                AddEvent("startup.enabled_default", "Windows açılınca saatin yanında başlama açıldı (varsayılan; Ayarlar'dan kapatılabilir).", EventKind.Settings);
            }
        }
        catch (Exception ex)
        {
            _log.Write(DiagnosticLevel.Warning, "ayarlar",
                "Windows açılış kaydı uygulanamadı: " + BraviVo.Core.DiagnosticLine.Describe(ex));
        }
    }

    public bool IsWindowOnScreen
    {
        get => _isWindowOnScreen;
        set
        {
            // Foreground handling runs only when visibility actually changes.
            if (SetProperty(ref _isWindowOnScreen, value))
            {
                OnForegroundChanged();
            }
        }
    }

    public bool HasScannedThisSession => _scannedThisSession;

    public void ShowForInsertedCard()
    {
        NavigateCore("home");
        // An automatic scan happens at most once per session, and only when the command can run.
        if (!HasScannedThisSession && ScanCommand.CanExecute(null))
            ScanCommand.Execute(null);
    }

    public static readonly System.TimeSpan ScanTimeout = TimeSpan.FromSeconds(30);
    public static readonly System.TimeSpan SnapshotLifetime = TimeSpan.FromMinutes(10);
    public static readonly System.TimeSpan PluginCatalogInterval = TimeSpan.FromDays(1);    // Eklenti güncellemesi
    public static readonly System.TimeSpan PluginListReadInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Start failure codes compared with ordinal matching.
    /// </summary>
    private static readonly HashSet<string> EnvironmentStartCodes = new(StringComparer.Ordinal)
    {
        "PYCOMP_NOT_INSTALLED", "EKLENTI_PG_YOK", "EKLENTI_COK_FAZLA_CALISAN",
        "EKLENTI_CALISTIRICI_HAZIR_DEGIL", "NODECOMP_NOT_INSTALLED", "NODECOMP_ESKI", "GOC_BEKLIYOR",
    };
    public static readonly System.TimeSpan TabStartDelay = TimeSpan.FromMilliseconds(300);

    private async System.Threading.Tasks.Task ObserveAllAppsAsync()
    {
        // Idle desktop cards are observed concurrently. Only after all of them finish is
        // `_appsObserved` set and the pages refreshed; the home page is refreshed only if it is
        // the current page.
        await Task.WhenAll(AppCards.Where(c => c.IsDesktop && c.Phase == AppCardPhase.Idle).Select(ObserveAppAsync));

        _appsObserved = true;
        RefreshAppsPage();
        if (CurrentPage is HomePageViewModel home) home.Refresh();
    }

    private sealed partial record CardFacts(RegisterCardReading Reading, string Holder, string FirmTitle, bool OwnerIsTaxNumber, bool Trusted = false);
}
