/*
 * Shows one portal profile's local readiness and the actions that fit it. Nearly every value is
 * read on demand from the shell through the profile, so bindings see the shell's current answers.
 * Refresh is the one place that stores state: it gets a fresh assessment from the shell, chooses
 * the primary action, rebuilds the device list and restores the selection. It then raises a change
 * for all bindings. The constructor builds every command before calling Refresh, so Assessment and
 * PrimaryAction already hold values when a view first reads them. Each command only hands the
 * profile to a shell method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// One instance belongs to one profile. Its labels and notes are empty or fall back to a default
/// text when the matching Can flag is false, so the view is expected to hide them by that flag.
/// </summary>
public sealed class PortalDetailViewModel : PageViewModel
{
    /// <summary>
    /// A sentinel option with a null SessionId. It heads both option lists and is the fallback in
    /// Refresh when no option matches. Choosing it sends a null id to the shell.
    /// </summary>
    private static readonly DeviceOption NotSelected = new(null, "Seçilmedi");
    /// <summary>
    /// The fixed list used in demo mode. The same instance is reused on every Refresh, so its
    /// entries never change.
    /// </summary>
    private static readonly IReadOnlyList<DeviceOption> DemoOptions = new[]
    {
        NotSelected,
        new DeviceOption("device-1", "Kişisel e-imza · A"),
        new DeviceOption("device-2", "Kişisel e-imza · B")
    };
    /// <summary>
    /// Refresh writes this field directly rather than through SelectedDevice. Restoring the shell's
    /// own choice therefore does not call SelectDemoDevice or SelectCertificate back.
    /// </summary>
    private DeviceOption _selectedDevice;

    /// <summary>
    /// InstallHelperNote picks this text over InstallNote when the helper package's Unsigned flag
    /// is set.
    /// </summary>
    public const string UnsignedInstallNote =
        "Resmî dosya indirilir ve özeti (SHA-256) incelenen kopyayla karşılaştırılır; " +
        "dosya yayıncısınca imzalanmamıştır. Kurulum yönetici izni istemez. Bitince " +
        "bilgisayar yeniden kontrol edilir.";

    public const string InstallNote =
        "Resmî dosya indirilir, özeti ve yayıncı imzası doğrulanır, sağlayıcının " +
        "kurulum penceresi açılır. Bitince bilgisayar yeniden kontrol edilir.";

    public PortalDetailViewModel(ShellViewModel shell, PortalProfile profile)
        : base(shell, "jobs")
    {
        // Assigned first because the command predicates below and Refresh all read Profile.
        Profile = profile;
        BackCommand = new RelayCommand(() => Shell.Navigate(NavKey));
        // Opens the page without the readiness gate, so it passes localPrerequisitesPassed as
        // false. It can run only when the profile has a verified launch URL.
        OpenOfficialOnlyCommand = new AsyncRelayCommand(
            () => Shell.RequestOfficialPageAsync(Profile, localPrerequisitesPassed: false),
            () => Profile.HasVerifiedLaunchUrl);
        StartHelpersCommand = new AsyncRelayCommand(() => Shell.StartHelpersAsync(Profile));
        // Every install-type command has the same guard. None can start while Shell.IsInstalling
        // is true, so two installs never begin from this page at once.
        InstallHelperCommand = new AsyncRelayCommand(
            () => Shell.RequestHelperInstallAsync(Profile, opensAfter: false),
            () => !Shell.IsInstalling);
        ReinstallHelperCommand = new AsyncRelayCommand(
            () => Shell.RequestHelperReinstallAsync(Profile),
            () => !Shell.IsInstalling);
        ShowLicenseFileCommand = new RelayCommand(() => Shell.RevealHelperLicenseFile(Profile));
        UpdateHelperCommand = new AsyncRelayCommand(
            () => Shell.RequestHelperUpdateAsync(Profile),
            () => !Shell.IsInstalling);
        InstallJavaCommand = new AsyncRelayCommand(
            async () =>
            {
                // The package is looked up again at click time rather than taken from
                // CanInstallJava. If Java stops being needed between render and click, the click
                // does nothing.
                var package = Shell.JavaToInstall(Profile);
                if (package is not null)
                {
                    await Shell.InstallPackageAsync(package, Profile, opensAfter: false);
                }
            },
            () => !Shell.IsInstalling);
        OpenAkisPageCommand = new RelayCommand(() => Shell.RequestDriverPage("akis"));
        InstallAkisCommand = new AsyncRelayCommand(
            () => Shell.InstallAkisAsync(Profile, nameJob: true),
            () => !Shell.IsInstalling);
        InstallETokenCommand = new AsyncRelayCommand(
            async () =>
            {
                // The eToken package is looked up again at click time in the same way. A null
                // result means no install is started.
                var package = Shell.ETokenPackage(Profile);
                if (package is not null)
                {
                    await Shell.InstallPackageAsync(package, Profile, opensAfter: false);
                }
            },
            () => !Shell.IsInstalling);
        OpenHelperPageCommand = new RelayCommand(() => Shell.RequestHelperPage(Profile));
        OpenETokenPageCommand = new RelayCommand(() => Shell.RequestDriverPage("etoken"));
        InstallToolCommand = new AsyncRelayCommand(
            async () =>
            {
                // Only the first undetected package is installed per click. Passing no profile
                // means the consent text names no job.
                var package = Shell.UndetectedPackages(Profile).FirstOrDefault();
                if (package is not null)
                {
                    await Shell.InstallPackageAsync(
                        package,
                        missingFor: null,
                        opensAfter: false);
                }
            },
            () => !Shell.IsInstalling);
        // Only gives the field a start value. Refresh, called next, replaces it with the option
        // that matches the shell's current choice.
        _selectedDevice = NotSelected;
        // Must stay last. Checks, ResultTitle, PrimaryAction and the other properties read
        // Assessment and PrimaryAction, which stay unset until Refresh runs.
        Refresh();
    }

    public PortalProfile Profile { get; }

    /// <summary>
    /// Replaced only by Refresh. It is a snapshot, so Checks and the Result properties show the
    /// last Refresh, not the live shell state.
    /// </summary>
    public PortalAssessment Assessment { get; private set; }

    public override string Title => Profile.Name + " · Hazırlık";
    public override string Subtitle => "Yalnız bu işlem için gereken yerel kontrolleri görüntüleyin.";

    // Yalnız sağlık işlerinde gösterilen kısa not; diğer işlerde boştur.
    public string? ContextNote => Profile.Category == "Sağlık"
        ? "Giriş için yerel hazırlık. Hasta, muayene veya reçete verisi okunmaz; işlemler resmî sağlık sistemlerinde kalır."
        : null;

    /// <summary>
    /// True only for profiles whose Category is exactly "Sağlık"; every other category has no note.
    /// </summary>
    public bool HasContextNote => ContextNote is not null;
    public override string BreadcrumbParent => Texts.NavigationLabel(NavKey);
    public override ICommand BreadcrumbCommand => BackCommand;

    public ICommand BackCommand { get; }

    public IReadOnlyList<CheckRow> Checks => Assessment.Checks;

    /// <summary>
    /// The demo flag is tested before the state. A demo assessment therefore shows the demo text
    /// even when its state is NotChecked.
    /// </summary>
    public string ChecksNote => Assessment.IsDemo
        ? "Tüm sonuçlar seçili demo senaryosuna aittir; gerçek cihazdan okunmamıştır."
        : Assessment.State == PortalState.NotChecked
            ? "Henüz tarama yapılmadı. Hiçbir satır tahminle doldurulmadı."
            : "Sonuçlar bu bilgisayardaki salt-okunur taramaya aittir. " +
              "Kurulum izi, bileşenin çalıştığının kanıtı değildir.";

    /// <summary>
    /// A fixed five-step list for this instance; Refresh does not change it.
    /// </summary>
    public IReadOnlyList<StepItem> Steps { get; } =
    [
        new(1, "Kontrol et"),
        new(2, "Değişikliği incele"),
        new(3, "Onayla"),
        new(4, "Tekrar test"),
        new(5, "Resmî sayfayı aç")
    ];

    /// <summary>
    /// Starts as the demo list and is replaced by Refresh outside demo mode.
    /// </summary>
    public IReadOnlyList<DeviceOption> DeviceOptions { get; private set; } = DemoOptions;

    public StatusInfo ResultStatus => Assessment.Status;
    public string ResultTitle => Texts.ResultTitle(Assessment.State);
    public string ResultMessage => Assessment.Message;

    /// <summary>
    /// Any state other than Blocked, NotChecked or Ready, such as Attention or Selection, shows
    /// "?".
    /// </summary>
    public string ResultGlyph => Assessment.State switch
    {
        PortalState.Blocked => "!",
        PortalState.NotChecked => "–",
        PortalState.Ready => "onay",
        _ => "?"
    };

    public ICommand PrimaryAction { get; private set; }
    public string PrimaryActionLabel { get; private set; } = "";

    public bool PrimaryIsOfficialLogin { get; private set; }
    /// <summary>
    /// False only for the label set in the last branch of Refresh. The comparison is by text, so
    /// both strings must be changed together.
    /// </summary>
    public bool PrimaryIsProminent => PrimaryActionLabel != "Yeniden kontrol et";

    /// <summary>
    /// Hides the secondary link when the primary button already opens the official login, so the
    /// page never offers two buttons that open the same page.
    /// </summary>
    public bool CanOpenOfficialOnly => Profile.HasVerifiedLaunchUrl && !PrimaryIsOfficialLogin;
    public ICommand OpenOfficialOnlyCommand { get; }

    /// <summary>
    /// Asks the shell each time it is read. OfficialOnlyLabel, OfficialOnlyNote and
    /// CanStartHelpersOnly each repeat that query.
    /// </summary>
    public bool StartsHelpers => Shell.HelpersToStart(Profile).Count > 0;

    public string OfficialOnlyLabel => StartsHelpers
        ? "Yardımcıyı başlat ve resmî sayfayı aç"
        : "Yalnız resmî sayfayı aç";

    // Doğrulanmış giriş adresi olmayan işlerde yalnız yardımcı başlatılır; sayfa açılmaz.
    public bool CanStartHelpersOnly => StartsHelpers && !Profile.HasVerifiedLaunchUrl;
    public ICommand StartHelpersCommand { get; }

    public string StartHelpersNote =>
        "Resmî yardımcı uygulamayı onayınızla başlatır; bu işin resmî adresi doğrulanmadığı için sayfa açılmaz.";

    public bool CanInstallHelper => Shell.HelpersToInstall(Profile).Count > 0;
    public ICommand InstallHelperCommand { get; }

    /// <summary>
    /// Takes the first helper still to install and looks up its package by Id. The result is null
    /// when there is no helper, or when the shell has no package for that helper. In both cases the
    /// label and note fall back to the browser-download wording.
    /// </summary>
    InstallerPackage? HelperPackage =>
        Shell.HelpersToInstall(Profile).FirstOrDefault() is { } helper
            ? Shell.PackageFor(helper.Id)
            : null;

    public string InstallHelperLabel => HelperPackage is { } p
        ? p.Name + " indir ve kur"
        : "Resmî kurulum dosyasını indir";

    public string InstallHelperNote => HelperPackage is { } p
        ? (p.Unsigned ? UnsignedInstallNote : InstallNote)
        : "Resmî kurulum dosyası tarayıcınızda iner; kurulumu siz çalıştırırsınız. " +
          "Kurulumdan sonra yeniden kontrol edin.";

    public bool CanReinstallHelper => Shell.HelpersToReinstall(Profile).Count > 0;
    public ICommand ReinstallHelperCommand { get; }

    /// <summary>
    /// Names only the first helper to reinstall, even when several are listed.
    /// </summary>
    public string ReinstallHelperLabel =>
        Shell.HelpersToReinstall(Profile).FirstOrDefault() is { } helper
            ? helper.Name + ": kaldır ve yeniden kur"
            : "";

    public string ReinstallHelperNote =>
        "Kurulu program Windows'un kendi kaldırma penceresiyle kaldırılır; " +
        "ardından resmî dosya indirilir, özeti ve yayıncı imzası doğrulanır " +
        "ve sağlayıcının kurulum penceresi açılır. Windows iki adımda da " +
        "yönetici onayı ister.";

    /// <summary>
    /// Both this and InstallJavaLabel query JavaToInstall separately, so they stay in step with the
    /// click-time check in InstallJavaCommand.
    /// </summary>
    public bool CanInstallJava => Shell.JavaToInstall(Profile) is not null;
    public ICommand InstallJavaCommand { get; }

    public string InstallJavaLabel =>
        Shell.JavaToInstall(Profile) is { } package
            ? "Java'yı indir ve kur (" + package.DisplayVersion + ")"
            : "";

    public string InstallJavaNote =>
        "Bu iş için gereken resmî uygulama Java ile çalışır ve Java bulunamadı. " +
        "Resmî dosya indirilir, özeti ve yayıncı imzası doğrulanır, sağlayıcının " +
        "kurulum penceresi açılır. Bitince bilgisayar yeniden kontrol edilir.";

    /// <summary>
    /// Gates both driver page links. CanOpenAkisPage and CanOpenETokenPage add their own conditions
    /// on top of it.
    /// </summary>
    public bool CanOpenDriverPages => Shell.NeedsDriver(Profile);
    public bool CanOpenHelperPage => Shell.HelperPagesToOffer(Profile).Count > 0;

    public string HelperPageLabel =>
        Shell.HelperPagesToOffer(Profile).FirstOrDefault() is { } helper
            ? helper.Name + " resmî sayfasını aç"
            : "";

    public string HelperPageNote =>
        "Pusula bu programı başlatmaz; yalnız çalışıp çalışmadığına bakar. Açtıktan " +
        "(ya da kurduktan) sonra “Yeniden kontrol et”e basın.";

    public ICommand OpenHelperPageCommand { get; }
    public ICommand OpenAkisPageCommand { get; }
    public ICommand OpenETokenPageCommand { get; }

    public bool CanInstallAkis => Shell.AkisPackage(Profile) is not null;

    // Sürücü buradan kurulabiliyorsa sayfa bağlantısı gösterilmez.
    public bool CanOpenAkisPage => CanOpenDriverPages
        && !CanInstallAkis
        && Shell.CardFamily(Profile) != "etoken";

    public ICommand InstallAkisCommand { get; }

    /// <summary>
    /// The version shown is always the AKİS package's. The wording names Java as well whenever
    /// JavaForAkis returns a package.
    /// </summary>
    public string InstallAkisLabel =>
        Shell.AkisPackage(Profile) is { } package
            ? (Shell.JavaForAkis() is null
                ? "AKİS kart sürücüsünü indir ve kur (" + package.DisplayVersion + ")"
                : "Java ve AKİS kart sürücüsünü indir ve kur (" + package.DisplayVersion + ")")
            : "";

    public bool CanInstallEToken => Shell.ETokenPackage(Profile) is not null;
    /// <summary>
    /// Mirrors the AKİS link. It shows only when a driver is needed, no eToken package can be
    /// installed here, and the card was not identified as AKİS. For example, family "akis" hides
    /// this link, and the AKİS link then shows only if AkisPackage is null.
    /// </summary>
    public bool CanOpenETokenPage => CanOpenDriverPages
        && !CanInstallEToken
        && Shell.CardFamily(Profile) != "akis";
    public ICommand InstallETokenCommand { get; }

    public string InstallETokenLabel =>
        Shell.ETokenPackage(Profile) is { } package
            ? "eToken sürücüsünü indir ve kur (SafeNet " + package.DisplayVersion + ")"
            : "";

    /// <summary>
    /// Any family other than "akis" or "etoken", including null, gets the default text, which
    /// leaves the driver choice to the user.
    /// </summary>
    public string DriverNote => Shell.CardFamily(Profile) switch
    {
        "akis" => "Kart kimliğinden (ATR) AKİS kartı olduğu anlaşıldı. Sürücüyü Pusula kurar: " +
                  "64 bit Java yoksa önce Java 8, sonra AKİS 6.5.4. Dosyalar resmî kaynaklarından " +
                  "iner; özetleri ve yayıncı imzaları doğrulanır, kurulum pencerelerini siz " +
                  "onaylarsınız.",
        "etoken" => "Kart kimliğinden (ATR) SafeNet eToken olduğu anlaşıldı. Sürücüsünü " +
                    "(SafeNet Authentication Client) Pusula kurar; Thales imzası doğrulanır, " +
                    "kurulum penceresini siz onaylarsınız.",
        _ => "Kartınızın hangi sürücüyü kullandığını e-imzanızı aldığınız kuruluş (ESHS) " +
             "söyler; seçimi siz yaparsınız. AKİS ve eToken sürücülerini Pusula kurar: " +
             "dosyalar resmî kaynaklarından iner, özetleri ve yayıncı imzaları doğrulanır, " +
             "kurulum pencerelerini siz onaylarsınız."
    };

    /// <summary>
    /// Counts every undetected package, but InstallToolCommand installs only the first one per
    /// click.
    /// </summary>
    public bool CanInstallTool => Shell.UndetectedPackages(Profile).Count > 0;
    public ICommand InstallToolCommand { get; }

    public string InstallToolLabel =>
        Shell.UndetectedPackages(Profile).FirstOrDefault() is { } package
            ? package.Name + " indir ve kur"
            : "";

    public string InstallToolNote =>
        "Bu aracın bu bilgisayarda kurulu olup olmadığı henüz ölçülemiyor. Kurulu değilse: " +
        "Resmî dosya indirilir, özeti ve yayıncı imzası doğrulanır, sağlayıcının kurulum " +
        "penceresi açılır. Bitince bilgisayar yeniden kontrol edilir.";

    public bool CanShowLicenseFile => Shell.HelperLicenseFilesToFix(Profile).Count > 0;
    public ICommand ShowLicenseFileCommand { get; }

    public bool CanUpdateHelper => Shell.HelperUpdates(Profile).Count > 0;
    public ICommand UpdateHelperCommand { get; }

    /// <summary>
    /// Matches only when the first entry's helper is non-null. An empty update list therefore gives
    /// an empty label, and only the first update is named.
    /// </summary>
    public string UpdateHelperLabel =>
        Shell.HelperUpdates(Profile).FirstOrDefault() is ({ } helper, _, var latest)
            ? helper.Name + " " + latest + " güncellemesini indir"
            : "";

    public string UpdateHelperNote =>
        Shell.HelperUpdates(Profile).FirstOrDefault() is (_, var version, var latest)
            ? "Kurulu sürüm " + version + "; resmî sayfada " + latest + " var. " +
              "Kurulum dosyası tarayıcınızda iner, kurulumu siz çalıştırırsınız."
            : "";

    public string ShowLicenseFileNote =>
        "Dosya Gezgini'nde dosyayı seçili açar; dosyayı siz taşırsınız, Windows " +
        "yönetici izni isteyebilir. Bu uygulama dosyayı silmez ve yönetici olarak " +
        "çalışmaz.";

    public string OfficialOnlyNote => StartsHelpers
        ? "Önce gereken resmî yardımcıyı onayınızla başlatır, sonra sayfayı açar; yerel hazırlık onayı değildir."
        : "Yalnız resmî sayfayı açar; yerel hazırlık onayı değildir.";

    public bool LinkUnverified => !Profile.HasVerifiedLaunchUrl;
    public string LinkUnverifiedText => "Resmî bağlantı doğrulanmalı · tahmini adres açılmaz.";

    /// <summary>
    /// Outside demo mode the picker stays required once a certificate is chosen, not only while the
    /// assessment is in the Selection state.
    /// </summary>
    public bool IsSelectionRequired => Assessment.State == PortalState.Selection
        || (!Shell.IsDemoMode && Shell.CertificateSelection is not null);

    public DeviceOption SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // SetProperty reports no change when the same option is set again, so the shell is not
            // called for a repeat choice.
            if (!SetProperty(ref _selectedDevice, value))
            {
                return;
            }

            // The mode is checked at set time and decides which shell selection gets the id.
            // Choosing NotSelected passes null.
            if (Shell.IsDemoMode)
            {
                Shell.SelectDemoDevice(value?.SessionId);
            }
            else
            {
                Shell.SelectCertificate(value?.SessionId);
            }
        }
    }

    /// <summary>
    /// True only for these two profile ids; SecurityText then chooses its wording by which one it
    /// is.
    /// </summary>
    public bool IsEdevlet => Profile.Id is "public-edevlet" or "public-edevlet-kimlik";

    public string SecurityText => IsEdevlet
        ? "T.C. kimlik numarası, işlem kodu ve PIN bu uygulamada istenmez. " +
          (Profile.Id == "public-edevlet-kimlik"
              ? "Kimlik kartı doğrulaması resmî Kimlik Kartı Uygulamasında, sizin onayınızla yapılır."
              : "İmzalama resmî yardımcı uygulamada, sizin onayınızla yapılır.")
        : "Pusula portal içinde işlem yapmaz. Onarım yapılacaksa önce değişiklikleri " +
          "ve etkilenen işlemleri gösterir.";

    public override void Refresh()
    {
        // Taken first because every branch below depends on it.
        Assessment = Shell.Assess(Profile);
        // A demo repair is offered only in demo mode, for the Shared scenario, and only before the
        // demo has been repaired.
        bool demoHasFix = Shell.IsDemoMode
            && Shell.SelectedDemoScenario.Scenario == DemoScenario.Shared
            && !Shell.DemoRepaired;
        // Checked first, so a ready profile with a verified URL always gets the login button, even
        // in demo mode with a pending fix.
        PrimaryIsOfficialLogin = Assessment.IsReady && Profile.HasVerifiedLaunchUrl;

        if (PrimaryIsOfficialLogin)
        {
            PrimaryActionLabel = "Resmî girişi aç";
            // A new command is built on each Refresh. The click tests readiness again through
            // Shell.Assess instead of trusting the stored Assessment.
            PrimaryAction = new AsyncRelayCommand(async () =>
            {
                // Sayfa açılmadan önce hazırlık yeniden değerlendirilir.
                if (Shell.Assess(Profile).IsReady)
                {
                    await Shell.RequestOfficialPageAsync(Profile, localPrerequisitesPassed: true);
                }
                else
                {
                    // If readiness has lapsed since this Refresh, the page is not opened and
                    // Shell.RefreshAll is called instead.
                    Shell.RefreshAll();
                }
            });
        }
        else if (demoHasFix && Assessment.State == PortalState.Attention)
        {
            // Reached only when the state is Attention and demoHasFix holds. A real, non-demo
            // Attention state falls through to the re-check branch.
            PrimaryActionLabel = "Düzeltme planını incele";
            PrimaryAction = new RelayCommand(Shell.ReviewRepairPlan);
        }
        else if (Assessment.State == PortalState.NotChecked)
        {
            PrimaryActionLabel = "Bilgisayarı kontrol et";
            // Both this branch and the next run the same ScanCommand. Only the label differs, and
            // PrimaryIsProminent depends on that label.
            PrimaryAction = Shell.ScanCommand;
        }
        else
        {
            PrimaryActionLabel = "Yeniden kontrol et";
            PrimaryAction = Shell.ScanCommand;
        }

        // Outside demo mode the list is rebuilt from the shell each time, always with NotSelected
        // first.
        DeviceOptions = Shell.IsDemoMode
            ? DemoOptions
            : new[] { NotSelected }.Concat(Shell.CertificateOptions(Profile)).ToArray();

        string chosen = Shell.IsDemoMode ? Shell.DemoSelection : Shell.CertificateSelection;
        // The non-null guard keeps a null choice from matching NotSelected by equality; such a
        // choice reaches NotSelected through the fallback instead. For example, "device-2" in demo
        // mode selects option B, while null or an id no longer listed selects NotSelected.
        _selectedDevice = DeviceOptions.FirstOrDefault(o => o.SessionId != null && o.SessionId == chosen) ?? NotSelected;
        // The empty name is the usual INotifyPropertyChanged signal that any property may have
        // changed. Every computed label and flag above is then read again.
        OnPropertyChanged(string.Empty);
    }
}
