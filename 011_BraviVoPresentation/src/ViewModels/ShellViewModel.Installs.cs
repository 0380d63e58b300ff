/*
 * Runs the install side of the shell view model. For a portal profile it decides which card
 * driver, helper reinstall or missing program to offer, asks for consent through the dialog
 * service and hands the package to the installer. Every real install goes through
 * AttemptInstallAsync, which checks the busy flags, builds the consent text and checks the package
 * against the catalog again after the dialog. It then runs the package through RunAsync and
 * rescans the machine to judge the outcome. RunAsync owns the shared _installing, _installStage
 * and _installFraction fields, so IsInstalling blocks a second run. Declined tool updates are
 * stored in settings as id@version keys.
 */
using BraviVo.Esitleme;
using BraviVo.Core;
using BraviVo.Presentation.Maintenance;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;
using System.Collections.Concurrent;
using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Uygulamanın kökü: canlı inceleme ve kurulum akışı.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>AKİS sürücüsünü, gerekiyorsa önce Java ile birlikte kurar. Akışa eşleme yoksa hiçbir şey yapmadan false döner.</summary>
    public async Task<bool> InstallAkisAsync(PortalProfile profile, bool nameJob = true)
    {
        // A null package means the profile has no driver mapping, so neither Java nor the driver
        // is attempted.
        var akis = AkisPackage(profile);
        if (akis is null) { return false; }
        // With nameJob false, no profile is passed as missingFor, so the consent text names no
        // job; InstallCardDriverAsync calls it this way.
        var job = nameJob ? profile : null;
        // Java runs first, with the driver as requiredBy so its consent can say why Java is
        // needed. If Java is needed but its install does not complete, the driver is never
        // attempted.
        if (JavaForAkis() is { } java && !await InstallPackageAsync(java, job, opensAfter: false, requiredBy: akis)) { return false; }
        return await InstallPackageAsync(akis, job, opensAfter: false);
    }

    /// <summary>Kartla yapılan ilk elektronik imza işi.</summary>
    private PortalProfile? CardJob =>
        Catalog.Profiles.FirstOrDefault(p => p.SignatureFlow || p.Requires.Any(r => r is "qualified-signature" or "personal-nes"));

    /// <summary>
    /// Offered only when a card job exists, the latest snapshot shows a reader with a card present
    /// and NeedsDriver reports the middleware as missing or unclear.
    /// </summary>
    public CardDriverOffer? CardDriverOffer
    {
        get
        {
            // A demo, a running scan or a running install each hide the offer, so the button
            // cannot start a second operation.
            if (IsDemoMode || IsScanning || IsInstalling
                || CardJob is not { } profile
                || Snapshot is not { } snapshot
                || !snapshot.Pcsc.Readers.Any(r => r.CardPresence == CheckState.OK)
                || !NeedsDriver(profile))
            {
                return null;
            }
            // The second "etoken" arm stops eToken cards without a package from falling through to
            // the AKİS arm. Any other family, including an unknown one, gets the AKİS offer only
            // when AkisPackage finds a package. The button label mentions Java only when
            // JavaForAkis returns a package.
            return CardFamily(profile) switch
            {
                "etoken" when ETokenPackage(profile) is not null => new(BraviVo.Presentation.Texts.CardDriverOfferText("etoken"), "eToken sürücüsünü kur"),
                "etoken" => null,
                var family when AkisPackage(profile) is not null =>
                    new(BraviVo.Presentation.Texts.CardDriverOfferText(family), JavaForAkis() is not null ? "Java ve AKİS sürücüsünü kur" : "AKİS sürücüsünü kur"),
                _ => null,
            };
        }
    }

    /// <summary>Kart sürücüsü teklifinin kabulü: eToken paketi ya da (gerekirse Java ile) AKİS sürücüsü kurulur.</summary>
    public async Task<bool> InstallCardDriverAsync()
    {
        // Reading CardDriverOffer again refuses the install if the offer disappeared after the
        // button was shown, for example because a scan started.
        if (CardDriverOffer is null || CardJob is not { } profile) { return false; }
        if (CardFamily(profile) == "etoken")
        {
            // Returns false without a dialog when the profile has no eToken package.
            return ETokenPackage(profile) is { } pkg && await InstallPackageAsync(pkg);
        }
        return await InstallAkisAsync(profile, false);
    }

    /// <summary>
    /// Unlike TileReinstall, this list keeps outdated helpers whose update the user already
    /// declined.
    /// </summary>
    public IReadOnlyList<HelperProfile> HelpersToReinstall(PortalProfile profile) =>
        [.. ReinstallCandidates(profile).Select(x => x.Helper)];

    private IEnumerable<ReinstallCandidate> ReinstallCandidates(PortalProfile profile)
    {
        // Only profiles that need the local secure channel or e-invoice X.509 selection can
        // produce candidates; for all other profiles the loop yields nothing.
        bool needsX509 = profile.Requires.Contains("local-secure-channel") || profile.Requires.Contains("e-invoice-x509-selection");
        foreach (string id in profile.Requires)
        {
            // Ids that are not core helpers, or that have no installer package, are skipped.
            if (Catalog.Helpers.Find(id) is not { Role: HelperRole.Core } core || !needsX509 || PackageFor(id) is not { } package)
            {
                continue;
            }
            string? installed = InstalledVersion(package);
            // A core helper with no detected installed version is reported with reason
            // LicenseMissing.
            if (installed is null)
            {
                yield return new(core, package, ReinstallReason.LicenseMissing);
            }
            else if (NewerOnCatalog(package))
            {
                // An installed helper that the catalog has a newer version of becomes Outdated; an
                // up-to-date helper yields nothing.
                yield return new(core, package, ReinstallReason.Outdated);
            }
        }
    }

    private ReinstallCandidate? TileReinstall(PortalProfile profile) =>
        ReinstallCandidates(profile).FirstOrDefault(x => x.Reason != ReinstallReason.Outdated || !UpdateDeclined(x.Package));

    /// <summary>Bu sürüm için güncelleme daha önce reddedildi mi; eşleşme yalnız kimlik+sürümle yapılır.</summary>
    private bool UpdateDeclined(InstallerPackage package) =>
        (SafeLoadSettings().ToolUpdateDeclined ?? System.Array.Empty<string>()).Contains(DeclineKey(package), StringComparer.Ordinal);

    private static string DeclineKey(InstallerPackage package) => package.Id + "@" + package.Version;

    private void RememberUpdateDeclined(InstallerPackage package)
    {
        // Removes every earlier key with the same "id@" prefix before appending the current key,
        // so each id keeps at most one declined version. The "@" stops id "a" from removing keys
        // of id "ab".
        var keep = (SafeLoadSettings().ToolUpdateDeclined ?? System.Array.Empty<string>())
            .Where(k => !k.StartsWith(package.Id + "@", StringComparison.Ordinal)).Append(DeclineKey(package)).ToArray();
        // Settings are loaded again inside the save and only ToolUpdateDeclined is replaced, so
        // the other settings fields keep their stored values.
        Persist(() => _store.SaveSettings(SafeLoadSettings() with { ToolUpdateDeclined = keep }));
    }

    /// <summary>Temiz yeniden kurulum paketi: yalnız kaldırma bilgisi olan ve kurulu sürümü katalogdakinden yeni
    /// olmayan paket (<see cref="InstallPostcheck.AtLeast"/>); yoksa null.</summary>
    private InstallerPackage? CleanReinstallPackage(string helperId)
    {
        var package = PackageFor(helperId);
        // Returns null when the package has no removal info or no installed version is detected.
        return package is { Removal: not null }
            && InstalledVersion(package) is { } installed
            && InstallPostcheck.AtLeast(package.Version, installed)
                ? package
                : null;
    }

    /// <summary>Kutucukta yeniden kurulması önerilen programın adı; kontrol veya kurulum sürerken null.</summary>
    public string? ReinstallProgram(PortalProfile profile) =>
        !IsScanning && !IsInstalling ? TileReinstall(profile)?.Helper.Name : null;

    /// <summary>Kutucuktaki yeniden kurulum önerisi bir sürüm güncellemesi mi.</summary>
    public bool OffersToolUpdate(PortalProfile profile) =>
        !IsScanning && !IsInstalling && TileReinstall(profile)?.Reason == ReinstallReason.Outdated;

    /// <summary>İlk yeniden kurulum adayı için onay ve kurulum; aday yoksa false.</summary>
    public async Task<bool> RequestHelperReinstallAsync(PortalProfile profile)
    {
        // Takes the first candidate without the declined-update filter, so an explicit request can
        // still offer an update the tile stopped showing.
        if (ReinstallCandidates(profile).FirstOrDefault() is not { } candidate)
        {
            return false;
        }

        // Passing the reason selects the license or outdated wording in the consent text, and a
        // declined Outdated update gets recorded.
        var attempt = await AttemptInstallAsync(candidate.Package, missingFor: profile, opensAfter: false, reason: candidate.Reason);
        return attempt == InstallAttempt.Completed;
    }

    /// <summary>Kutucuktaki yeniden kurulum önerisi için onay ve kurulum.</summary>
    private async Task<InstallAttempt> ReinstallAsync(PortalProfile profile, bool opensAfter)
    {
        // Uses the same choice as the tile, so the dialog matches what ReinstallProgram showed.
        if (TileReinstall(profile) is not { } candidate)
        {
            return InstallAttempt.NotStarted;
        }

        return await AttemptInstallAsync(
            candidate.Package,
            missingFor: profile,
            opensAfter: opensAfter,
            reason: candidate.Reason);
    }

    /// <summary>Eksik programı sırayla kurar: önce sürücü adımı, sonra yardımcı programlar, en son Java.</summary>
    private async Task<InstallAttempt> InstallMissingAsync(PortalProfile profile)
    {
        if (MissingProgram(profile) is null)
        {
            return InstallAttempt.NotStarted;
        }

        // The driver step comes first. When it provides "java", the AKİS package to install is
        // passed as requiredBy so the consent explains the dependency.
        if (DriverStep(profile) is { } driver)
        {
            return await AttemptInstallAsync(driver, missingFor: profile, opensAfter: true,
                requiredBy: driver.Provides == "java" ? AkisToInstall(profile) : null);
        }

        if (HelpersToInstall(profile).Count > 0)
        {
            // The helper path returns a bool, so a declined or failed helper install is reported
            // as NotCompleted rather than Declined.
            return await RequestHelperInstallAsync(profile, true) ? InstallAttempt.Completed : InstallAttempt.NotCompleted;
        }

        // Java is tried last; if none of the three steps applies, nothing starts.
        return JavaToInstall(profile) is { } java
            ? await AttemptInstallAsync(java, missingFor: profile, opensAfter: true)
            : InstallAttempt.NotStarted;
    }

    /// <summary>İmza ara katmanı (kart sürücüsü) eksik ya da kart ailesi belirsiz görünüyor mu.</summary>
    public bool NeedsDriver(PortalProfile profile)
    {
        var middleware = Middleware(profile);
        // Any of these three codes means a driver is needed. A null check, as in demo mode or
        // before a scan, means no driver is needed.
        return middleware?.Code is "MIDDLEWARE_NOT_OBSERVED"
            or "CARD_FAMILY_UNKNOWN"
            or "CARD_FAMILY_FROM_ATR";
    }

    private PortalCheck? Middleware(PortalProfile profile)
    {
        if (IsDemoMode || Snapshot is not { } snapshot)
        {
            return null;
        }
        // Evaluates the whole profile against the snapshot on every call and keeps only the
        // "signature-middleware" check.
        var wizard = PortalEvaluator.Evaluate(profile, snapshot, _clock.UtcNow, _certificateSelection, Catalog.LatestVersions).Checks;
        return wizard.FirstOrDefault(c => c.Id == "signature-middleware");
    }

    /// <summary>Resmî sürücü sayfasını kullanıcının onayıyla tarayıcıda açar; kurulumu kullanıcı yapar.</summary>
    public bool RequestDriverPage(string family)
    {
        // Any family other than the two known ones yields a null page and an empty product name.
        var (page, product) = family switch
        {
            "akis" => ("https://akiskart.bilgem.tubitak.gov.tr/destek/", "AKİS"),
            "etoken" => ("https://www.e-guven.com/yazilim/etoken", "eToken (SafeNet)"),
            _ => (null, ""),
        };
        // The policy check runs before the consent dialog, so the user is never asked about a page
        // that will not be opened.
        if (!OfficialUriPolicy.IsAllowedDriverPage(page))
        {
            return false;
        }
        if (_dialogs.Confirm("Resmî kurulum", InstallTexts.DriverPageConsent(family), "Sayfayı aç") != DialogResultKind.Confirm)
        {
            return false;
        }
        try
        {
            // The browser opens only after consent, and the event is logged only when the launcher
            // does not throw.
            _launcher.Open(page!);
            AddEvent("install.driver_page_opened", product + " sürücüsünün resmî sayfası tarayıcıda açıldı; kurulumu kullanıcı yapar.", EventKind.Install);
            return true;
        }
        catch (Exception)
        {
            // Any launcher exception is reported to the user as LAUNCH_FAILED and gives false.
            _dialogs.Inform("Resmî kurulum", "Sayfa açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary>Bu bilgisayarda eksik olan ve resmî sayfası bilinen ek programlar. Örnek modda veya ölçüm yokken boş.</summary>
    public IReadOnlyList<HelperProfile> HelperPagesToOffer(PortalProfile profile)
    {
        // Empty in demo mode or before the snapshot has helper measurements, so no page is offered
        // from stale or sample data.
        if (IsDemoMode || Snapshot?.Helpers is null)
        {
            return System.Array.Empty<HelperProfile>();
        }
        // Keeps only helpers that are missing and have a known page; present or outdated helpers
        // are not offered here.
        return MaintenanceItems(profile).Where(i => i.Status == MaintenanceStatus.Missing && i.Page is not null)
            .Select(i => i.Helper).ToArray();
    }

    /// <summary>Önerilen ilk ek programın resmî sayfasını kullanıcının onayıyla açar; indirme ve kurulumu kullanıcı yapar.</summary>
    public bool RequestHelperPage(PortalProfile profile)
    {
        // Only the first offered helper gets a page, so one request opens at most one page.
        var helper = HelperPagesToOffer(profile).FirstOrDefault();
        if (helper?.OfficialPage is not { } page)
        {
            return false;
        }

        // The helper page must pass its own policy check before the user is asked.
        if (!OfficialUriPolicy.IsAllowedHelperPage(page))
        {
            return false;
        }

        if (_dialogs.Confirm("Resmî kurulum", InstallTexts.HelperPageConsent(helper), "Sayfayı aç") != DialogResultKind.Confirm)
        {
            return false;
        }
        try
        {
            _launcher.Open(page);
            AddEvent("install.helper_page_opened", helper.Name + ": resmî sayfa tarayıcıda açıldı; kurulumu ve başlatmayı kullanıcı yapar.", EventKind.Install);
            return true;
        }
        catch (Exception)
        {
            _dialogs.Inform("Resmî kurulum", "Sayfa açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary>
    /// Collapses the attempt to a bool, so NotStarted, Declined and NotCompleted all become false.
    /// </summary>
    public async Task<bool> InstallPackageAsync(InstallerPackage package, PortalProfile? missingFor = null, bool opensAfter = false, InstallerPackage? requiredBy = null) =>
        await AttemptInstallAsync(package, missingFor, opensAfter, requiredBy) == InstallAttempt.Completed;

    private async Task<InstallAttempt> AttemptInstallAsync(
        InstallerPackage package,
        PortalProfile? missingFor,
        bool opensAfter,
        InstallerPackage? requiredBy = null,
        ReinstallReason? reason = null)
    {
        // Bundled packages are launched through RunAsync from RemoteSupportAsync and never
        // installed here; these cases return NotStarted without a dialog.
        if (!CanInstallPackages || IsInstalling || package.Kind == PackageKind.Bundled)
        {
            return InstallAttempt.NotStarted;
        }
        if (AppsBusy)
        {
            _dialogs.Inform("Resmî kurulum", "Bir uygulama kurulumu veya kaldırması sürerken başka bir kurulum başlatılmaz; o bitince yeniden deneyin.");
            return InstallAttempt.NotStarted;
        }

        if (IsScanning)
        {
            _dialogs.Inform("Resmî kurulum", "Bilgisayar kontrolü sürerken kurulum başlatılmaz; kontrol bitince yeniden deneyin.");
            return InstallAttempt.NotStarted;
        }

        string? installed = InstalledVersion(package);
        // Refuses to remove a newer installed copy. For example, with catalog 1.2 and installed
        // 1.3, AtLeast(1.2, 1.3) is false, so the dialog reports UNINSTALL_NEWER_INSTALLED and
        // nothing runs.
        if (package.Removal is not null && installed is not null && !InstallPostcheck.AtLeast(package.Version, installed))
        {
            _dialogs.Inform("Resmî kurulum", InstallTexts.Refused(package, "UNINSTALL_NEWER_INSTALLED"));
            return InstallAttempt.NotStarted;
        }

        // Removal info plus a detected installed version means the installer uninstalls first,
        // which selects the destructive dialog below.
        bool removes = package.Removal is not null && installed is not null;
        // The profile name goes into exactly one slot: the plain missing-for slot when there is no
        // reason, the license slot for LicenseMissing, or outdatedFor for Outdated, which also
        // sets stillWorks.
        string consent = InstallTexts.Consent(
            package,
            installed,
            reason is null ? missingFor?.Name : null,
            requiredBy,
            removes,
            reason == ReinstallReason.LicenseMissing ? missingFor?.Name : null,
            outdatedFor: reason is null or ReinstallReason.LicenseMissing ? null : missingFor?.Name,
            stillWorks: reason == ReinstallReason.Outdated);
        DialogResultKind consented = removes
            ? _dialogs.ConfirmDestructive(InstallTexts.ReinstallTitle(package), consent, "Kaldır ve yeniden kur")
            : _dialogs.Confirm("Resmî kurulum", consent, "İndir ve kur");
        if (consented != DialogResultKind.Confirm)
        {
            // Only a declined Outdated update is remembered; other declines are not stored, so
            // those offers reappear.
            if (reason == ReinstallReason.Outdated)
            {
                RememberUpdateDeclined(package);
            }
            return InstallAttempt.Declined;
        }

        // Onay penceresi açıkken seçilenin kataloğun hâlâ güvendiği kaydı olduğundan artık emin değiliz; öyleyse durmak başlatmaktan ucuz.
        if (Catalog.Installers.Find(package.Id) is not { } current || !ReferenceEquals(current, package) || OfficialUriPolicy.PackageHosts(package.Url) is null)
        {
            return InstallAttempt.NotStarted;
        }

        // The consent is logged before the download starts, so the log keeps it even if the run
        // later fails.
        AddEvent("install.consented", removes
            ? $"{package.Name} {package.DisplayVersion}: kurulu {installed} sürümünün kaldırılması ve yeniden kurulum onaylandı; resmî dosya {package.Host} adresinden indiriliyor."
            : $"{package.Name} {package.DisplayVersion}: kurulum onaylandı; resmî dosya {package.Host} adresinden indiriliyor.", EventKind.Install);
        // The run uses CancellationToken.None, so it cannot be cancelled from here. The removes
        // flag tells the installer to uninstall the old copy first.
        var run = await RunAsync(package, (installer, progress) => installer.InstallAsync(package, progress, CancellationToken.None, removes), "INSTALL_STAGE_FAILED");
        // A null Outcome means the installer never ran; run.Code then holds the refusal code or
        // the INSTALL_STAGE_FAILED failure code from RunAsync.
        if (run.Outcome is not { } outcome)
        {
            string refused = InstallTexts.Refused(package, run.Code);
            AddEvent("install.refused", package.Name + ": kurulum çalıştırılmadı (kod: " + run.Code + ").", EventKind.Install);
            _dialogs.Inform("Resmî kurulum", refused);
            return InstallAttempt.NotCompleted;
        }

        // Kurulumdan sonra bilgisayar yeniden ölçülür; sonuç bu yeni ölçüme göre verilir.
        await ScanAsync();
        // If the scan did not complete, the snapshot is treated as missing, and presence becomes
        // null (unknown) rather than false.
        var snapshot = ScanPhase == ScanPhase.Completed ? Snapshot : null;
        var present = snapshot is null ? (bool?)null : InstallPostcheck.Detected(package, snapshot, Catalog.Helpers.Helpers.Select(h => h.Id).ToHashSet(StringComparer.Ordinal));
        // The license check runs only when the package was detected; otherwise stillDenied stays
        // null.
        string? stillDenied = (present ?? false) ? InstallPostcheck.LicenseFailure(package, snapshot) : null;

        // A removal-stage result from run.Code takes precedence; only when there is none are the
        // outcome, presence and license result combined.
        var (flow, resultCode) = Postcheck.CombineRemoval(run.Code)
            ?? Postcheck.CombineComponent(outcome, present, stillDenied);
        // The event id is the result code in lower case, prefixed with "install.".
        AddEvent("install." + resultCode.ToLowerInvariant(), InstallTexts.EventText(package, resultCode, run.ExitCode, run.Removed), EventKind.Install);
        string result = InstallTexts.Result(package, resultCode, run.ExitCode, run.LogPath, run.Removed);
        // The continue note is added only when the caller asked to continue, a profile exists, the
        // result is Completed and that profile can be launched directly.
        if (opensAfter && missingFor is not null && flow == RepairResult.Completed && CanLaunchDirectly(missingFor))
        {
            result += "\n\n" + InstallTexts.ContinueNote(missingFor.Name, HelpersToStart(missingFor));
        }
        _dialogs.Inform("Resmî kurulum", result);
        return flow == RepairResult.Completed ? InstallAttempt.Completed : InstallAttempt.NotCompleted;
    }

    /// <summary>Uzak destek: katalogdaki AnyDesk paketini açar. İlk seferde ne olacağı anlatılır ve onay kaydedilir.</summary>
    private async Task RemoteSupportAsync()
    {
        // Returns silently when remote support is disabled, an install is running or the catalog
        // has no package for "anydesk".
        if (!CanRemoteSupport || IsInstalling || Catalog.Installers.For("anydesk") is not { } package)
        {
            return;
        }

        // Consent is asked once; after the acknowledgement is saved, later clicks launch directly.
        if (!SafeLoadSettings().RemoteSupportAcknowledged)
        {
            if (_dialogs.Confirm("Uzak destek", InstallTexts.RemoteSupportConsent(package), "AnyDesk'i aç") != DialogResultKind.Confirm)
            {
                return;
            }
            Persist(() => _store.SaveSettings(SafeLoadSettings() with { RemoteSupportAcknowledged = true }));
        }

        var run = await RunAsync(package, (installer, progress) => installer.LaunchBundledAsync(package, progress, CancellationToken.None), "BUNDLED_START_FAILED");
        // Only "BUNDLED_STARTED" counts as success; any other code, including the
        // BUNDLED_START_FAILED failure code, goes to the failure branch.
        if (run.Code == "BUNDLED_STARTED")
        {
            AddEvent("remote_support.opened", "Uzak destek için AnyDesk açıldı; yayıncı imzası doğrulandı.", EventKind.Support);
            ShowToast("AnyDesk açıldı. Adresinizi yalnız tanıdığınız destek personeline söyleyin; bağlantıyı siz kabul edersiniz.", ToastKind.Info);
            return;
        }

        AddEvent("remote_support.failed", "AnyDesk açılamadı (kod: " + run.Code + ").", EventKind.Support);
        _dialogs.Inform("Uzak destek", InstallTexts.RemoteSupportFailed(run.Code));
    }

    /// <summary>Ortak durum yönetimi: satırlar, menü ve uzak destek düğmesi tek parça bu son sonucu görür.</summary>
    private async Task<PackageRunResult> RunAsync(InstallerPackage package, Func<IOfficialInstaller, IProgress<InstallProgress>, Task<PackageRunResult>> run, string failureCode)
    {
        // _installing is set before any notification, so IsInstalling-based guards see the run as
        // started from this point.
        _installing = package;
        _installStage = InstallStage.None;
        _installFraction = null;
        RaiseInstallState();
        // Progress<T> posts its callback through the SynchronizationContext captured here, so the
        // field updates run on that context.
        var progress = new Progress<InstallProgress>(p =>
        {
            // Reports that arrive after the run ended or another package started are dropped, so a
            // stale stage never overwrites the current one.
            if (!ReferenceEquals(_installing, package)) { return; }
            _installStage = p.Stage;
            _installFraction = p.Fraction;
            OnPropertyChanged(nameof(InstallStatusText));
        });
        try
        {
            return await run(_installer, progress);
        }
        catch (Exception)
        {
            // Any exception becomes a result holding only failureCode, so callers see a null
            // Outcome and handle it as a refused run.
            return new PackageRunResult(failureCode, null, null, null, null, null);
        }
        finally
        {
            // Runs even when the installer throws, so IsInstalling never stays stuck after a
            // failure.
            _installing = null;
            RaiseInstallState();
        }
    }

    private void RaiseInstallState()
    {
        OnPropertyChanged(nameof(IsInstalling));
        OnPropertyChanged(nameof(InstallStatusText));
        // The remote support command depends on IsInstalling, so its enabled state is
        // re-evaluated.
        RemoteSupportCommand.RaiseCanExecuteChanged();
        CurrentPage.Refresh();
        // The apps page is refreshed only after its cards have been built.
        if (_appCards is not null)
        {
            RefreshAppsPage();
        }
    }

    /// <summary>Takılı kartlarda görünen tek sertifika türü; birden fazla tür ya da tanınmayan kart varsa null.</summary>
    public CertificateKind? InsertedCardKind =>
        !IsDemoMode && Snapshot?.Certificates is { State: CheckState.OK } certificates
            && certificates.Candidates
                .Where(c => c.Evidence is { Present: true, HardwareBound: true })
                .Select(c => c.Evidence.Kind).Distinct().ToArray() is [CertificateKind.Corporate or CertificateKind.Personal] kinds
            ? kinds[0]
            : null;

    /// <summary>Karta uymayan işler de gösterilsin mi; değişince tüm sayfalar yenilenir.</summary>
    public bool ShowAllJobs
    {
        get => _showAllJobs;
        set
        {
            // Setting the same value does nothing, which avoids a full RefreshAll.
            if (_showAllJobs != value)
            {
                _showAllJobs = value;
                OnPropertyChanged(nameof(ShowAllJobs));
                RefreshAll();
            }
        }
    }

    /// <summary><see cref="ShowAllJobs"/> için tek tuşluk geçiş; yalnız gösterimi değiştirir.</summary>
    public ICommand ToggleAllJobsCommand => _toggleAllJobs ??= new RelayCommand(() => ShowAllJobs = !ShowAllJobs);

    /// <summary>Takılı kartla yapılamayan bir iş. Kart belli değilse hiçbir iş gizlenmez.</summary>
    public bool OutsideCard(PortalProfile profile)
    {
        if (InsertedCardKind is not { } held)
        {
            return false;
        }
        // Only an explicit false from Accepts marks a job as outside the card, so a job is hidden
        // only when incompatibility is certain.
        return BraviVo.Core.CertificateRequirement.Accepts(profile.Requires, held) is false;
    }

    /// <summary>
    /// Hides a job only while the user has not chosen to show all jobs.
    /// </summary>
    public bool HiddenByCard(PortalProfile profile) => !_showAllJobs && OutsideCard(profile);

    /// <summary>Karta uymayan işler varsa filtre başlığı, metni, geçiş düğmesi ve iş sayısı; yoksa null.</summary>
    public JobFilterInfo? JobFilter
    {
        get
        {
            if (InsertedCardKind is not { } held)
            {
                return null;
            }
            // The count covers every catalog profile outside the card, whatever the toggle state,
            // so the text keeps the same number when the filter is switched.
            int outside = Catalog.Profiles.Count(OutsideCard);
            return outside == 0 ? null : new(Texts.JobFilterTitle(held, _showAllJobs), Texts.JobFilterText(held, outside, _showAllJobs), Texts.JobFilterToggle(_showAllJobs), outside);
        }
    }

    /// <summary>Eklenti kabuğunu bağlar: olayları arayüzün eşzamanlama bağlamına aktarır, yenileme komutunu kurar,
    /// ardından eklentileri ve sekmeleri yeniden kurar.</summary>
    public void UsePlugins(IPluginHost host, IPluginDialogs dialogs)
    {
        // Returning before the host is stored leaves PluginsAvailable false in demo mode.
        if (IsDemoMode)
        {
            // Örnek makinada gerçek eklentiyi çalıştırıp "Yapıyor" göstermek yanıltıcı olurdu.
            return;
        }
        _plugins = host;
        _pluginDialogs = dialogs;
        // Captures the caller's SynchronizationContext, which Post uses to bring host events onto
        // it; so this is meant to be called from the UI thread.
        _pluginContext = SynchronizationContext.Current;
        host.StateChanged += id => Post(() => OnPluginStateChanged(id));
        host.Notified += (id, code, count) => Post(() => OnNotified(id, code, count));
        // The refresh command cannot run while a refresh is in progress, which prevents
        // overlapping app-list reads.
        PluginRefreshCommand = new AsyncRelayCommand(() => ReadAppListAsync(true), () => !_pluginRefreshing);
        // Plugins are rebuilt before tabs are restored, and the update and first-step states are
        // raised last, after both are in place.
        RebuildPlugins();
        RestoreTabs();
        RaiseUpdateState();
        RaiseFirstSteps();
    }

    /// <summary>Sekme ve gösterge barı çizilebilir mi: çalışan bir kabuk var ve örnek modda değil.</summary>
    public bool PluginsAvailable => _plugins is not null && !IsDemoMode;
    /// <summary>Pencerelerin eklenti görünürlüğü okuyup değiştireceği yüzey; null iken hiçbir eklenti ekranı çizilmez.</summary>
    public IPluginHost? PluginHost => _plugins;
}
