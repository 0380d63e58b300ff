/*
 * Runs the shell's repair-plan review, support-package export and read-only device scan, keeps a
 * settings-backed favorites list, builds the tiles that pages show, and decides which installer
 * package a portal still needs. A scan keeps its snapshot only if `_deviceGeneration` has not
 * changed by the time the scan finishes, and every real scan outcome ends in `RefreshAll`, so
 * pages re-read the result. Favorites are read into `_favorites` on first access, and every change
 * goes through `SetFavorites`, which persists the list and re-raises the cards and the current
 * page. The driver helpers form a chain: `CardFamily` narrows `AkisPackage`/`ETokenPackage`, the
 * `...ToInstall` methods drop packages the snapshot already shows, and
 * `DriverStep`/`MissingProgram` pick a single name to present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO.Compression;
using BraviVo.Core;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;
namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Outside demo mode this only shows a message and returns. In demo mode only an explicit
    /// Confirm sets `_demoRepaired`; any other dialog result logs a cancellation and refreshes just
    /// the current page.
    /// </summary>
    public void ReviewRepairPlan()
    {
        if (!IsDemoMode)
        {
            _dialogs.Inform(
                "Onarım planı",
                "Onaylı paket yok. İmzalı katalog, doğrulanmış paket, yayıncı ve lisans kanıtı olmadan kurulum planı oluşturulmaz; bilgisayarda değişiklik yapılmadı.");
            return;
        }
        // Only profiles with `SignatureFlow` go into the demo plan.
        var applicable = Catalog.Profiles.Where(p => p.SignatureFlow).ToArray();
        if (_dialogs.ReviewPlan(PlanReview.Demo(applicable, DemoAssessor.Now)) != DialogResultKind.Confirm)
        {
            AddEvent("consent.cancelled", "Düzeltme planı iptal edildi; değişiklik yapılmadı.", EventKind.Repair);
            CurrentPage.Refresh();
            return;
        }
        // The flag is set before `RefreshAll`, so the refresh re-evaluates with it already on.
        _demoRepaired = true;
        AddEvent("repair.demo_applied", "Ortak bileşen örnek verisi düzeltildi; işler yeniden değerlendirildi.", EventKind.Repair);
        ShowToast("Demo düzeltme tamam. Bilgisayarda değişiklik yapılmadı.", ToastKind.Success);
        RefreshAll();
    }

    public void Inform(string title, string message) => _dialogs.Inform(title, message);

    /// <summary>
    /// Maps states to fixed text codes for the support package; any value not listed becomes
    /// "not-checked".
    /// </summary>
    public static string StateCode(PortalState state) => state switch
    {
        PortalState.Ready => "locally-ready",
        PortalState.Blocked => "blocked",
        PortalState.Attention => "attention",
        PortalState.Selection => "selection",
        PortalState.Unknown => "unknown",
        _ => "not-checked",
    };

    /// <summary>
    /// The JSON is built first and shown verbatim, and the zip is made from that same body string,
    /// so what is saved is exactly what was previewed. In demo mode the snapshot is passed as null,
    /// and each assessed profile contributes only its id, state code and assessment code.
    /// </summary>
    public void ReviewSupportPackage()
    {
        var body = SupportPackage.BuildJson(new SupportPackage.Input(
            "1.4.0",
            IsDemoMode,
            _clock.UtcNow,
            IsDemoMode ? null : Snapshot,
            AssessAll().Select(x => (x.Item1.Id, StateCode(x.Item2.State), x.Item2.Code)).ToArray(),
            Events.ToArray(),
            StoreStatus));
        // Any result other than Confirm ends here with nothing written or logged.
        if (_dialogs.Preview("Destek paketi önizlemesi",
                "Aşağıdaki içerik aynen kaydedilir: yalnız teknik kodlar, bileşen kimlikleri/sürümleri ve kontrol durumları. " +
                "PIN, T.C. kimlik/VKN, sertifika sahibi, dosya yolu ve olay metni yoktur. Paket hiçbir yere gönderilmez.",
                body, "Kaydet…") != DialogResultKind.Confirm)
        {
            return;
        }
        // If `SaveFile` returns false, no event or toast is produced.
        if (!_dialogs.SaveFile(SupportPackage.SuggestedFileName(_clock.UtcNow), SupportPackage.BuildZip(body))) return;
        AddEvent("support.package_saved", "Destek paketi kullanıcının seçtiği konuma kaydedildi.", EventKind.Settings);
        ShowToast("Destek paketi kaydedildi. Uygulama dosyayı hiçbir yere göndermez.", ToastKind.Success);
    }

    private async Task ScanAsync()
    {
        // Demo mode only re-evaluates the sample data; no scanner is called and no scan state is
        // reset.
        if (IsDemoMode)
        {
            AddEvent("diagnostic.demo_reevaluated", "Yerel hazırlık senaryosu yeniden değerlendirildi.", EventKind.Scan);
            ShowToast("Demo kontrol tamamlandı; gerçek cihaz taranmadı.", ToastKind.Success);
            RefreshAll();
            return;
        }
        // The source cancels itself after `_scanTimeout`, and `CancelScan` cancels the same source
        // through `_scanCts`; `_userCancelled` is what tells the two cases apart in the catch.
        using var cts = new CancellationTokenSource(_scanTimeout);
        _scanCts = cts;
        // Per-scan state is cleared before the await, so a failed scan never shows an older error
        // or detail view.
        _userCancelled = false;
        _scannedThisSession = true;
        _scanErrorCode = null;
        _scanErrorAt = null;
        _showScanDetails = false;
        // The generation is captured before the await so that a card or reader change during the
        // scan can be detected afterwards.
        var generation = _deviceGeneration;
        _certificateSelection = null;
        ScanMessage = null;
        ScanPhase = ScanPhase.Scanning;
        OnPropertyChanged(nameof(LastScanText));
        try
        {
            var snapshot = await _scanner.ScanAsync(cts.Token);
            // Example: generation 3 is captured, then a device change moves `_deviceGeneration` to
            // 4, so the finished snapshot is dropped and the phase becomes Cancelled rather than
            // Completed.
            if (generation != _deviceGeneration)
            {
                _snapshot = null;
                ScanPhase = ScanPhase.Cancelled;
                ScanMessage = "Tarama sırasında kart veya okuyucu değişti; sonuç kullanılmadı. Yeniden kontrol edin.";
                AddEvent("diagnostic.discarded", ScanMessage, EventKind.Scan);
                return;
            }
            // `_snapshot` is stored before `EvaluateCardForRegister` and `LogAssessments`, which
            // read the new result through `Snapshot`.
            _snapshot = snapshot;
            ScanPhase = ScanPhase.Completed;
            MarkFirstStepDone("kontrol");
            EvaluateCardForRegister();
            LogAssessments();
            var readers = snapshot.Pcsc.Readers.Count;
            // Only readers reporting CardPresence OK count as cards; for example, two readers with
            // one card inserted log "2 okuyucu, 1 kart".
            var cards = snapshot.Pcsc.Readers.Count(r => r.CardPresence == CheckState.OK);
            AddEvent("diagnostic.completed", $"Salt-okunur tarama tamamlandı: {readers} okuyucu, {cards} kart, {snapshot.Components.Count} kurulum izi.", EventKind.Scan);
            if (cards > 0)
            {
                AddEvent("card.presence_observed", $"{cards} okuyucuda kart algılandı.", EventKind.Scan);
                // `VerifiedKinds` returns null unless every hardware-bound certificate has a known
                // kind.
                var kinds = VerifiedKinds(snapshot.Certificates);
                if (kinds is null)
                {
                    AddEvent("certificate.kind_unverified", "Karttaki sertifikanın türü doğrulanmadı.", EventKind.Scan);
                }
                else
                {
                    AddEvent("certificate.kind_verified", $"Karttaki sertifika PIN'siz okundu; tür doğrulandı: {kinds}.", EventKind.Scan);
                }
            }
            // Interrupted repairs are closed only after a scan that completed and was kept.
            CloseInterruptedRepairs();
        }
        catch (OperationCanceledException)
        {
            _snapshot = null;
            // Both a timeout and `CancelScan` surface as `OperationCanceledException`. The flag
            // chooses SCAN_CANCELLED with phase Cancelled, or SCAN_TIMEOUT with phase Failed.
            var code = _userCancelled ? "SCAN_CANCELLED" : "SCAN_TIMEOUT";
            _scanErrorCode = code;
            _scanErrorAt = _clock.UtcNow;
            ScanPhase = _userCancelled ? ScanPhase.Cancelled : ScanPhase.Failed;
            ScanMessage = Texts.ScanError(code);
            AddEvent(_userCancelled ? "diagnostic.cancelled" : "diagnostic.timeout", Texts.ScanError(code), EventKind.Scan);
        }
        catch (PlatformNotSupportedException)
        {
            // A scanner that throws `PlatformNotSupportedException` is reported as
            // WINDOWS_REQUIRED instead of a generic failure.
            _snapshot = null;
            _scanErrorCode = "WINDOWS_REQUIRED";
            _scanErrorAt = _clock.UtcNow;
            ScanPhase = ScanPhase.Failed;
            ScanMessage = Texts.ScanError("WINDOWS_REQUIRED");
            AddEvent("diagnostic.failed", ScanMessage, EventKind.Scan);
        }
        catch (Exception)
        {
            // Any other exception collapses to SCAN_FAILED, and the exception itself is not
            // recorded.
            _snapshot = null;
            _scanErrorCode = "SCAN_FAILED";
            _scanErrorAt = _clock.UtcNow;
            ScanPhase = ScanPhase.Failed;
            ScanMessage = Texts.ScanError("SCAN_FAILED");
            AddEvent("diagnostic.failed", ScanMessage, EventKind.Scan);
        }
        finally
        {
            // This runs before the `using` declaration disposes the source, so a later
            // `CancelScan` finds null and returns instead of touching a disposed source.
            _scanCts = null;
            // Refresh and the problem-report offer run after every real scan, whether it
            // succeeded, failed or was discarded.
            RefreshAll();
            OfferProblemReport();
        }
    }

    /// <summary>
    /// Writes one line listing ready profile ids ("yok" when none), then one line per not-ready
    /// profile. Each not-ready profile is evaluated again with `PortalEvaluator` to name its
    /// failing checks; for example, failing checks a and b append "a=codeA, b=codeB".
    /// </summary>
    private void LogAssessments()
    {
        var snapshot = Snapshot;
        if (snapshot is null) return;
        var all = AssessAll();
        var ready = all.Where(x => x.Item2.IsReady).Select(x => x.Item1.Id).ToArray();
        _log.Write(DiagnosticLevel.Info, "değerlendirme",
            $"Hazır ({ready.Length}): {(ready.Length == 0 ? "yok" : string.Join(", ", ready))}");
        foreach (var (profile, assessment) in all.Where(x => !x.Item2.IsReady))
        {
            var missing = PortalEvaluator.Evaluate(profile, snapshot, _clock.UtcNow, _certificateSelection, Catalog.LatestVersions)
                .Checks.Where(c => c.State != CheckState.OK).Select(c => $"{c.Id}={c.Code}")
                .ToArray();
            _log.Write(DiagnosticLevel.Info, "değerlendirme",
                $"{profile.Id}: {assessment.State} ({assessment.Code})"
                + (missing.Length == 0 ? "" : " · geçmeyen kontroller: " + string.Join(", ", missing)));
        }
    }

    /// <summary>
    /// Only a scan whose State is OK is considered, and within it only hardware-bound candidates.
    /// If there are none, or any of them has an Unknown kind, the result is null; otherwise
    /// distinct labels are joined, so two certificates of the same kind give one label.
    /// </summary>
    private static string? VerifiedKinds(CertificateScan? scan)
    {
        var candidates = scan is { State: CheckState.OK }
            ? scan.Candidates.Where(c => c.Evidence.HardwareBound).ToArray()
            : [];
        if (candidates.Length == 0 || !candidates.All(c => c.Evidence.Kind != CertificateKind.Unknown))
        {
            return null;
        }
        return string.Join(", ", candidates.Select(c => Texts.KindLabel(c.Evidence.Kind.ToString())).Distinct());
    }

    /// <summary>
    /// Does nothing when no scan is running. The flag is set before `Cancel()` so the catch block
    /// in `ScanAsync` already sees it.
    /// </summary>
    private void CancelScan()
    {
        if (_scanCts is null)
        {
            return;
        }
        _userCancelled = true;
        _scanCts.Cancel();
    }

    /// <summary>
    /// An unknown key throws rather than falling back to a default page.
    /// </summary>
    private PageViewModel CreatePage(string key) => key switch
    {
        "home" => new HomePageViewModel(this),
        "jobs" => new JobsPageViewModel(this),
        "certificates" => new CertificatesPageViewModel(this),
        "calculations" => new CalculationsPageViewModel(this),
        "templates" => new InvoiceTemplatesPageViewModel(this),
        "apps" => AppsPage(),
        "sync" => new SyncPageViewModel(this),
        "updates" => new UpdatesPageViewModel(this),
        "history" => new HistoryPageViewModel(this),
        "settings" => new SettingsPageViewModel(this),
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };


    /// <summary>
    /// The app refresh and the list read are started without being awaited, so the page is returned
    /// before they finish.
    /// </summary>
    private AppsPageViewModel AppsPage()
    {
        var page = new AppsPageViewModel(this);
        RefreshAppsAsync();
        if (page.IsAll) ReadAppListAsync(false);
        return page;
    }

    private void UpdateNavigation()
    {
        foreach (var item in Navigation)
        {
            // Exactly the items whose Key equals the current page's NavKey become active; all
            // others are reset.
            item.IsActive = item.Key == CurrentPage.NavKey;
        }
        UpdatePluginNavigation(CurrentPage.NavKey);
    }

    // Stable keys for the settings-backed ordering.
    public static string JobFavoriteKey(string profileId) => $"is:{profileId}";
    /// <summary>
    /// These prefixes must match the cases in `FavoriteItems`, which splits each key at its first
    /// colon.
    /// </summary>
    public static string CalculatorFavoriteKey(string calculatorKey) => $"hesap:{calculatorKey}";
    public static string AppFavoriteKey(string appId) => $"uygulama:{appId}";

    /// <summary>
    /// Loaded from settings once and cached; a null list in settings becomes empty. The stored
    /// order is the order `FavoriteItems` displays.
    /// </summary>
    public IReadOnlyList<string> Favorites =>
        _favorites ??= (SafeLoadSettings().Favorites ?? Array.Empty<string>()).ToList();
    /// <summary>
    /// The comparison is ordinal, so keys are case-sensitive.
    /// </summary>
    public bool IsFavorite(string key) => Favorites.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// The starred state is read once when the toggle is created; `SetFavorites` refreshes the page
    /// so that new toggles get built with the updated state.
    /// </summary>
    public FavoriteToggle Favorite(string key, string name) => new(
        key,
        name,
        IsFavorite(key),
        new RelayCommand(() => ToggleFavorite(key)));

    // App cards are favorited through their card: unstarring a card removes every favorited replacement too.
    public FavoriteToggle AppFavorite(string cardId, string name)
    {
        // The card shows as starred if its own key or any key that resolves to this card is
        // present.
        var own = AppFavoriteKey(cardId);
        return new FavoriteToggle(own, name, AppFavoriteKeysOf(cardId).Count > 0, new RelayCommand(() =>
        {
            // Linked keys are recomputed at click time, because the favorites may have changed
            // since the toggle was built.
            var linked = AppFavoriteKeysOf(cardId);
            if (linked.Count == 0)
            {
                // With nothing linked, the card's own key is added through `ToggleFavorite`, so
                // the `MaxFavorites` limit applies.
                ToggleFavorite(own);
                return;
            }
            // Removal takes out every linked key at once without a limit check, and the log lists
            // all removed keys joined by commas.
            SetFavorites(Favorites.Except(linked, StringComparer.Ordinal).ToList(), starred: false,
                string.Join(",", linked));
        }));
    }

    /// <summary>
    /// Example: for card x with favorites "uygulama:x" and "uygulama:y", where
    /// `ListedOrReplacement("y")` resolves to card x, both keys are returned.
    /// </summary>
    private List<string> AppFavoriteKeysOf(string cardId)
    {
        var own = AppFavoriteKey(cardId);
        return Favorites.Where(k => k == own
            || (k.StartsWith("uygulama:", StringComparison.Ordinal)
                && ListedOrReplacement(k["uygulama:".Length..])?.Id == cardId)).ToList();
    }

    public void ToggleFavorite(string key)
    {
        var current = Favorites.ToList();
        // `Remove` returns true when the key was present, so starred is true only for a key that
        // was not yet a favorite.
        var starred = !current.Remove(key);
        if (starred)
        {
            // Adding at the cap shows a warning and changes nothing; removing is never blocked.
            // New keys are appended at the end.
            if (current.Count >= MaxFavorites)
            {
                ShowToast($"En çok {MaxFavorites} öğe yıldızlanabilir.", ToastKind.Warning);
                return;
            }
            current.Add(key);
        }
        SetFavorites(current, starred, key);
    }

    /// <summary>
    /// The cache is replaced first, then the list is saved into freshly loaded settings so other
    /// settings are kept. `keys` is used only for the log line.
    /// </summary>
    private void SetFavorites(List<string> current, bool starred, string keys)
    {
        _favorites = current;
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { Favorites = current.ToArray() }));
        _log.Write(DiagnosticLevel.Info, "yıldız", (starred ? "Eklendi: " : "Çıkarıldı: ") + keys);
        // `_appCards` may be null before the app list is loaded, in which case only plugin cards,
        // first steps and the page are raised.
        foreach (var card in _appCards ?? Array.Empty<AppCardViewModel>())
        {
            card.Raise();
        }
        foreach (var plugin in _pluginCards.Values)
        {
            plugin.Raise();
        }
        RaiseFirstSteps();
        CurrentPage.Refresh();
    }

    public PortalItemViewModel JobTile(PortalProfile profile, PortalAssessment assessment) => new(
        profile,
        assessment,
        new AsyncRelayCommand(() => OpenOrLaunchAsync(profile)),
        CanLaunchDirectly(profile),
        MissingProgram(profile),
        ReinstallProgram(profile),
        Favorite(JobFavoriteKey(profile.Id), profile.Name));

    public CalculatorTileViewModel CalculatorTile(CalculatorInfo calculator) => new(
        calculator,
        new RelayCommand(() => OpenCalculator(calculator.Key)),
        Favorite(CalculatorFavoriteKey(calculator.Key), calculator.Name));

    /// <summary>
    /// The product id is passed only when the card has a product tile.
    /// </summary>
    public AppTileViewModel AppTile(IAppCard card) => new(
        card.Id,
        card.Name,
        card.Description,
        new RelayCommand(() => ShowAppCard(card.Id)),
        AppFavorite(card.Id, SpokenName(card)),
        card.HasProductTile ? card.ProductId : null);

    /// <summary>
    /// Walks favorites in stored order. Keys with no colon or an empty prefix, unknown prefixes,
    /// profiles missing from the catalog, unavailable calculators and unresolvable apps are all
    /// dropped. App keys that resolve to the same card yield one tile; for example, "uygulama:a"
    /// and "uygulama:b" both resolving to card a give a single tile.
    /// </summary>
    public IReadOnlyList<object> FavoriteItems()
    {
        var items = new List<object>();
        var addedApps = new HashSet<string>(StringComparer.Ordinal);
        foreach (var favorite in Favorites)
        {
            var separator = favorite.IndexOf(':');
            if (separator <= 0) continue;
            var id = favorite[(separator + 1)..];
            // The slice ends at the separator, so this is the prefix without the colon.
            switch (favorite[..(separator + 0)])
            {
                case "is":
                    if (Catalog.Profiles.FirstOrDefault(p => p.Id == id) is { } profile)
                    {
                        items.Add(JobTile(profile, Assess(profile)));
                    }
                    break;
                case "hesap":
                    if (Calculators.Find(id) is { } calculator && calculator.IsAvailable(this))
                    {
                        items.Add(CalculatorTile(calculator));
                    }
                    break;
                case "uygulama":
                    if (ListedOrReplacement(id) is { } card
                        && addedApps.Add(card.Id))
                    {
                        items.Add(AppTile(card));
                    }
                    break;
            }
        }
        return items;
    }

    /// <summary>
    /// Names come from the package catalog plus every installer that is not remote-support.
    /// Duplicates are removed by ordinal comparison, keeping the first occurrence.
    /// </summary>
    public IReadOnlyList<string> ComponentNames()
    {
        var names = new List<string>();
        names.AddRange(Catalog.Packages.Packages.Select(p => p.Name)
            .Concat(Catalog.Installers.Packages.Where(p => p.Kind != PackageKind.RemoteSupport).Select(p => p.Name))
            .Distinct(StringComparer.Ordinal));
        return names;
    }

    /// <summary>
    /// An unknown id is ignored. Otherwise other highlights are cleared, and the apps page opens on
    /// the "tum" view focused on this card.
    /// </summary>
    public void ShowAppCard(string appId)
    {
        var card = ListedCard(appId);
        if (card is null) return;
        ClearAppHighlights();
        SetHighlighted(card, value: true);
        _log.Write(DiagnosticLevel.Info, "gezinme", $"Sayfa: apps ({card.Id})");
        CurrentPage = new AppsPageViewModel(this, "tum", card.Id);
        UpdateNavigation();
        RefreshAppsAsync();
    }

    public AsyncRelayCommand RemoteSupportCommand { get; }

    // Packages install only in the real product and only when an installer is available.
    public bool CanInstallPackages => !IsDemoMode && _installer is not null;
    public bool IsInstalling => _installing is not null;
    public string InstallStatusText => _installing is null
        ? ""
        : InstallTexts.Progress(_installing, _installStage, _installFraction);
    /// <summary>
    /// Requires the remote-support entry in the installer catalog to actually be of kind
    /// RemoteSupport.
    /// </summary>
    public bool CanRemoteSupport => CanInstallPackages
        && Catalog.Installers.For("anydesk") is { Kind: PackageKind.RemoteSupport };

    /// <summary>
    /// Returns null in demo mode, without an installer, or when the matching package is a
    /// remote-support one.
    /// </summary>
    public InstallerPackage? PackageFor(string provides)
        => CanInstallPackages && Catalog.Installers.For(provides) is { Kind: not PackageKind.RemoteSupport } package
            ? package
            : null;

    // The newest version of this package detected from its registry trail, or null when absent.
    public string? InstalledVersion(InstallerPackage package)
    {
        // Without a snapshot nothing counts as installed.
        var snapshot = Snapshot;
        if (snapshot is null) return null;
        var versions = snapshot.Components.Where(c => c.PackageId == package.Provides && c.Version is not null)
            .Select(c => c.Version!).ToArray();
        string? newest = null;
        foreach (var version in versions)
        {
            // Components without a Version are skipped, and the loop keeps whichever version
            // `InstallPostcheck.AtLeast` ranks at least as high as the current newest.
            if (newest is null || InstallPostcheck.AtLeast(version, newest)) newest = version;
        }
        return newest;
    }

    // A detected but older build is a maintenance task ("Güncelle"), never a completed install.
    public bool IsOutdated(InstallerPackage package)
    {
        // A package that is not installed is never outdated; it is treated as missing instead.
        var installed = InstalledVersion(package);
        return installed is not null && !InstallPostcheck.AtLeast(installed, package.Version);
    }

    public InstallerPackage? JavaToInstall(PortalProfile profile)
    {
        // Returns the Java package only when the profile requires Java and the Java helper is
        // absent or in a state outside the five accepted ones. Without helper data in the snapshot
        // it returns null.
        if (PackageFor("java") is not { } package) return null;
        if (Snapshot?.Helpers is not { } helpers) return null;
        return profile.Requires.Any(r => r == Requirement.Java
            && helpers.FirstOrDefault(h => h.Id == Requirement.Java)?.State is not (HelperRuntime.Ready or HelperRuntime.Live
                or HelperRuntime.Reachable or HelperRuntime.Unmanaged or HelperRuntime.UnmanagedOutdated))
            ? package
            : null;
    }

    public string? MissingProgram(PortalProfile profile)
    {
        // No missing program is shown while a scan or an install is in progress. Priority is the
        // driver step, then helpers, then Java.
        if (IsScanning || IsInstalling) return null;
        return DriverStep(profile)?.Name
            ?? HelpersToInstall(profile).FirstOrDefault()?.Name
            ?? JavaToInstall(profile)?.Name
            ;
    }

    // The one driver step this portal needs: Java (which AKIS itself runs on) before AKIS, otherwise
    // the eToken driver. The card kind comes from the card's own ATR, so a portal never sees the other
    // vendor's driver.
    public InstallerPackage? DriverStep(PortalProfile profile)
    {
        // When AKIS is still needed, a missing Java comes first; AKIS itself is offered only once
        // Java is present.
        if (AkisToInstall(profile) is { } akis) return JavaForAkis() ?? akis;
        return ETokenToInstall(profile);
    }

    public string? CardFamily(PortalProfile profile)
    {
        // A family is reported only when the middleware result has code CARD_FAMILY_FROM_ATR and a
        // "family" fact; otherwise the family is null.
        var middleware = Middleware(profile);
        return middleware is { Code: "CARD_FAMILY_FROM_ATR" }
            && middleware.Facts.TryGetValue("family", out var family) ? family : null;
    }

    public InstallerPackage? JavaForAkis()
    {
        if (PackageFor("java") is not { } package || Snapshot is not { } snapshot) return null;
        // Java counts as present only when a 64-bit registry entry has major version 8 or higher.
        return snapshot.Components.Any(c => c.PackageId == "java" && c.RegistryView == "Registry64" && IsJava8OrNewer(c.Version))
            ? null
            : package;
    }

    /// <summary>
    /// Only the text before the first dot is parsed: "1.8.0" gives major 1 and is rejected,
    /// "17.0.2" gives 17 and is accepted. `NumberStyles.None` also rejects signs and spaces.
    /// </summary>
    private static bool IsJava8OrNewer(string? version)
        => version is not null
            && int.TryParse(version.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            && major >= 8;

    public InstallerPackage? AkisToInstall(PortalProfile profile)
    {
        if (AkisPackage(profile) is not { } package || Snapshot is not { } snapshot) return null;
        // Any "akis" component counts as installed, whatever its version.
        return snapshot.Components.Any(c => c.PackageId == "akis") ? null : package;
    }

    public InstallerPackage? AkisPackage(PortalProfile profile)
        => NeedsDriver(profile) && CardFamily(profile) != "etoken" ? PackageFor("akis") : null;

    public InstallerPackage? ETokenPackage(PortalProfile profile)
        => NeedsDriver(profile) && CardFamily(profile) != "akis" ? PackageFor("etoken") : null;

    public InstallerPackage? ETokenToInstall(PortalProfile profile)
    {
        // Unlike AKIS, the eToken driver is offered only once the family is known to be "etoken",
        // so with no family `DriverStep` returns null here.
        if (CardFamily(profile) != "etoken" || ETokenPackage(profile) is not { } package || Snapshot is not { } snapshot)
        {
            return null;
        }
        return snapshot.Components.Any(c => c.PackageId == "etoken") ? null : package;
    }
}
