/*
 * Runs the shell's plugin operations: installs and updates, removal and data deletion, permission
 * and notice settings, and pausing plugins that use the database while a component is being
 * installed. Install and automatic update both go through PrepareAsync, which registers a
 * cancellation source for the plugin id, and then through CommitAsync, whose finally block ends
 * the operation whether the commit succeeds or throws. Shared sets track updates waiting for
 * consent, deferred updates and running automatic updates, plus one pending install that
 * ContinuePluginInstall resumes. StopPluginsForComponentAsync is meant to be followed by
 * RestartPluginsAfterComponent. A hold counter and the tab start gate stop a restart from racing a
 * newer hold or a tab start.
 */
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Bir uygulamanın güncellemesini kendiliğinden uygular. Sayfası açık ve
    /// çalışıyorsa güncelleme ertelenir; onay ya da Python bileşeni gerektiren
    /// sürüm not edilir ve kullanıcıya bırakılır. Aynı uygulama için ikinci
    /// bir otomatik güncelleme başlamaz.
    /// </summary>
    private async Task ApplyAutomaticUpdateAsync(PluginCardViewModel card)
    {
        string target = card.Id + "@" + card.Update!.Version;
        if (_pluginConsentNeeded.Contains(target)) return;
        // A page that is open and live must not be replaced under the user. The id is remembered
        // in _deferredUpdates, and nothing is prepared.
        PluginPageViewModel? page = TabFor(card.Id)?.Page;
        if (page is not null && page.HasLivePage)
        {
            _deferredUpdates.Add(card.Id);
            return;
        }
        // HashSet.Add returns false when the id is already present, so a second automatic update
        // for the same plugin returns here. The finally block below always frees the id again.
        if (!_autoUpdating.Add(card.Id)) return;
        try
        {
            // background: true leaves the card's phase and messages alone when preparation fails.
            // The user did not ask for this download.
            Core.Plugins.PluginPrepared? prepared = await PrepareAsync(card, background: true);
            if (prepared is null) return;
            // Updates that need consent or a Python download are never applied silently. The key
            // is recorded so the next pass skips them, and the staged package is discarded.
            if (prepared.NeedsConsent || ComponentToDownload(prepared.Manifest) == "python")
            {
                _pluginConsentNeeded.Add(target);
                _plugins!.Manager.Discard(prepared);
                card.SetPhase(PluginCardPhase.Idle);
                return;
            }
            // Preparation awaited, so the user may have opened the plugin in the meantime. The
            // page is checked again before committing, and the prepared package is thrown away if
            // it is now live.
            page = TabFor(card.Id)?.Page;
            if (page is not null && page.HasLivePage)
            {
                _plugins!.Manager.Discard(prepared);
                _deferredUpdates.Add(card.Id);
                return;
            }
            await CommitAsync(card, prepared, null, automatic: true);
        }
        finally
        {
            _autoUpdating.Remove(card.Id);
        }
    }

    /// <summary>
    /// The card's primary button label picks the action: "Aç" opens, "Tekrar dene" retries, and any
    /// other label installs.
    /// </summary>
    internal async Task PluginPrimaryAsync(PluginCardViewModel card)
    {
        if (card.PrimaryAction == "Aç") await OpenPluginAsync(card.Id);
        else if (card.PrimaryAction == "Tekrar dene") await RetryPluginAsync(card.Id);
        else await InstallPluginAsync(card);
    }

    /// <summary>
    /// Sekme açık değilse önce açılır, sonra sayfadaki işlem yeniden denenir.
    /// </summary>
    private async Task RetryPluginAsync(string id)
    {
        // The page is selected or opened first, so RetryAsync runs on a page that exists. If the
        // tab still cannot be found, the await completes at once.
        AppTabViewModel? existing = TabFor(id);
        if (existing is not null) SelectTab(existing);
        else await OpenPluginAsync(id);
        await (TabFor(id)?.Page?.RetryAsync() ?? Task.CompletedTask);
    }

    /// <summary>
    /// Kurulum: veritabanı bileşeni gerekiyor ve hazır değilse önce o istenir;
    /// hazırlık bitince gerekiyorsa kurulum onayı alınır, sonra paket işlenir.
    /// </summary>
    private async Task InstallPluginAsync(PluginCardViewModel card)
    {
        if (_plugins is null) return;
        // Both checks drop repeated clicks: a busy card, and an install already waiting for the
        // database component. ContinuePluginInstall clears the pending id before calling back in
        // for this reason.
        if (card.IsBusy || _pendingPluginInstall == card.Id) return; // aynı istek tekrar başlamaz
        card.SetMessage(null, error: false);
        // A card without a catalog entry falls back to a fixed set of requirement flags instead of
        // its manifest.
        PluginRequirements install = card.Entry is { } entry
            ? PluginRequirements.For(entry) : new PluginRequirements(true, true, false);
        if (install.NeedsDatabase && ComponentRequiredFor(ComponentNeed.Plugin))
        {
            // Only one pending install is kept. A second card that needs the component replaces
            // the earlier id.
            _pendingPluginInstall = card.Id;
            AskForComponent(ComponentNeed.Plugin);
            _log.Write(BraviVo.Core.DiagnosticLevel.Info, "eklentiler",
                "Kurulum veritabanı bileşenini bekliyor: " + card.Id);
            RaisePlugins();
            return;
        }
        Core.Plugins.PluginPrepared? prepared = await PrepareAsync(card, background: false);
        if (prepared is null) return;
        IReadOnlySet<string>? granted = null;
        // Fresh consent is requested when the package itself needs consent, or when an update
        // would download Python. For updates the dialog receives the permissions already granted.
        if (prepared.NeedsConsent || (prepared.IsUpdate
            && ComponentToDownload(prepared.Manifest) == "python"))
        {
            // Güncelleme Python bileşenini indirecekse onay yeniden istenir.
            var consent = new PluginConsentViewModel(prepared,
                ComponentToDownload(prepared.Manifest),
                prepared.IsUpdate ? _plugins.Granted(card.Id) : null,
                separateInstall: !prepared.IsUpdate && card.SeparateInstall,
                showNotice: () => ShowPluginNotice(prepared.Manifest.Name,
                    Path.Combine(prepared.Staging, PluginStore.StagingFiles), prepared.Manifest),
                showTerms: ShowTermsLink ? ShowAppsTerms : null);
            // A null result means no consent, either because the user declined or because no
            // dialog service is set. The staged package is discarded and the card returns to Idle.
            granted = _pluginDialogs?.AskConsent(consent);
            if (granted is null)
            {
                _plugins.Manager.Discard(prepared);
                card.SetPhase(PluginCardPhase.Idle);
                _log.Write(BraviVo.Core.DiagnosticLevel.Info, "eklentiler", "Onay verilmedi: " + card.Id);
                return;
            }
        }
        await CommitAsync(card, prepared, granted, automatic: false);
    }

    /// <summary>
    /// Uygulamanın ihtiyaç duyduğu ama henüz hazır olmayan bileşen; hepsi
    /// hazırsa null.
    /// </summary>
    private string? ComponentToDownload(PluginManifest manifest)
    {
        // Python is checked before Node. A manifest that needs both while neither is ready yields
        // "python", and the callers compare against that value.
        PluginRequirements needs = PluginRequirements.For(manifest);
        if (needs.NeedsPython && !_plugins!.PythonReady) return "python";
        if (needs.NeedsNode && !_plugins!.NodeReady) return "node";
        return null;
    }

    /// <summary>
    /// Bileşen inince bekleyen kurulum sessizce başlar; kullanıcı yeniden
    /// düğmeye basmak zorunda kalmaz.
    /// </summary>
    internal void ContinuePluginInstall()
    {
        // The pending id is cleared before InstallPluginAsync runs. Otherwise that method's
        // duplicate guard would see the same id and return immediately.
        string? id = _pendingPluginInstall;
        _pendingPluginInstall = null;
        RaisePlugins();
        // The card may have gone from _pluginCards while waiting, for example after a rebuild
        // without that plugin. In that case nothing starts.
        if (id is not null && _pluginCards.TryGetValue(id, out PluginCardViewModel? card))
        {
            // The install runs without being awaited, so this method returns at once to the
            // component flow.
            _ = InstallPluginAsync(card);
        }
    }

    /// <summary>Bileşen kurulumu verilmedi; bekleyen kurulum unutulur, kart yerinde kalır.</summary>
    internal void DropPendingPluginInstall()
    {
        if (_pendingPluginInstall is null) return;
        _pendingPluginInstall = null;
        // With no install pending, the component need falls back to the Register value, and
        // listeners are told about the change.
        _componentNeed = ComponentNeed.Register;
        RaiseComponentChanged();
        RaisePlugins();
    }

    internal void CancelPluginOperation(string id)
    {
        // Does nothing when no preparation is running for the id. It cancels only the token made
        // by BeginCancellable.
        if (_pluginCancels.TryGetValue(id, out CancellationTokenSource? cancel)) cancel.Cancel();
    }

    /// <summary>
    /// One source is kept per plugin id. Any older source is removed and disposed first, so a new
    /// preparation never shares a token with the previous one.
    /// </summary>
    private CancellationToken BeginCancellable(string id)
    {
        EndCancellable(id);
        CancellationTokenSource cancel = new();
        _pluginCancels[id] = cancel;
        return cancel.Token;
    }

    private void EndCancellable(string id)
    {
        if (_pluginCancels.Remove(id, out CancellationTokenSource? cancel)) cancel.Dispose();
    }

    /// <summary>
    /// Returns the prepared package, or null after any failure or cancellation. On null the card is
    /// already back to Idle, so callers only need to return.
    /// </summary>
    private async Task<Core.Plugins.PluginPrepared?> PrepareAsync(
        PluginCardViewModel card, bool background)
    {
        if (!background) card.SetPhase(PluginCardPhase.Downloading);
        // Progress<T> runs the callback on the synchronization context captured here. Card updates
        // made from the manager's reports therefore happen where the card was created.
        var progress = new Progress<(PluginPrepareStage Stage, double Fraction)>(report =>
        {
            card.SetPhase(PluginPhaseFor(report.Stage));
            // The Unpacking stage carries no meaningful fraction, so the transfer indicator is left
            // unchanged.
            if (report.Stage == PluginPrepareStage.Unpacking) return;
            // A fraction of zero or less is passed as null, not as 0.
            card.Transfer(report.Fraction > 0 ? report.Fraction : null);
        });
        CancellationToken token = BeginCancellable(card.Id);
        PluginPrepareResult result;
        try
        {
            result = await _plugins!.Manager.PrepareAsync(card.Id, progress, token);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException
            or TaskCanceledException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Cancellation is judged by the token, not by the exception type. A
            // TaskCanceledException thrown while the token is not cancelled, such as an HTTP
            // timeout, is reported with the preparation-write code.
            result = new PluginPrepareResult(false,
                token.IsCancellationRequested ? "EKLENTI_IPTAL" : "EKLENTI_HAZIRLIK_YAZILAMADI", null);
        }
        finally { EndCancellable(card.Id); }
        _log.Write(result.Ok ? BraviVo.Core.DiagnosticLevel.Info : BraviVo.Core.DiagnosticLevel.Warning,
            "eklentiler", "Hazırlık " + card.Id + ": " + result.Code);
        if (result.Ok) { return result.Prepared; }
        card.SetPhase(PluginCardPhase.Idle);
        // A user cancellation, and any background failure, leaves no message on the card. Only a
        // failed foreground install shows an error.
        if (result.Code != "EKLENTI_IPTAL" && !background)
            card.SetMessage("Uygulama kurulamadı. " + PluginTexts.Code(result.Code), error: true);
        return null;
    }

    /// <summary>
    /// İşleme nasıl biterse bitsin güncelleme yeri bırakılır, sayfaya işlemin
    /// bittiği bildirilir ve işlemin kapanışı tamamlanır.
    /// </summary>
    private async Task CommitAsync(PluginCardViewModel card, Core.Plugins.PluginPrepared prepared,
        IReadOnlySet<string>? granted, bool automatic)
    {
        // The cleanup runs even if the commit throws. The update place is freed, the open page is
        // told the operation ended, and FinishOperationAsync closes the operation.
        try { await CommitCoreAsync(card, prepared, granted, automatic); }
        finally
        {
            _updatePlaces.Remove(card.Id);
            TabFor(card.Id)?.Page?.OperationEnded();
            await FinishOperationAsync(card.Id);
        }
    }

    /// <summary>
    /// Kaldırma: çalışan uygulama durdurulur, kayıt silinir; istenirse
    /// veriler de silinir. Uygulamanın dışarıda bıraktığı izler için ayrı bir
    /// seçim penceresi açılır.
    /// </summary>
    internal async Task RemovePluginAsync(PluginCardViewModel card, bool deleteData)
    {
        if (_plugins is null) return;
        // A card with no install record can only have leftover data. That data is deleted only
        // when deleteData is set, and a plain remove does nothing.
        if (card.Installed is null)
        {
            if (deleteData && card.Leftover is not null) await DeleteLeftoverAsync(card);
            return;
        }
        // Hazırlık sürerken kaldırma başlamaz; düğmeler kapalı olsa da bu son denetimdir.
        if (_plugins.Preparing(card.Id)) return;
        string name = card.Name;
        Core.Plugins.PluginRemovalScope? scope = null;
        Core.Plugins.PluginRemovalChoices? choices = null;
        // When the plugin has a removal window, the selection dialog replaces the confirmation
        // prompt. Otherwise deleting data asks for destructive confirmation and a plain removal
        // asks for ordinary confirmation.
        if (deleteData && Core.Plugins.PluginLocalData.HasRemovalWindow(card.Id))
        {
            (scope, choices) = AskRemoval(card.Id, name, leftover: false);
            if (choices is null) return; // Vazgeç
        }
        else if ((deleteData
            ? _dialogs.ConfirmDestructive(PluginTexts.DeleteTitle(name),
                "Uygulama ve bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Bu işlem geri alınamaz.",
                "Kaldır ve verilerimi sil")
            : _dialogs.Confirm(PluginTexts.RemoveTitle(name),
                "Uygulama kaldırılır; verileriniz bu bilgisayarda kalır. Yeniden kurarsanız kaldığınız yerden sürer.",
                "Kaldır")) != DialogResultKind.Confirm)
        {
            return;
        }
        card.SetMessage(null, error: false);
        card.SetPhase(PluginCardPhase.Removing);
        // The running plugin is stopped before RemoveAsync, so its files and data are not in use.
        // The removal itself takes CancellationToken.None and cannot be cancelled.
        await StopForOperationAsync(card.Id, false);
        PluginOperationResult result;
        try
        {
            result = await _plugins.Manager.RemoveAsync(card.Id, deleteData, _plugins.DataRemover, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result = new PluginOperationResult(false, "EKLENTI_KALDIRMA");
        }
        _log.Write(result.Ok ? BraviVo.Core.DiagnosticLevel.Info : BraviVo.Core.DiagnosticLevel.Warning,
            "eklentiler", (deleteData ? "Kaldırma ve veri silme " : "Kaldırma ") + card.Id + ": " + result.Code);
        card.SetPhase(PluginCardPhase.Idle);
        AppTabViewModel? tab = TabFor(card.Id);
        if (tab is not null)
        {
            // On success the tab is closed. On failure it stays open and only hears that the
            // operation ended.
            if (result.Ok) CloseTabFor(card.Id);
            else tab.Page.OperationEnded();
        }
        if (result.Ok) DropNotices(card.Id);
        // The chosen outside traces are removed only after the main removal succeeded and the
        // selection window was used. The returned text lists anything that could not be deleted.
        string extra = result.Ok && scope is not null && choices is not null
            ? await RemoveChosenAsync(card.Id, scope, choices) : "";
        // RebuildPlugins creates new card objects. From here on, messages go to the card found in
        // _pluginCards, and the passed card is used only if none exists.
        RebuildPlugins();
        if (result.Ok)
        {
            string detail = deleteData ? PluginTexts.Deleted(name) : PluginTexts.Removed(name);
            // The event is recorded with the plain detail. The leftover text is added only to the
            // toast and card message, which turns them into a warning.
            AddEvent(deleteData ? "eklenti.silindi" : "eklenti.kaldirildi", detail, EventKind.Install);
            if (extra.Length > 0) detail += " " + extra;
            ShowToast(detail, extra.Length > 0 ? ToastKind.Warning : ToastKind.Success);
            // Kartlar yeniden kuruldu; mesaj yeni karta yazılır.
            if (_pluginCards.TryGetValue(card.Id, out PluginCardViewModel? installed))
                installed.SetMessage(detail, extra.Length > 0);
        }
        else
        {
            // The dependency code gets its own message telling the user to remove the dependent
            // apps first. Every other code uses the generic text plus the code's description.
            string error = result.Code == "EKLENTI_BAGIMLISI_VAR"
                ? "Bu uygulamaya bağlı uygulamalar var; önce onları kaldırın."
                : "Uygulama kaldırılamadı. " + PluginTexts.Code(result.Code);
            (_pluginCards.GetValueOrDefault(card.Id) ?? card).SetMessage(error, error: true);
            ShowToast("Uygulama kaldırılamadı.", ToastKind.Error);
        }
        await FinishOperationAsync(card.Id);
    }

    /// <summary>
    /// Kaldırma kapsamını bulur ve kullanıcıya hangi izlerin silineceğini
    /// sorar; vazgeçilirse seçim null döner.
    /// </summary>
    private (Core.Plugins.PluginRemovalScope?, Core.Plugins.PluginRemovalChoices?) AskRemoval(
        string id, string name, bool leftover)
    {
        Core.Plugins.PluginRemovalScope scope = _plugins!.RemovalScope(id);
        // The scope is always returned. A null choice, from cancelling or from having no dialog
        // service, is what callers read as giving up.
        return (scope, _pluginDialogs?.AskRemoval(new PluginRemovalViewModel(name, scope, leftover)));
    }

    /// <summary>
    /// Seçilen izleri arka planda siler; silinemeyenler kullanıcıya
    /// gösterilecek metne çevrilir.
    /// </summary>
    private async Task<string> RemoveChosenAsync(string id,
        Core.Plugins.PluginRemovalScope scope, Core.Plugins.PluginRemovalChoices choices)
    {
        // None means nothing extra was picked, so no work is done and the empty string adds
        // nothing to the messages.
        if (choices == Core.Plugins.PluginRemovalChoices.None) return "";
        Core.Plugins.PluginRemovalExtras remaining;
        try
        {
            // The chosen deletions run on a thread-pool thread, which keeps the calling thread
            // free during file work.
            remaining = await Task.Run(() => _plugins!.RemoveChosen(id, scope, choices));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // If the deletion throws, a remaining set is built from the user's choices and the
            // scope, so the returned text reports traces as left behind.
            remaining = new Core.Plugins.PluginRemovalExtras(
                choices.MailAccount, 0, scope.MirrorCopies);
        }
        return PluginTexts.RemovalLeftovers(remaining);
    }

    /// <summary>
    /// Kurulu olmayan uygulamadan kalan veriler silinir; dışarıda izler varsa
    /// seçim penceresi açılır, yoksa tek bir onay istenir.
    /// </summary>
    private async Task DeleteLeftoverAsync(PluginCardViewModel card)
    {
        string name = card.Name;
        Core.Plugins.PluginRemovalScope? scope = null;
        Core.Plugins.PluginRemovalChoices? choices = null;
        if (Core.Plugins.PluginLocalData.HasRemovalWindow(card.Id))
        {
            (scope, choices) = AskRemoval(card.Id, name, leftover: true);
            if (choices is null) return; // Vazgeç
        }
        else if (_dialogs.ConfirmDestructive(PluginTexts.DeleteTitle(name),
            "Uygulama ve bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Bu işlem geri alınamaz.",
            "Verilerimi sil")
            != DialogResultKind.Confirm) return;
        // This mirrors RemovePluginAsync, but no plugin is installed, so no stop is needed, no tab
        // is closed and no finishing step follows.
        card.SetMessage(null, error: false);
        card.SetPhase(PluginCardPhase.Removing);
        PluginOperationResult result;
        try
        {
            result = await _plugins!.Manager.DeleteLeftoverAsync(card.Id, _plugins.DataRemover, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result = new PluginOperationResult(false, "EKLENTI_KALDIRMA");
        }
        _log.Write(result.Ok ? BraviVo.Core.DiagnosticLevel.Info : BraviVo.Core.DiagnosticLevel.Warning,
            "eklentiler", "Kalan veriyi silme " + card.Id + ": " + result.Code);
        card.SetPhase(PluginCardPhase.Idle);
        string extra = result.Ok && scope is not null && choices is not null
            ? await RemoveChosenAsync(card.Id, scope, choices) : "";
        RebuildPlugins();
        if (result.Ok)
        {
            string detail = PluginTexts.DataDeleted(name);
            AddEvent("eklenti.veri_silindi", detail, EventKind.Install);
            if (extra.Length > 0) detail += " " + extra;
            ShowToast(detail, extra.Length > 0 ? ToastKind.Warning : ToastKind.Success);
            if (_pluginCards.TryGetValue(card.Id, out PluginCardViewModel? installed))
                installed.SetMessage(detail, extra.Length > 0);
        }
        else
        {
            (_pluginCards.GetValueOrDefault(card.Id) ?? card).SetMessage("Uygulama kaldırılamadı. " + PluginTexts.Code(result.Code), error: true);
            ShowToast("Uygulama kaldırılamadı.", ToastKind.Error);
        }
    }

    private async Task<IReadOnlyList<string>> StopPluginsForComponentAsync()
    {
        if (_plugins is null) return [];
        // The held flag and the counter are raised before waiting on the gate. Each call raises
        // the counter, and RestartPluginsAfterComponentAsync compares against it to see whether a
        // newer hold began.
        _pluginsHeld = true;
        _pluginHolds++;
        // Holding the tab start gate keeps a tab from starting a plugin while database users are
        // being stopped.
        await _tabStartGate.WaitAsync();
        IReadOnlyList<string> stopped;
        try
        {
            // The returned ids are the plugins that were actually stopped. The caller hands them
            // back to RestartPluginsAfterComponent after the component work.
            stopped = await _plugins.StopDatabaseUsersAsync();
        }
        finally
        {
            _tabStartGate.Release();
        }
        if (stopped.Count > 0)
            _log.Write(BraviVo.Core.DiagnosticLevel.Info, "eklentiler",
                "Veritabanı bileşeni işlemi için durduruldu: " + string.Join(", ", stopped));
        return stopped;
    }

    private void RestartPluginsAfterComponent(IReadOnlyList<string> ids)
    {
        if (_plugins is null) return;
        // An id stays in the restart list unless it was closed during the hold and now has no tab
        // and does not run in the background.
        IReadOnlyList<string> restart = [.. ids.Where(id =>
            !_closedDuringHold.Contains(id) || TabFor(id) is not null || RunsInBackground(id))];
        // The counter value is captured now. The restart runs without being awaited, and a hold
        // started later makes its release step skip.
        _ = RestartPluginsAfterComponentAsync(_plugins, restart, _pluginHolds);
    }

    /// <summary>
    /// Bileşen işlemi bitince durdurulan uygulamalar, sekme kapısı tutularak
    /// sırayla yeniden başlatılır.
    /// </summary>
    private async Task RestartPluginsAfterComponentAsync(IPluginHost host,
        IReadOnlyList<string> ids, int hold)
    {
        await _tabStartGate.WaitAsync();
        try
        {
            // Plugins are started one after another while the gate is held, so no tab start runs
            // in between.
            foreach (string id in ids)
                await host.StartAsync(id, CancellationToken.None);
        }
        finally
        {
            _tabStartGate.Release();
            // Yeni bir bileşen işlemi başlamamışsa uygulamalar yeniden açık;
            // Yeni bir işlem başladıysa kapıyı o geri verir.
            if (hold == _pluginHolds) ReleasePlugins();
        }
    }

    /// <summary>
    /// Bileşen işlemi bitti: uygulamalar serbest bırakılır, açık sayfalara
    /// işlemin bittiği bildirilir.
    /// </summary>
    private void ReleasePlugins()
    {
        _pluginsHeld = false;
        _closedDuringHold.Clear();
        // Iterates a copy of Tabs, and tells every open page, not just the restarted ones, that
        // the operation ended.
        foreach (AppTabViewModel tab in Tabs.ToArray()) tab.Page?.OperationEnded();
    }

    internal Task OpenPluginAsync(string id)
    {
        AppTabViewModel? existing = TabFor(id);
        if (existing is not null)
        {
            SelectTab(existing);
            return Task.CompletedTask;
        }
        PluginInstalled? installed = _plugins?.Manager.Store.Installed(id);
        if (installed is null) return Task.CompletedTask;
        // Opens the first menu entry, or the id "ana" when no first menu is found.
        OpenPluginMenu(id, FirstMenu(installed)?.Id ?? "ana");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uygulamanın bir menü sayfasını açar; sekme zaten açıksa yeniden
    /// kullanılır ve o sayfaya yönlendirilir.
    /// </summary>
    public void OpenPluginMenu(string id, string menuId)
    {
        if (_plugins is null) return;
        PluginInstalled? installed = _plugins.Manager.Store.Installed(id);
        if (installed is null) return;
        // An unknown menuId falls back to the first menu item. With no menu items at all, page is
        // null and is passed on as is.
        PluginMenuItem? page = installed.Manifest.Entries.Menu.FirstOrDefault(m => m.Id == menuId)
            ?? installed.Manifest.Entries.Menu.FirstOrDefault();
        _log.Write(BraviVo.Core.DiagnosticLevel.Info, "gezinme", "Eklenti: " + id);
        AppTabViewModel? existing = TabFor(id);
        if (existing is not null)
        {
            // An existing tab is routed to the requested page and selected, and no second tab is
            // opened for the same plugin.
            existing.Page.RequestRoute(page);
            SelectTab(existing);
            return;
        }
        OpenAppTab(installed, page);
    }

    /// <summary>
    /// Uygulamanın kartını gösterir; yönetim yoksa ya da kullanıcı bulunduğu
    /// sayfadan ayrılmak istemezse gösterilmez.
    /// </summary>
    internal bool ShowPluginCard(string id)
    {
        // ConfirmLeave is asked only when plugins are available. A refusal leaves the current page
        // as it is and returns false.
        if (!PluginsAvailable || !ConfirmLeave()) return false;
        ShowAppCard(id);
        return true;
    }

    internal void UpdatePluginNavigation(string? activeKey)
    {
        foreach (NavItemViewModel item in _pluginNav)
        {
            // Exactly the item whose key equals activeKey becomes active. A null key, or one that
            // matches nothing, clears them all.
            item.IsActive = item.Key == activeKey;
        }
    }

    internal IReadOnlyList<PluginSettingsViewModel> PluginSettings()
    {
        IPluginHost? host = _plugins;
        if (host is null) return [];
        IReadOnlyList<PluginInstalled> installed;
        try
        {
            // If the store cannot be read, the settings screen gets an empty list instead of an
            // exception.
            installed = host.Manager.Store.List();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return []; // Okunamayan kayıt ayarlar ekranını kesmemeli
        }
        // Plugins are sorted by manifest name using the current culture's rules. Only permissions
        // whose code PluginPermissionCatalog records are shown.
        return installed.OrderBy(p => p.Manifest.Name, StringComparer.CurrentCulture)
            .Select(p =>
            {
                string id = p.Id;
                string name = p.Manifest.Name;
                IReadOnlyCollection<string> granted = host.Granted(id);
                PluginPermissionSettingViewModel[] permissions = [.. p.Manifest.Permissions
                    .Where(x => PluginPermissionCatalog.IsRecorded(x.Code))
                    .Select(x => new PluginPermissionSettingViewModel(x.Code, x.Reason, x.Required,
                        granted.Contains(x.Code),
                        (code, on) => SetPluginPermission(id, name, code, on)))];
                return new PluginSettingsViewModel(id, name, p.Manifest.Version, permissions,
                    new RelayCommand(() => ShowPluginNotice(name, host.Manager.Store.VersionFolder(id, p.Manifest.Version),
                            p.Manifest)),
                    new AsyncRelayCommand(() => ResetPluginDataAsync(id, name)));
            })
            .ToArray();
    }

    /// <summary>
    /// Uygulamanın aydınlatma metnini gösterir; metin okunamazsa nedeni
    /// günlüğe yazılır ve metin yerine bu bildirilir.
    /// </summary>
    internal void ShowPluginNotice(string name, string folder, PluginManifest manifest)
    {
        (string? problem, string? body) = PluginNotice.Read(folder, manifest);
        // The problem is logged even when body is present. The dialog shows the body when it
        // exists, and otherwise the failure text with the problem code or a default code.
        if (problem is not null)
            _log.Write(BraviVo.Core.DiagnosticLevel.Warning, "eklentiler",
                "Aydınlatma metni " + manifest.Id + ": " + problem);
        _dialogs.Inform(PluginTexts.DocumentTitle(name, "aydinlatma"),
            body ?? "Uygulamanın aydınlatma metni okunamadı. " + PluginTexts.Code(problem ?? "EKLENTI_AYDINLATMA_OKUNAMADI"));
    }

    /// <summary>
    /// İzin değişikliğini kaydeder. Kaydedilemezse kullanıcıya bildirilir ve
    /// false dönülür; anahtar böylece eski durumuna döner.
    /// </summary>
    internal bool SetPluginPermission(string id, string name, string code, bool on)
    {
        IPluginHost? host = _plugins;
        if (host is null) return false;
        PluginOperationResult result;
        try
        {
            result = host.Manager.SetPermission(id, code, on);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into a failed result. Other exceptions from
            // SetPermission reach the caller.
            result = new PluginOperationResult(false, "EKLENTI_IZIN_KAYDEDILEMEDI");
        }
        _log.Write(result.Ok ? BraviVo.Core.DiagnosticLevel.Info : BraviVo.Core.DiagnosticLevel.Warning,
            "eklentiler", "İzin " + id + " " + code + (on ? " açık: " : " kapalı: ") + result.Code);
        if (!result.Ok)
        {
            ShowToast("İzin değişikliği kaydedilemedi.", ToastKind.Error);
            return false;
        }
        // Only this particular success code adds a settings event. Other successful codes return
        // true without adding one.
        if (result.Code == "EKLENTI_IZIN_KAYDEDILDI")
            AddEvent("eklenti.izin", PluginTexts.PermissionChanged(name, code, on), EventKind.Settings);
        return true;
    }

    /// <summary>
    /// Ayarlardan verileri siler: uygulama kurulu kalır, çalışıyorsa
    /// durdurulur ve bir sonraki açılışta boş başlar.
    /// </summary>
    internal async Task ResetPluginDataAsync(string id, string name)
    {
        IPluginHost? host = _plugins;
        if (host is null) return;
        PluginCardViewModel? card = _pluginCards.GetValueOrDefault(id);
        // Read as (card exists and is busy) or a preparation is running. A running preparation
        // blocks the reset even when there is no card.
        if (card is not null && card.IsBusy || host.Preparing(id)) return;
        if (_dialogs.ConfirmDestructive(PluginTexts.ResetTitle(name),
            "Bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Uygulama kurulu kalır ve bir sonraki açılışta boş başlar. Bu işlem geri alınamaz.",
            "Verileri sil") != DialogResultKind.Confirm) return;
        card?.SetMessage(null, error: false);
        card?.SetPhase(PluginCardPhase.Removing);
        PluginOperationResult result;
        try
        {
            // The stop happens inside the try block, so the finally block below resets the card
            // and notifies the page even when stopping throws.
            await StopForOperationAsync(id, false);
            try
            {
                result = await host.Manager.ResetDataAsync(id, host.DataRemover, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                result = new PluginOperationResult(false, "EKLENTI_VERI_SILINEMEDI");
            }
        }
        finally
        {
            card?.SetPhase(PluginCardPhase.Idle);
            TabFor(id)?.Page?.OperationEnded();
        }
        _log.Write(result.Ok ? BraviVo.Core.DiagnosticLevel.Info : BraviVo.Core.DiagnosticLevel.Warning,
            "eklentiler", "Verileri sil " + id + ": " + result.Code);
        if (result.Ok)
        {
            string detail = PluginTexts.ResetDone(name);
            AddEvent("eklenti.veri_silindi", detail, EventKind.Install);
            ShowToast(detail, ToastKind.Success);
        }
        else
        {
            ShowToast("Veriler silinemedi. " + PluginTexts.Code(result.Code), ToastKind.Error);
        }
        // The cards are rebuilt after both success and failure, and FinishOperationAsync then
        // closes the operation.
        RebuildPlugins();
        await FinishOperationAsync(id);
    }

    /// <summary>
    /// Python bileşenine ihtiyaç duyan kurulu uygulamalar; kayıt okunamazsa
    /// boş liste.
    /// </summary>
    private string[] PythonPluginIds()
    {
        try
        {
            // Lists installed plugins whose manifest needs Python. An unreadable store returns an
            // empty array instead of throwing.
            return [.. _plugins!.Manager.Store.List()
                .Where(p => PluginRequirements.For(p.Manifest).NeedsPython)
                .Select(p => p.Id)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public static string AboutVersionLine => "Sürüm 1.4.0 · 05.11.2026 · Masaüstü";

    /// <summary>
    /// Appends the operating system version reported by Environment.OSVersion at runtime to the
    /// fixed about text.
    /// </summary>
    public static string AboutInfo =>
        $"Calvavia Pusula · Sürüm 1.4.0 · Masaüstü · Windows {Environment.OSVersion.Version}";
}
