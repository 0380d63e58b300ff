/*
 * Helper apps, their licence files, installs, updates and the portal's official page are handled
 * here as part of the shell view model, all driven by the current Snapshot and the Catalog. Query
 * methods such as HelpersToInstall, HelperUpdates and HelperLicenseFilesToFix build lists from the
 * snapshot, and the Request* methods act on the first entry after the user confirms a dialog.
 * OpenOrLaunchAsync is the click entry point: it installs or reinstalls as needed, then opens the
 * official page or the preparation page. Helper start results are written back into _snapshot
 * through record `with` copies, followed by RefreshAll.
 */
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Lisans dosyası bulunan ve düzeltilebilir bir lisans hatası olan yardımcılar.</summary>
    public IReadOnlyList<HelperProfile> HelperLicenseFilesToFix(PortalProfile profile)
    {
        // Checking _helpers here also covers the `_helpers!` in RevealHelperLicenseFile, which
        // only reaches that call when this method returned a helper.
        if (_helpers is null || Snapshot?.Helpers is not { } observed)
        {
            return Array.Empty<HelperProfile>();
        }

        // A helper is kept only if its catalog entry has a License and LicenseFindingFor marks the
        // observation as Fixable. The observation can be null when the snapshot has no entry for
        // that requirement.
        return profile.Requires
            .Select(requirement => (Helper: Catalog.Helpers.Find(requirement),
                                    Observed: observed.FirstOrDefault(o => o.Id == requirement)))
            .Where(x => x.Helper?.License is not null && LicenseFindingFor(x.Observed) is { Fixable: true })
            .Select(x => x.Helper!)
            .ToArray();
    }

    /// <summary>Yardımcının lisans dosyasının yerini onaydan sonra Dosya Gezgini'nde gösterir; dosyanın taşınması kullanıcıya bırakılır.</summary>
    public bool RevealHelperLicenseFile(PortalProfile profile)
    {
        // Only the first fixable helper is handled per call, so a second helper needs another
        // call.
        HelperProfile? helper = HelperLicenseFilesToFix(profile).FirstOrDefault();
        if (helper is null)
        {
            return false;
        }

        // If the user declines, nothing is revealed and no event is recorded.
        if (_dialogs.Confirm("Lisans dosyası", Texts.LicenseFixSteps(helper), "Klasörü aç") != DialogResultKind.Confirm)
        {
            return false;
        }

        string outcome;
        try
        {
            // Any exception is turned into the HELPER_REVEAL_FAILED code, so every failure goes
            // through the same event and dialog path below.
            outcome = _helpers!.RevealLicenseFile(helper.Id);
        }
        catch (Exception)
        {
            outcome = "HELPER_REVEAL_FAILED";
        }

        // Only this exact code counts as success. Every other code, including unknown ones, is
        // logged and shown to the user with the code.
        if (outcome == "HELPER_LICENSE_FILE_SHOWN")
        {
            AddEvent("helper.license_file_shown",
                helper.Name + ": lisans dosyası Dosya Gezgini'nde gösterildi; dosyayı kullanıcı taşır.", EventKind.Repair);
            return true;
        }

        AddEvent("helper.license_file_show_failed",
            helper.Name + ": lisans dosyası gösterilemedi (kod: " + outcome + ").", EventKind.Repair);
        _dialogs.Inform("Lisans dosyası", Texts.LicenseRevealFailed(outcome));
        return false;
    }

    public IReadOnlyList<HelperProfile> HelpersToInstall(PortalProfile profile)
    {
        // Demo mode and a missing helper snapshot both give an empty list, so no install is ever
        // offered before a scan has produced helper data.
        if (IsDemoMode || Snapshot?.Helpers is not { } observed)
        {
            return Array.Empty<HelperProfile>();
        }

        // A helper qualifies when it has an InstallUrl and HelperPresent is false. Hidden packages
        // also need a catalog package, because they have no download page to offer.
        return profile.Requires
            .Select(requirement => (Helper: Catalog.Helpers.Find(requirement),
                                    Observed: observed.FirstOrDefault(o => o.Id == requirement)))
            .Where(x => x.Helper?.InstallUrl is not null && !HelperPresent(x.Helper.Id)
                // Gizli paket yalnız katalogda kurulum paketi varsa sunulur.
                && (x.Helper.Kind != HelperKind.HiddenPackage || PackageFor(x.Helper.Id) is not null))
            .Select(x => x.Helper!)
            .ToArray();
    }

    /// <summary>Bilinen bir yardımcının bu makinede bulunup bulunmadığını söyler.</summary>
    public bool HelperPresent(string helperId)
    {
        // With no snapshot, every helper is reported absent.
        if (Snapshot is not { } snapshot)
        {
            return false;
        }

        HelperObservation? observed = snapshot.Helpers?.FirstOrDefault(h => h.Id == helperId);
        HelperProfile? helperProfile = Catalog.Helpers.Find(helperId);
        // A hidden package counts as present when its observation is Live or any scanned component
        // carries its id as PackageId. An installed but stopped hidden package is therefore still
        // found through the components list.
        if (helperProfile?.Kind == HelperKind.HiddenPackage)
        {
            return observed?.State == HelperRuntime.Live
                || snapshot.Components.Any(c => c.PackageId == helperId);
        }

        // For other kinds, any observed state other than NotInstalled counts as present, Reachable
        // included.
        return observed is not null && observed.State != HelperRuntime.NotInstalled;
    }


    /// <summary>Portalın gerektirdiği yardımcıları onaydan sonra başlatır.</summary>
    public async Task<bool> StartHelpersAsync(PortalProfile profile)
    {
        // When there is nothing to start, the method returns false before any dialog is shown.
        IReadOnlyList<HelperProfile> helpers = HelpersToStart(profile);
        if (helpers.Count == 0)
        {
            return false;
        }

        if (_dialogs.Confirm("Yardımcı uygulama", Texts.HelperConsent(helpers), "Başlat") != DialogResultKind.Confirm)
        {
            return false;
        }

        // Helpers start one after another, and a failed start does not stop the rest. The method
        // still returns true because results are reported through toasts and events.
        foreach (HelperProfile helper in helpers)
        {
            await StartHelperAsync(helper);
        }

        return true;
    }

    /// <summary>Eksik ilk yardımcı için kurulum ister: katalogda paketi varsa paket kurulur, yoksa resmî indirme adresi açılır.</summary>
    public async Task<bool> RequestHelperInstallAsync(PortalProfile profile, bool opensAfter = false)
    {
        // The catalog package wins over the download page. RequestHelperInstall recomputes the
        // same first helper from HelpersToInstall, so both paths act on one helper while the
        // snapshot is unchanged.
        HelperProfile? helper = HelpersToInstall(profile).FirstOrDefault();
        if (helper is null)
        {
            return false;
        }

        InstallerPackage? package = PackageFor(helper.Id);
        if (package is not null)
        {
            return await InstallPackageAsync(package, profile, opensAfter: opensAfter);
        }

        // Katalogda paketi olmayan yardımcı için resmî indirme adresi açılır.
        return RequestHelperInstall(profile);
    }

    /// <summary>Katalogda paketi olmayan yardımcı için elle kurulum: onaydan sonra resmî indirme adresi varsayılan tarayıcıda açılır. Kurulum kullanıcı tarafından yapılır.</summary>
    public bool RequestHelperInstall(PortalProfile profile)
    {
        // The helper is null when the list is empty, so url is null and the method returns false
        // before any dialog.
        HelperProfile? helper = HelpersToInstall(profile).FirstOrDefault();
        string? url = helper?.InstallUrl;
        if (url is null)
        {
            return false;
        }

        if (_dialogs.Confirm("Resmî kurulum", Texts.HelperInstallConsent(helper!), "Resmî kurulum dosyasını indir") != DialogResultKind.Confirm)
        {
            return false;
        }

        // The policy check runs after consent. A URL the policy refuses returns false silently,
        // with no message.
        if (!BraviVo.Core.OfficialUriPolicy.IsAllowedInstallUri(url))
        {
            return false;
        }

        // Failures of _launcher.Open are caught and shown with the LAUNCH_FAILED code. An event is
        // recorded only on success.
        try
        {
            _launcher.Open(url!);
            AddEvent("helper.install_download_opened", helper!.Name + ": resmî kurulum dosyası varsayılan tarayıcıda açıldı; kurulum kullanıcı tarafından yapılır.", EventKind.Portal);
            return true;
        }
        catch (Exception)
        {
            _dialogs.Inform("Resmî kurulum", "Resmî kurulum adresi açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary>Portal hazır durumdaysa ve doğrulanmış resmî adresi varsa doğrudan açılabilir.</summary>
    public bool CanLaunchDirectly(PortalProfile profile)
    {
        // Direct launch is refused during a scan or demo mode, when no scan result exists, or when
        // the profile has no verified launch URL.
        if (IsDemoMode || IsScanning || Snapshot is not { } snapshot || !profile.HasVerifiedLaunchUrl)
        {
            return false;
        }

        // Readiness comes from PortalEvaluator using the current clock, the certificate selection
        // and the catalog's latest versions. Only Readiness.Ready allows a direct launch.
        return PortalEvaluator.Evaluate(profile, snapshot, _clock.UtcNow, _certificateSelection, Catalog.LatestVersions).State == Readiness.Ready;
    }

    /// <summary>Ana sayfadaki portal tıklaması: gerekirse onayla eksik/bozuk/eski programı kurar, hazırsa resmî sayfayı açar, değilse hazırlık sayfasına yönlendirir.</summary>
    public async Task OpenOrLaunchAsync(PortalProfile profile)
    {
        PortalAssessment assessment = Assess(profile);
        string? missing = MissingProgram(profile);
        // ReinstallProgram is asked only when nothing is missing, so at most one of missing and
        // reinstall is non-null.
        string? reinstall = missing is null ? ReinstallProgram(profile) : null;
        bool direct = CanLaunchDirectly(profile);
        bool offersUpdate = direct && OffersToolUpdate(profile);
        // The text only describes the decision for the diagnostic log written below. The branches
        // that follow test the same conditions in the same order, so the log matches what happens.
        string decision = offersUpdate
            ? "eski sürüm: " + reinstall + "; yeni sürümü kurma onayı soruluyor, sonra resmî sayfa"
            : direct ? "resmî sayfa açılıyor"
            : missing is not null ? "eksik program: " + missing + "; kurulum onayı soruluyor"
            : reinstall is not null ? "kurulu ama kullanılamıyor: " + reinstall + "; kaldırıp yeniden kurma onayı soruluyor"
            : IsScanning ? "hazırlık sayfası (tarama sürüyor; doğrudan açma ve kurulum beklenir)"
            : IsInstalling ? "hazırlık sayfası (başka bir kurulum sürüyor)"
            : "hazırlık sayfası";
        _log.Write(DiagnosticLevel.Info, "tıklama", $"{profile.Id}: {assessment.State} ({assessment.Code}) → " + decision);

        // An update offer applies only when the portal is already directly launchable and
        // OffersToolUpdate agrees.
        if (offersUpdate)
        {
            InstallAttempt update = await ReinstallAsync(profile, true);
            // A declined or unstarted update still opens the official page, because the portal was
            // ready before the offer.
            if (update is InstallAttempt.NotStarted or InstallAttempt.Declined)
            {
                await LaunchOfficialAsync(profile);
                return;
            }

            // Any other non-Completed result, such as a failed install, stops here without opening
            // anything.
            if (update != InstallAttempt.Completed)
            {
                return;
            }

            // Readiness is checked again after the update, since the reinstall may have changed
            // it. If it is no longer ready, the preparation page is shown.
            if (CanLaunchDirectly(profile))
            {
                await LaunchOfficialAsync(profile);
            }
            else
            {
                OpenPortal(profile.Id);
            }

            return;
        }

        if (direct)
        {
            await LaunchOfficialAsync(profile);
            return;
        }

        // Not ready, with nothing to install or reinstall, means only the preparation page can
        // help.
        if (missing is null && reinstall is null)
        {
            OpenPortal(profile.Id);
            return;
        }

        string? previous = null;
        // The loop runs at most five install steps. It stops early when nothing is left or when
        // the same program comes back twice in a row, which means the last step made no progress.
        // Example: missing A is installed, then B is reinstalled, then next is null and the loop
        // breaks.
        for (int step = 0; step < 5; step++)
        {
            string? next = MissingProgram(profile) ?? ReinstallProgram(profile);
            if (next is null || next == previous)
            {
                break;
            }

            // DriverStep is read before the attempt, so a decline can be matched to a driver step.
            bool driver = DriverStep(profile) is not null;
            // MissingProgram is asked again, because the previous step may have changed which
            // program is missing.
            InstallAttempt attempt = MissingProgram(profile) is not null
                ? await InstallMissingAsync(profile)
                : await ReinstallAsync(profile, true);
            // Declining a card driver install sends the user to the preparation page, where driver
            // options are shown. Other declines return silently below.
            if (attempt == InstallAttempt.Declined && driver)
            {
                _log.Write(DiagnosticLevel.Info, "tıklama", profile.Id + ": kart sürücüsü kurulumu istenmedi → hazırlık sayfası (sürücü seçenekleri)");
                OpenPortal(profile.Id);
                return;
            }

            // Failed, declined or unstarted attempts end the click without opening any page.
            if (attempt != InstallAttempt.Completed)
            {
                return;
            }

            previous = next;
        }

        // After the loop, direct launch is checked once more. Otherwise the new assessment is
        // logged before the preparation page opens.
        if (CanLaunchDirectly(profile))
        {
            await LaunchOfficialAsync(profile);
        }
        else
        {
            PortalAssessment after = Assess(profile);
            _log.Write(DiagnosticLevel.Info, "tıklama", $"{profile.Id}: kurulumdan sonra {after.State} ({after.Code}) → hazırlık sayfası");
            OpenPortal(profile.Id);
        }
    }

    /// <summary>Ana sayfadan doğrudan açma: gereken yardımcılar başlatılır ve yeniden denetlenir, ardından resmî sayfa tarayıcıda açılır. Adres izinli değilse hazırlık sayfasına yönlendirilir.</summary>
    private async Task<bool> LaunchOfficialAsync(PortalProfile profile)
    {
        // A launch URL the policy refuses falls back to the preparation page instead of opening a
        // browser.
        if (!OfficialUriPolicy.IsAllowedLaunchUri(profile.LaunchUrl))
        {
            OpenPortal(profile.Id);
            return false;
        }

        // Both lists are taken before any helper starts, so starting one helper does not change
        // which helpers get rechecked.
        IReadOnlyList<HelperProfile> helpers = HelpersToStart(profile);
        IReadOnlyList<HelperProfile> recheck = HelpersToRecheck(profile);
        if (helpers.Count > 0)
        {
            ShowToast(Texts.DirectLaunchToast(helpers), ToastKind.Info);
        }

        foreach (HelperProfile helper in helpers)
        {
            await StartHelperAsync(helper);
        }

        foreach (HelperProfile helper in recheck)
        {
            await RecheckHelperAsync(helper);
        }

        // Exceptions from OpenOfficialPage, including the default-browser fallback, become the
        // LAUNCH_FAILED dialog.
        try
        {
            OpenOfficialPage(profile);
            AddEvent("official_login.open_requested",
                profile.Name + ": ana sayfadan resmî sayfa açma isteği tarayıcıya iletildi.", EventKind.Portal);
            return true;
        }
        catch (Exception)
        {
            _dialogs.Inform("Resmî sayfa", "Resmî sayfa açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary>Çalışan yardımcılardan kurulu sürümü katalogdaki resmî en yeni sürümden eski olanlar.</summary>
    public IReadOnlyList<(HelperProfile Helper, string Installed, string Latest)> HelperUpdates(PortalProfile profile)
    {
        // Without helper observations there is nothing to compare, so no update is offered.
        if (IsDemoMode || Snapshot?.Helpers is not { } observed)
        {
            return Array.Empty<(HelperProfile, string, string)>();
        }

        List<(HelperProfile, string, string)> result = new();
        foreach (string requirement in profile.Requires)
        {
            HelperProfile? helper = Catalog.Helpers.Find(requirement);
            if (helper?.InstallUrl is null)
            {
                continue;
            }

            // Only running helpers are compared, whether Live or Reachable. A stopped or missing
            // helper gets no update offer.
            if (observed.FirstOrDefault(o => o.Id == requirement)?.State is not (HelperRuntime.Live or HelperRuntime.Reachable))
            {
                continue;
            }

            // Latest comes from the catalog package's observed upstream version. Installed comes
            // from the first scanned component with this package id and a non-null version.
            string? latest = Catalog.Packages.Packages.FirstOrDefault(p => p.Id == helper.Id)?.ObservedUpstreamVersion;
            string? installed = Snapshot.Components.FirstOrDefault(c => c.PackageId == helper.Id && c.Version is not null)?.Version;
            if (latest is not null && installed is not null)
            {
                try
                {
                    // An offer is made only when the comparer orders installed before latest.
                    // Equal or newer versions, and versions it cannot parse (caught as
                    // FormatException), give no entry.
                    if (NumericVersionComparer.Compare(installed, latest) < 0)
                    {
                        result.Add((helper, installed, latest));
                    }
                }
                catch (FormatException)
                {
                    // Sürüm okunamadı; güncelleme sunulmaz.
                }
            }
        }

        return result;
    }

    /// <summary>Portalın gerektirdiği, katalogda yardımcı olarak tanımlı olmayan ama kurulum paketi bulunan gereksinimler.</summary>
    public IReadOnlyList<InstallerPackage> UndetectedPackages(PortalProfile profile)
        => IsDemoMode
            ? Array.Empty<InstallerPackage>()
            : profile.Requires.Where(r => Catalog.Helpers.Find(r) is null).Select(PackageFor).OfType<InstallerPackage>().ToArray();

    /// <summary>Eski yardımcılardan ilki için güncelleme: katalog paketi en yeni sürümdeyse paket kurulur, yoksa resmî indirme adresi açılır.</summary>
    public async Task<bool> RequestHelperUpdateAsync(PortalProfile profile)
    {
        (HelperProfile? Helper, string Installed, string Latest) update = HelperUpdates(profile).FirstOrDefault();
        // When HelperUpdates is empty, FirstOrDefault gives a default tuple with a null Helper.
        if (update.Helper is null)
        {
            return false;
        }

        InstallerPackage? package = PackageFor(update.Helper.Id);
        // The package is used only if its version is at least the latest known upstream version.
        // Otherwise installing it would not bring the helper up to date, so the download page is
        // offered instead.
        if (package is not null && InstallPostcheck.AtLeast(package.Version, update.Latest))
        {
            return await InstallPackageAsync(package, null, opensAfter: false);
        }

        // RequestHelperUpdate takes the same first entry from HelperUpdates again.
        return RequestHelperUpdate(profile);
    }

    /// <summary>Katalogda paketi olmayan yardımcı için güncelleme: onaydan sonra resmî indirme adresi varsayılan tarayıcıda açılır; kurulumu kullanıcı yapar.</summary>
    public bool RequestHelperUpdate(PortalProfile profile)
    {
        (HelperProfile? helper, string installed, string latest) = HelperUpdates(profile).FirstOrDefault();
        // On an empty list the deconstructed helper is null, so url is null and nothing is shown.
        string? url = helper?.InstallUrl;
        if (url is null)
        {
            return false;
        }

        if (_dialogs.Confirm("Güncelleme", Texts.HelperUpdateConsent(helper!, installed, latest), "Güncellemeyi indir") != DialogResultKind.Confirm)
        {
            return false;
        }

        // As with installs, a URL the policy refuses ends the update silently after consent.
        if (!BraviVo.Core.OfficialUriPolicy.IsAllowedInstallUri(url))
        {
            return false;
        }

        try
        {
            _launcher.Open(url!);
            AddEvent("helper.update_download_opened", helper!.Name + ": " + latest + " sürümünün resmî kurulum dosyası tarayıcıda açıldı; kurulumu kullanıcı yapar.", EventKind.Portal);
            return true;
        }
        catch (Exception)
        {
            _dialogs.Inform("Güncelleme", "Resmî kurulum adresi açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary><see cref="RequestOfficialPageAsync"/> için eşzamanlı giriş.</summary>
    public bool RequestOfficialPage(PortalProfile profile, bool localPrerequisitesPassed) => RequestOfficialPageAsync(profile, localPrerequisitesPassed).GetAwaiter().GetResult();

    /// <summary>Portalın doğrulanmış resmî adresini onaydan sonra açar; gereken yardımcılar önce başlatılır ve yeniden denetlenir. Giriş başarısını doğrulamaz.</summary>
    public async Task<bool> RequestOfficialPageAsync(PortalProfile profile, bool localPrerequisitesPassed)
    {
        // Without a verified launch URL, neither the dialog nor the demo notice is shown.
        if (!profile.HasVerifiedLaunchUrl)
        {
            return false;
        }

        IReadOnlyList<HelperProfile> helpers = HelpersToStart(profile);
        IReadOnlyList<HelperProfile> recheck = HelpersToRecheck(profile);
        // The consent text depends on whether local checks passed, and it also lists the helpers
        // to be started and rechecked, so the user agrees to both in one dialog.
        string message = (localPrerequisitesPassed
                ? "Resmî sayfa varsayılan tarayıcınızda açılacak. Kimlik, işlem kodu ve PIN yalnız resmî ekranda ve resmî yardımcı uygulamada girilir. Bu işlem giriş başarısını doğrulamaz."
                : "Bu işlem yalnız resmî web sayfasını açar. Yerel hazırlık doğrulanmadı; e-imza hazırlığının tamamlandığı veya giriş başarısı anlamına gelmez.")
            + (helpers.Count == 0 ? "" : "\n\n" + Texts.HelperConsent(helpers))
            + (recheck.Count == 0 ? "" : "\n\n" + Texts.HelperRecheckNote(recheck));
        // Demo mode only shows the handoff notice and records an event. It always returns false
        // and opens nothing.
        if (IsDemoMode)
        {
            _dialogs.Inform("Resmî girişe devir", "DEMO · Gerçek üründe doğrulanmış resmî sayfa varsayılan tarayıcıda açılır. Bu demo bağlantı açmaz, PIN istemez ve imza atmaz.");
            AddEvent("official_login.handoff_shown", profile.Name + ": resmî girişe devir adımı gösterildi; gerçek oturum açılmadı.", EventKind.Portal);
            return false;
        }

        if (_dialogs.Confirm("Resmî sayfa", message, helpers.Count == 0 ? "Resmî sayfayı aç" : "Başlat ve resmî sayfayı aç") != DialogResultKind.Confirm)
        {
            return false;
        }

        // The URL policy is checked after consent and before any helper starts, so a refused URL
        // starts no helpers.
        if (!BraviVo.Core.OfficialUriPolicy.IsAllowedLaunchUri(profile.LaunchUrl))
        {
            return false;
        }

        // Helpers are started before the recheck, and both finish before the page opens, so the
        // page loads with its helpers running.
        foreach (HelperProfile helper in helpers)
        {
            await StartHelperAsync(helper);
        }

        foreach (HelperProfile helper in recheck)
        {
            await RecheckHelperAsync(helper);
        }

        try
        {
            OpenOfficialPage(profile);
            AddEvent("official_login.open_requested", profile.Name + ": resmî sayfa açma isteği tarayıcıya iletildi.", EventKind.Portal);
            return true;
        }
        catch (Exception)
        {
            _dialogs.Inform("Resmî sayfa", "Resmî sayfa açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: LAUNCH_FAILED)");
            return false;
        }
    }

    /// <summary>Portalın gerektirdiği tarayıcı eklentisi yardımcısının tarayıcısı; yoksa null.</summary>
    public string? BrowserFor(PortalProfile profile) => profile.Requires.Select(Catalog.Helpers.Find).FirstOrDefault(h => h?.Kind == HelperKind.BrowserExtension)?.Browser;

    private void OpenOfficialPage(PortalProfile profile)
    {
        // BrowserFor picks the first required browser extension helper, so the page opens in that
        // helper's browser when possible.
        string? browser = BrowserFor(profile);
        if (browser is not null)
        {
            // If OpenIn reports failure, a warning toast is shown and the default browser is used.
            // Exceptions from Open reach the caller.
            if (_launcher.OpenIn(browser, profile.LaunchUrl))
            {
                return;
            }

            // İstenen tarayıcı açılamadı; varsayılan tarayıcıya dönülür.
            ShowToast(Texts.BrowserFallback(browser), ToastKind.Warning);
        }

        _launcher.Open(profile.LaunchUrl);
    }

    /// <summary>Yardımcı başlatma sonucunun bildirim türü.</summary>
    private static ToastKind HelperToastKind(string code) => code switch
    {
        "HELPER_STARTED" or "HELPER_ALREADY_RUNNING" => ToastKind.Success,
        "HELPER_START_REQUESTED" => ToastKind.Info,
        "HELPER_START_CANCELLED" => ToastKind.Warning,
        _ => ToastKind.Error,
    };


    private async Task StartHelperAsync(HelperProfile helper)
    {
        ShowToast(helper.Name + " başlatılıyor…", ToastKind.Info);
        string outcome;
        try
        {
            // Any exception becomes HELPER_START_FAILED, which HelperToastKind maps to an error
            // toast.
            outcome = await _helpers!.StartAsync(helper.Id, CancellationToken.None);
        }
        catch (Exception)
        {
            outcome = "HELPER_START_FAILED";
        }

        (string detailCode, string detail) = Texts.HelperStartOutcome(helper.Name, outcome);
        AddEvent(detailCode, detail, EventKind.Portal);
        ShowToast(detail, HelperToastKind(outcome));
        // Only a start or already-running result marks the helper as Live and listening in the
        // snapshot. Other results leave the snapshot unchanged until the next scan.
        if (outcome is "HELPER_STARTED" or "HELPER_ALREADY_RUNNING"
            && _snapshot is { } snapshot && snapshot.Helpers is { } helpers)
        {
            // The snapshot is a record and is replaced with a modified copy. Only the matching
            // helper entry changes, and RefreshAll then updates the bound views.
            _snapshot = snapshot with
            {
                Helpers = helpers.Select(o => o.Id == helper.Id
                        ? o with { State = HelperRuntime.Live, Code = "HELPER_LISTENING" }
                        : o)
                    .ToArray(),
            };
            RefreshAll();
        }
    }

    private async Task RecheckHelperAsync(HelperProfile helper)
    {
        string outcome;
        try
        {
            outcome = await _helpers!.StartAsync(helper.Id, CancellationToken.None);
        }
        catch (Exception)
        {
            outcome = "HELPER_START_FAILED";
        }

        // StartAsync serves as a liveness probe here. A helper already running needs no event,
        // toast or snapshot change.
        if (outcome == "HELPER_ALREADY_RUNNING")
        {
            return;
        }

        (string detailCode, string detail) = Texts.HelperStartOutcome(helper.Name, outcome);
        AddEvent(detailCode, outcome == "HELPER_STARTED"
            ? helper.Name + " kapanmıştı; yeniden başlatıldı, yerel bağlantı noktası açık."
            : detail, EventKind.Portal);
        ShowToast(outcome == "HELPER_STARTED"
            ? helper.Name + " kapanmıştı; yeniden başlatıldı."
            : detail, HelperToastKind(outcome));
        // Unlike StartHelperAsync, every other outcome also updates the snapshot. HELPER_STARTED
        // gives Live and HELPER_LISTENING, and any other outcome, failure included, gives
        // Reachable and HELPER_NOT_LISTENING.
        if (_snapshot is { } snapshot && snapshot.Helpers is { } helpers)
        {
            HelperRuntime state = outcome == "HELPER_STARTED" ? HelperRuntime.Live : HelperRuntime.Reachable;
            _snapshot = snapshot with
            {
                Helpers = helpers.Select(o => o.Id == helper.Id
                        ? o with { State = state, Code = state == HelperRuntime.Live ? "HELPER_LISTENING" : "HELPER_NOT_LISTENING" }
                        : o)
                    .ToArray(),
            };
            RefreshAll();
        }
    }

}
