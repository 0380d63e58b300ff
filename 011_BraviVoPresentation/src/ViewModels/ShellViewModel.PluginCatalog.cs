/*
 * Reads the app catalog, rebuilds one card per known plugin id and the plugin menu entries, and
 * stops installed plugins that the catalog or signer checks no longer allow. RefreshPluginsAsync
 * and ReadAppListAsync both go through ReadCatalogAsync, which shares one in-flight
 * ReadCatalogCoreAsync task. That task then calls RebuildPlugins and EnforceCatalogAsync. After a
 * successful read, RefreshPluginsAsync applies automatic updates and then, outside the blocked
 * window, checks the Node component. The flags _pluginRefreshing, _pluginUpdating and
 * _nodeChecking guard against overlapping work, and RaisePlugins pushes every derived property to
 * the bindings after each change.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// PluginCatalogAction compares PluginCatalogNote against this same constant to pick its button
    /// label, so both stay in step when the text changes.
    /// </summary>
    const string CatalogNotReadNote = "Uygulama listesi henüz alınmadı. Kurulabilir uygulamaları görmek için listeyi alın.";

    /// <summary>
    /// Ordering by a bool puts false first, so installed cards come before the rest, each group
    /// sorted by name in the current culture. A new array is built on every get.
    /// </summary>
    public IReadOnlyList<PluginCardViewModel> PluginCards
        => _pluginCards.Values.OrderBy(c => c.Installed is null).ThenBy(c => c.Name, StringComparer.CurrentCulture).ToArray();

    public bool HasPluginCards => _pluginCards.Count > 0;

    /// <summary>
    /// A note stored by the last rebuild wins. Otherwise the not-read note appears only when a
    /// manager exists, its catalog is null and no read is running. During the very first read this
    /// yields null, so the loading text shows instead.
    /// </summary>
    public string? PluginCatalogNote
        => _pluginCatalogNote ?? (_plugins?.Manager is { Catalog: null } && !_pluginRefreshing ? CatalogNotReadNote : null);

    public bool HasPluginCatalogNote => PluginCatalogNote is not null;

    /// <summary>
    /// Any note other than the not-read one (a failed read or an expired list) gets the retry
    /// label.
    /// </summary>
    public string PluginCatalogAction => PluginCatalogNote == CatalogNotReadNote ? "Listeyi al" : "Yeniden dene";

    public bool PluginCatalogFailed { get; private set; }

    /// <summary>
    /// True only while the first read runs. A refresh over an existing catalog keeps the current
    /// cards on screen.
    /// </summary>
    public bool PluginCatalogLoading => _pluginRefreshing && _plugins?.Manager.Catalog is null;

    public string PluginLoadingText => "Uygulama listesi alınıyor…";

    public bool PluginComponentGateVisible => _pendingPluginInstall is not null && _componentNeed == ComponentNeed.Plugin;

    internal IReadOnlyList<NavItemViewModel> PluginNavigation => _pluginNav;

    void Post(Action action)
    {
        // Runs inline when no context was captured or we are already on it. Otherwise the action
        // is queued and runs after Post returns.
        if (_pluginContext is null || SynchronizationContext.Current == _pluginContext) action();
        else _pluginContext.Post(_ => action(), null);
    }

    void OnPluginStateChanged(string id)
    {
        // Only an existing card gets its run state updated, but the tab page for the id is
        // refreshed either way.
        if (_pluginCards.TryGetValue(id, out var card) && _plugins is not null) card.SetRun(_plugins.State(id));
        TabFor(id)?.Page?.Refresh();
    }

    internal void RebuildPlugins()
    {
        // RebuildPlugins does nothing without a plugin host.
        if (_plugins is null) return;
        var manager = _plugins.Manager;
        IReadOnlyList<PluginInstalled> installed;
        IReadOnlyList<PluginLeftover> leftovers;
        try
        {
            installed = manager.Store.List();
            leftovers = manager.Store.Leftovers();
            _pluginStoreFailed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            installed = Array.Empty<PluginInstalled>();
            leftovers = Array.Empty<PluginLeftover>();
            // Store read errors are treated as an empty store. The error is logged only on the
            // first failure in a row, because _pluginStoreFailed is reset on the next successful
            // read.
            if (!_pluginStoreFailed) _log.Write(DiagnosticLevel.Error, "eklentiler", "Uygulama deposu okunamadı: " + DiagnosticLine.Describe(ex));
            _pluginStoreFailed = true;
        }

        // Card ids are: installed ids, catalog entries that are not withdrawn, withdrawn entries
        // only if already installed, leftovers, and box apps. For example, a withdrawn entry that
        // is not installed gets no card, while a withdrawn but installed one keeps its card.
        var ids = new HashSet<string>(installed.Select(p => p.Id), StringComparer.Ordinal);
        var catalog = manager.Catalog;
        if (catalog is not null)
            foreach (var entry in catalog.Plugins)
                if (!entry.Withdrawn || ids.Contains(entry.Id)) ids.Add(entry.Id);
        foreach (var leftover in leftovers) ids.Add(leftover.Id);
        /* Kutu uygulamaların, geri çekilmedikçe, her zaman bir kartı olur. */
        foreach (var box in Catalog.Apps.Apps.Where(a => a.IsBox))
        {
            var entry = manager.Catalog?.Find(box.Id);
            // A box app with no catalog entry (catalog unread, or the id not listed) still gets a
            // card.
            if (entry is null || !entry.Withdrawn || ids.Contains(box.Id)) ids.Add(box.Id);
        }

        // "Fresh" means the catalog was read, has not expired, and the last read did not fail. The
        // same value goes to every card.
        var fresh = manager.Catalog is not null && !manager.CatalogExpired && !PluginCatalogFailed;
        // The keys are snapshotted with ToArray because removing from the dictionary while
        // enumerating it would throw.
        foreach (var removed in _pluginCards.Keys.Where(k => !ids.Contains(k)).ToArray()) _pluginCards.Remove(removed);
        foreach (var id in ids)
        {
            // Existing card objects are reused and refreshed through Set, so bound views keep the
            // same instance. A plugin that is not installed gets Fine standing and no
            // failed-version lookup.
            if (!_pluginCards.TryGetValue(id, out var card)) _pluginCards[id] = card = new PluginCardViewModel(this, id);
            var one = installed.FirstOrDefault(p => p.Id == id);
            card.Set(one, manager.Catalog?.Find(id),
                one is null ? PluginStanding.Fine : manager.Standing(id, one.Manifest.Version),
                _plugins.State(id), leftovers.FirstOrDefault(l => l.Id == id), one is null ? null : manager.Store.FailedVersion(id), Catalog.Apps.Find(id), fresh, _pluginStoreFailed);
        }

        // A failed read takes priority over an expired list. When neither applies the note is
        // null, and PluginCatalogNote falls back to its not-read check.
        _pluginCatalogNote = PluginCatalogFailed ? "Uygulama listesi alınamadı. İnternet bağlantınızı denetleyip tekrar deneyin."
            : manager.Catalog is not null && manager.CatalogExpired ? "Uygulama listesi güncel değil: kurulu uygulamalar çalışır, yeni kurulum ve güncelleme yapılamaz." : null;

        // Installed plugins whose version is withdrawn contribute no entries. Each manifest menu
        // item becomes one entry with id prefix + plugin id + ":" + item id, sorted by Order then
        // label. The always-in-menu entries are appended after them, unsorted.
        _pluginNav = installed.Where(p => manager.Standing(p.Id, p.Manifest.Version) != PluginStanding.Withdrawn)
            .SelectMany(p => p.Manifest.Entries.Menu.Select(m => (Plugin: p, Item: m)))
            .OrderBy(x => x.Item.Order).ThenBy(x => x.Item.Label, StringComparer.CurrentCulture)
            .Select(x => new NavItemViewModel(PluginNavPrefix + x.Plugin.Id + ":" + x.Item.Id, x.Item.Label,
                new RelayCommand(() => OpenPluginMenu(x.Plugin.Id, x.Item.Id)), x.Item.Icon))
            .Concat(AlwaysInMenu(manager, installed))
            .ToArray();
        // Clearing the cached groups makes NavigationGroups recompute on its next read.
        _navigationGroups = null;
        OnPropertyChanged(nameof(NavigationGroups));
        RaisePlugins();
        UpdateNavigation();
        // Tabs are synced against the same installed list the cards were built from.
        SyncTabs(installed);
    }

    /* Menüde her zaman yer alan uygulamalar; geri çekilmiş olanlar gösterilmez. */
    IEnumerable<NavItemViewModel> AlwaysInMenu(PluginManager manager, IReadOnlyList<PluginInstalled> installed)
    {
        // Ids with no app entry are skipped. An installed app shows unless its version is
        // withdrawn. An app that is not installed shows unless the catalog marks it withdrawn, so
        // an unread catalog still shows it.
        foreach (var id in AppSupport.AlwaysInMenuIds)
        {
            var entry = Catalog.Apps.Find(id);
            if (entry is null) continue;
            var one = installed.FirstOrDefault(p => p.Id == id);
            var present = one is not null ? manager.Standing(id, one.Manifest.Version) != PluginStanding.Withdrawn
                                          : manager.Catalog?.Find(id) is not { Withdrawn: true };
            if (!present) continue;
            yield return new NavItemViewModel(PluginNavPrefix + id + ":ana", entry.Name,
                new RelayCommand(() => MenuWork = OpenFromMenuAsync(id)), "cari");
        }
    }

    /// <summary>
    /// True when apps can be managed, the cari-takip card exists, and its status is null or has a
    /// non-default Installation value.
    /// </summary>
    internal bool CariTakipOnThisComputer
        => CanManageApps && Card("cari-takip") is { } card && (card.Status is null || card.Status.Installation != default);

    void RaisePlugins()
    {
        // Every property derived from cards or catalog state is raised together, because each
        // getter reads several shared fields.
        foreach (var property in new[] { nameof(PluginCards), nameof(HasPluginCards),
                 nameof(PluginCatalogNote), nameof(HasPluginCatalogNote), nameof(PluginCatalogAction), nameof(PluginCatalogLoading),
                 nameof(PluginComponentGateVisible),
                 nameof(PluginsAvailable), nameof(ShowTabStrip),
                 nameof(ComponentSectionNote) })
            OnPropertyChanged(property);
        // Only the page on screen is refreshed: the apps page, or the settings page when its apps
        // tab is open.
        if (CurrentPage is AppsPageViewModel apps) apps.Refresh();
        else if (CurrentPage is SettingsPageViewModel settings && settings.IsAppsTab) settings.RefreshAppSettings();
    }

    public bool RunPeriodicPluginCheck()
    {
        // Returns true only when it actually starts a refresh. Before that it checks the host, any
        // running read, the interval, and that at least one plugin is installed.
        if (_plugins is null || _pluginRefreshing) return false;
        if (_pluginCatalogReadAt is { } read && _clock.UtcNow - read < PluginCatalogInterval) return false;
        // A store that cannot be read, or one with nothing installed, skips the periodic check.
        // The refresh is fire-and-forget.
        try { if (_plugins.Manager.Store.List().Count == 0) return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        _ = RefreshPluginsAsync();
        return true;
    }

    /* Katalog okunur, güncellemesi olan kartlar otomatik güncellenir, ardından (beyanname haftası hariç)
       Node bileşeni denetlenir. */
    public async Task RefreshPluginsAsync()
    {
        if (_plugins is null) return;
        // Stamped before reading, so a failed read still counts toward the periodic interval. By
        // contrast, _pluginListReadAt is only set on success.
        _pluginCatalogReadAt = _clock.UtcNow;
        var ok = await ReadCatalogAsync();
        // Automatic updates run only after a successful read and never overlap, thanks to
        // _pluginUpdating.
        if (ok && !_pluginUpdating)
        {
            _pluginUpdating = true;
            try { await ApplyAutomaticUpdatesAsync(); }
            finally { _pluginUpdating = false; }
        }
        // The component check runs even when the catalog read failed.
        if (!PluginUpdateWindow.AllowsComponentUpdate(_clock.UtcNow))
            _log.Write(DiagnosticLevel.Info, "eklentiler", "Beyanname haftası: bileşen güncellemesi denetimi ertelendi");
        else await CheckNodeComponentAsync();
    }

    string[] NodePluginIds()
    {
        // Store errors yield an empty list, which makes the Node check and component restarts
        // return early.
        try { return _plugins!.Manager.Store.List()
            .Where(p => PluginRequirements.For(p.Manifest).NeedsNode)
            .Select(p => p.Id).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    bool IsRunningNow(string id)
    {
        var state = _plugins!.State(id);
        // Starting and Unresponsive count as running, the same set EnforceCatalogAsync stops.
        return state is PluginState.Starting or PluginState.Running or PluginState.Unresponsive;
    }

    async Task CheckNodeComponentAsync()
    {
        var host = _plugins;
        // _nodeChecking prevents overlapping checks. With no Node plugins installed, neither the
        // check nor catalog enforcement runs here.
        if (host is null || _nodeChecking) return;
        var ids = NodePluginIds();
        if (ids.Length == 0) return;
        _nodeChecking = true;
        try
        {
            NodeComponentCheck check;
            // I/O, network, cancellation and state errors become a check carrying the
            // COMPONENT_IO_ERROR code, so logging and enforcement still proceed.
            try { check = await host.CheckNodeComponentAsync(CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException or InvalidOperationException or UnauthorizedAccessException)
            { check = new NodeComponentCheck("COMPONENT_IO_ERROR", null, false); }
            _log.Write(check.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error, "eklentiler", "Node bileşeni: " + check.Code + (check.Version is { } v ? " " + v : ""));
            var name = NodeBoxName(ids);
            // A pending update offers a restart action, and a rollback shows an error.
            // EnforceCatalogAsync runs in every case.
            if (check.Pending) ShowToast(PluginTexts.NodeUpdateReady(name), ToastKind.Info, "Node bileşeni güncellemesi hazır: " + check.Version,
                "Yeniden başlat", new AsyncRelayCommand(RestartForNodeComponentAsync));
            else if (check.RolledBack) ShowToast(PluginTexts.NodeUpdateRolledBack(name), ToastKind.Error);
            await EnforceCatalogAsync();
        }
        finally { _nodeChecking = false; }
    }

    /* Bildirimde, tercihen çalışan uygulamanın adı gösterilir. */
    string NodeBoxName(IReadOnlyList<string> ids)
        => ids.Select(id => _pluginCards.GetValueOrDefault(id)).Where(c => c is not null && IsRunningNow(c.Id)).Select(c => c!.Name).FirstOrDefault()
           ?? _pluginCards.GetValueOrDefault(ids[0])?.Name ?? ids[0];

    /// <summary>
    /// Every kind other than "python", including "node", takes the Node path in
    /// RestartForComponentAsync.
    /// </summary>
    internal Task RestartForNodeComponentAsync() => RestartForComponentAsync("node");

    /* Bileşeni kullanan uygulamalar durdurulur, bileşen uygulanır ve işlem sırasında kapatılmamış
       olanlar yeniden başlatılır. */
    async Task RestartForComponentAsync(string kind)
    {
        var host = _plugins;
        if (host is null) return;
        var python = kind == "python";
        var cards = (python ? PythonPluginIds() : NodePluginIds()).Select(id => _pluginCards.GetValueOrDefault(id))
            .OfType<PluginCardViewModel>().Where(c => !c.IsBusy).ToArray();
        if (cards.Length == 0) return;
        var name = cards.FirstOrDefault(c => IsRunningNow(c.Id))?.Name ?? cards[0].Name;
        foreach (var card in cards) card.SetComponentPhase(kind, 1);
        var ran = new List<string>();
        try
        {
            foreach (var card in cards)
                if (await StopForOperationAsync(card.Id)) ran.Add(card.Id);
            NodeComponentCheck applied;
            try { applied = python ? await host.ApplyPythonComponentAsync(CancellationToken.None)
                                   : await host.ApplyNodeComponentAsync(CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or TaskCanceledException)
            { applied = new NodeComponentCheck("COMPONENT_IO_ERROR", null, false); }
            _log.Write(applied.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error, "eklentiler",
                (python ? "Python" : "Node") + " bileşeni uygulandı: " + applied.Code + (applied.Version is { } version ? " " + version : ""));
            // Apps closed during the operation are not restarted. A failed start is only logged.
            foreach (var id in ran.Where(id => !ClosedDuringOperation(id)))
            {
                _pluginCards.GetValueOrDefault(id)?.SetPhase(PluginCardPhase.Starting);
                var started = await host.StartAsync(id, CancellationToken.None);
                if (!started.Ok) _log.Write(DiagnosticLevel.Error, "eklentiler", (python ? "Python" : "Node") + " güncellemesinden sonra başlamadı: " + id + " " + started.Code);
            }
            if (applied.RolledBack) ShowToast(PluginTexts.NodeUpdateRolledBack(name), ToastKind.Error);
        }
        finally
        {
            // Runs even if applying or starting throws: each card goes back to idle, its tab is
            // told the operation ended, and FinishOperationAsync is awaited.
            foreach (var card in cards)
            {
                card.SetPhase(PluginCardPhase.Idle);
                TabFor(card.Id)?.Page?.OperationEnded();
                await FinishOperationAsync(card.Id);
            }
        }
    }

    /* Uygulama listesini okur; zorlanmadıkça aralık dolmadan yeniden okumaz. */
    public Task ReadAppListAsync(bool force = false)
    {
        if (!PluginsAvailable) return Task.CompletedTask;
        // _pluginListReadAt is set only on success, so after a failed read the next call reads
        // again even without force.
        if (!force && _pluginListReadAt is { } read && _clock.UtcNow - read < PluginListReadInterval) return Task.CompletedTask;
        return ReadCatalogAsync();
    }

    Task<bool> ReadCatalogAsync()
    {
        if (_plugins is null) return Task.FromResult(false);
        // Concurrent callers share the same unfinished task. A new read starts only once the
        // previous one has completed.
        if (_pluginRead is { IsCompleted: false } read) return read;
        return _pluginRead = ReadCatalogCoreAsync();
    }

    async Task<bool> ReadCatalogCoreAsync()
    {
        _pluginRefreshing = true;
        PluginRefreshCommand.RaiseCanExecuteChanged();
        // Raised before awaiting, so PluginCatalogLoading shows while the first read runs.
        RaisePlugins();
        try
        {
            PluginCatalogRefresh refresh;
            try { refresh = await _plugins!.Manager.RefreshCatalogAsync(CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException or InvalidOperationException)
            { refresh = new PluginCatalogRefresh(false, "EKLENTI_KATALOG_ALINAMADI", false); }
            /* Okunamayan liste "liste okundu" sayılmaz, bir sonraki seferde yeniden okunur. */
            PluginCatalogFailed = !refresh.Ok;
            _log.Write(refresh.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error, "eklentiler", "Katalog: " + refresh.Code);
            // Cleared before RebuildPlugins so the not-read note sees the final state. The finally
            // block clears it again for the exception path.
            _pluginRefreshing = false;
            if (refresh.Ok) _pluginListReadAt = _clock.UtcNow;
            RebuildPlugins();
            // The result is returned only after enforcement, so callers awaiting the read also
            // wait for any stops.
            await EnforceCatalogAsync();
            return refresh.Ok;
        }
        finally
        {
            _pluginRefreshing = false;
            PluginRefreshCommand.RaiseCanExecuteChanged();
            RaisePlugins();
        }
    }

    /* Menüden açılışta uygulama listesi okunur; liste alınamadıysa ya da süresi geçtiyse kurulum başlatılmaz. */
    internal async Task OpenFromMenuAsync(string id)
    {
        // Cheap checks come first; the catalog is only read when a card exists, is not busy and is
        // not already waiting to install.
        if (!ShowPluginCard(id)) return;
        if (!_pluginCards.TryGetValue(id, out var card) || card.IsBusy || _pendingPluginInstall == id) return;
        await ReadCatalogAsync();
        if (PluginCatalogFailed || _plugins is null || _plugins.Manager.CatalogExpired) return;
        /* Okuma beklerken ekran değiştiyse kurulum başlatılmaz. */
        if (CurrentPage is not AppsPageViewModel) return;
        // cetele is not installed from the menu when cari-takip is present on this computer.
        if (id == "cetele" && CariTakipOnThisComputer) return;
        // The card is looked up again after the await, since a rebuild may have removed it or
        // changed its state. Installation starts only when its primary action is the install
        // label.
        if (!_pluginCards.TryGetValue(id, out card) || card.IsBusy || _pendingPluginInstall == id || card.PrimaryAction != "Yükle") return;
        await ((AsyncRelayCommand)card.PrimaryCommand).ExecuteAsync();
    }

    /* Katalog okunduktan sonra: imzası tanınmayan, güncellemesi zorunlu ya da geri çekilmiş çalışan uygulamalar durdurulur. */
    async Task EnforceCatalogAsync()
    {
        var host = _plugins;
        IReadOnlyList<PluginInstalled> installed;
        // If the store cannot be read, enforcement returns without rebuilding.
        try { installed = host!.Manager.Store.List(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var p in installed)
        {
            var signerKnown = host!.Manager.SignerStands(p.Id);
            var refusal = signerKnown ? host.RuntimeSignerRefusal(p.Manifest) : null;
            var standing = host.Manager.Standing(p.Id, p.Manifest.Version);
            // A plugin keeps running only with a known signer, no runtime refusal, and a standing
            // other than UpdateRequired or Withdrawn.
            if (signerKnown && refusal is null && standing is not (PluginStanding.UpdateRequired or PluginStanding.Withdrawn)) continue;
            // Reason priority: an unknown signer gives the integrity code, then the runtime
            // refusal, then the withdrawn or update-required code.
            var reason = signerKnown ? (refusal ?? (standing == PluginStanding.Withdrawn ? "EKLENTI_SURUM_IPTAL" : "EKLENTI_GUNCELLEME_GEREKLI"))
                                     : "EKLENTI_KOD_BUTUNLUK";
            // The tab is invalidated even when the plugin is not running; only running states are
            // stopped.
            TabFor(p.Id)?.Page?.Invalidate(reason);
            var state = host.State(p.Id);
            if (state is PluginState.Starting or PluginState.Running or PluginState.Unresponsive)
            {
                var cause = !signerKnown ? "İmza anahtarı iptal edildi"
                    : refusal is not null ? "Bileşenin imza anahtarı iptal edildi" : "Katalog sürümü kapattı";
                _log.Write(DiagnosticLevel.Error, "eklentiler", cause + ", durduruldu: " + p.Id + " " + p.Manifest.Version + " (" + reason + ")");
                await host.StopAsync(p.Id);
            }
        }
        // Rebuilt after any stops so cards show the new run states.
        RebuildPlugins();
    }

    async Task ApplyAutomaticUpdatesAsync()
    {
        // Cards are snapshotted because updates can change them. Only cards with an update and an
        // idle phase are taken.
        foreach (var card in _pluginCards.Values.Where(c => c.Update is not null && c.Phase == PluginCardPhase.Idle).ToArray())
        {
            // The window is checked per card, because the check also takes the card's standing
            // into account.
            if (!PluginUpdateWindow.AllowsAutomatic(_clock.UtcNow, card.Standing))
            { _log.Write(DiagnosticLevel.Info, "eklentiler", "Beyanname haftası: otomatik güncelleme ertelendi: " + card.Id + " " + card.Update!.Version); continue; }
            await ApplyAutomaticUpdateAsync(card);
        }
    }
}
