/*
 * Builds the updates page as one row per shared component, combining the package catalog, the
 * official installer catalog and the shell's last installed-software snapshot. Refresh walks
 * catalog packages first and uses an official installer wherever Provides and Shell.PackageFor
 * resolve one. It records those installer ids, so the second pass over the installer catalog only
 * adds helpers not yet shown. Text properties read shell state on every access, and Refresh
 * signals that all properties changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Immutable row for one component. HasAction is true only when an action command was supplied, so
/// rows built without one expose no action.
/// </summary>
public sealed class PackageRowViewModel
{
    public PackageRowViewModel(string name, string description, string installed, string observed, string recommended, string usedBy,
        StatusInfo status, ICommand details, string? actionLabel = null, ICommand? action = null)
    {
        Name = name;
        Description = description;
        Installed = installed;
        Observed = observed;
        Recommended = recommended;
        UsedBy = usedBy;
        Status = status;
        DetailsCommand = details;
        ActionLabel = actionLabel;
        ActionCommand = action;
    }

    public string Name { get; }
    public string Description { get; }
    public string Installed { get; }
    public string Observed { get; }
    public string Recommended { get; }
    public string UsedBy { get; }
    public StatusInfo Status { get; }
    public ICommand DetailsCommand { get; }
    public string? ActionLabel { get; }
    public ICommand? ActionCommand { get; }
    public bool HasAction => ActionCommand is not null;
}

public sealed class UpdatesPageViewModel : PageViewModel
{
    public IReadOnlyList<PackageRowViewModel> Rows { get; private set; } = System.Array.Empty<PackageRowViewModel>();

    public UpdatesPageViewModel(ShellViewModel shell) : base(shell, "updates")
    {
        ReviewApprovedCommand = new RelayCommand(Shell.ReviewRepairPlan);
        OpenUpdateSettingsCommand = new RelayCommand(() => Shell.OpenSettings("guncelleme"));
        // The message is chosen each time the command runs, so it follows the current
        // CanInstallPackages value rather than the value at construction.
        CheckCatalogCommand = new RelayCommand(() => Shell.Inform(
            "Katalog durumu",
            Shell.CanInstallPackages
                ? "Resmî paketler uygulamanın içindeki incelenmiş katalogdan gelir: her paketin resmî " +
                  "adresi, boyutu, SHA-256 özeti ve yayıncı imzası sabittir. Sağlayıcı dosyayı " +
                  "değiştirirse indirme doğrulanmaz ve çalıştırılmaz; katalog uygulama güncellemesiyle " +
                  "yenilenir. Taslak bileşen listesi yalnız bilgi amaçlıdır."
                : "Yerel taslak katalog kullanılıyor. İmza, sıra numarası ve geçerlilik süresi olmadığı " +
                  "için güvenilir kabul edilmez; kurulum kapalıdır. Yerel salt-okunur kontroller kullanılabilir."));
        Refresh();
    }

    public override string Title => "Güncellemeler";
    public override string Subtitle => "Ortak bileşenler tek listede. En yeni sürüm, otomatik olarak önerilen sürüm değildir.";
    public string Banner => Shell.CanInstallPackages
        ? "Kurulumlar yalnız sağlayıcının resmî sitesinden yapılır. Dosyanın özeti ve yayıncı " +
          "imzası doğrulanmadan hiçbir şey çalıştırılmaz; kurulumu sağlayıcının kendi kurulum penceresi, " +
          "sizin onayınızla yapar."
        : "Bu listede sürüm numarası veya yayıncı onayı uydurulmaz. Gerçek paket kaynağı, imzası, lisansı " +
          "ve uyumluluğu doğrulanmadan kurulum başlatılamaz.";
    public string CatalogStatus => Shell.CatalogStatus;
    /// <summary>
    /// The update status text takes precedence over the demo notice, and the last text appears only
    /// when neither applies.
    /// </summary>
    public string AppUpdateNote =>
        "Calvavia Pusula · Sürüm 1.4.0 · " +
        (Shell.CanUpdate ? Shell.UpdateStatusText
        : Shell.IsDemoMode ? "Demo modunda hiçbir bağlantı kurulmaz."
        : "Bu kopya kendi güncellemesini denetlemiyor.");
    public ICommand OpenUpdateSettingsCommand { get; }
    public ICommand ReviewApprovedCommand { get; }
    public ICommand CheckCatalogCommand { get; }

    /// <summary>
    /// Maps a catalog package id to a short description; any id not listed gets the generic
    /// shared-component text.
    /// </summary>
    public static string PackageDescription(string id) => id switch
    {
        "akis" => "Kart ailesine göre tek uygun seçenek",
        "etoken" => "Kart ailesine göre tek uygun seçenek",
        "arksigner" => "EKAP yardımcı uygulaması",
        "gib-signing-helper" => "İşleme özel yardımcı uygulama",
        "edevlet-helper" => "Resmî yardımcı uygulama",
        "java-x86" or "java-x64" => "Yalnız gerektiren uygulama için",
        _ => "Ortak bileşen",
    };

    // Resmî `Installers` kataloğundaki yardımcı/sürücü → katalogdaki ortak paket eşitliği.
    // Her ikisi de katalogdaki tek girdi; burada aynı şey yeniden tanımlanmaz.
    public static string? Provides(string packageId) => packageId switch
    {
        "arksigner" or "gib-signing-helper" => packageId,
        "java-x64" => "java",
        "akis" => "akis",
        "etoken" => "etoken",
        _ => null,
    };

    public override void Refresh()
    {
        // Portal profiles are read once and used by both passes to list which profiles need each
        // component.
        var portals = Shell.Catalog.Profiles;
        var rows = new List<PackageRowViewModel>();
        // Holds the official installer ids already shown in the first pass; the second pass skips
        // them, so no installer appears twice.
        var offered = new HashSet<string>(System.StringComparer.Ordinal);
        // Önce resmî kaynağı olan bileşenler tek satırda ortaklaştırılır; böylece aynı
        // bileşen ayrı “sürücü” ve “yardımcı uygulama” satırları olarak görünmez.
        foreach (var package in Shell.Catalog.Packages.Packages)
        {
            // Selects the profiles whose requirements expand, through CatalogData.PackagesFor, to
            // this package id; Distinct drops repeated profile names.
            var uses = portals
                .Where(p => p.Requires.Any(r => CatalogData.PackagesFor(r).Contains(package.Id)))
                .Select(p => p.Name)
                .Distinct()
                .ToArray();
            // An official installer exists only when Provides maps the id and the shell resolves
            // that target. java-x86 maps to nothing, so it always gets a fallback row.
            var official = Provides(package.Id) is { } provided ? Shell.PackageFor(provided) : null;
            // The details text depends on whether an official installer was found. In the fallback
            // text, the raw Approval value is shown unless it is exactly "unverified".
            var details = new RelayCommand(() => Shell.Inform(package.Name, official is null
                ? "Onay durumu: " + (package.Approval == "unverified" ? "doğrulanmadı" : package.Approval) +
                  ". Gerçek sürüm, SHA-256, yayıncı ve lisans kanıtları tamamlanmadan kurulum etkinleştirilmez. " +
                  "Taslak katalogda bu alanlar bilerek boş bırakılmıştır."
                : Details(official)));
            var used = uses.Length == 0 ? "Profil tanımı bekliyor" : string.Join(" · ", uses);
            // Recording the id before continuing is what stops the second loop from adding another
            // row for the same installer.
            if (official is not null)
            {
                offered.Add(official.Id);
                rows.Add(OfficialRow(official, package.Name, PackageDescription(package.Id), InstalledText(package.Id), used, details));
                continue;
            }
            // Card driver packages without an official installer still get a neutral row whose
            // action opens the provider page, but only while installation is enabled.
            if ((package.Id is "etoken" or "akis") && Shell.CanInstallPackages)
            {
                rows.Add(new PackageRowViewModel(package.Name, PackageDescription(package.Id),
                    InstalledText(package.Id), package.ObservedUpstreamVersion ?? "Gözlenmedi",
                    "Doğrulama bekliyor", used,
                    new StatusInfo(StatusTone.Neutral, "Resmî sayfa", "↗"), details,
                    "Sayfayı aç", new RelayCommand(() => Shell.RequestDriverPage(package.Id))));
                continue;
            }
            // Every other package gets a warning row with install disabled and no action.
            // RecommendedVersion falls back to the awaiting-verification text.
            rows.Add(new PackageRowViewModel(package.Name, PackageDescription(package.Id),
                InstalledText(package.Id), package.ObservedUpstreamVersion ?? "Gözlenmedi",
                package.RecommendedVersion ?? "Doğrulama bekliyor", used,
                new StatusInfo(StatusTone.Warning, "Kurulum kapalı", "–"), details));
        }
        // Yardımcı uygulamalar katalogda yok; resmî kataloğu onlar için ayrı satır üretir.
        foreach (var official in Shell.Catalog.Installers.Packages
                     .Where(p => p.Kind is not PackageKind.Framework && !offered.Contains(p.Id)))
        {
            if (Shell.PackageFor(official.Provides) is null)
            {
                continue;
            }
            // Unlike the first pass, profiles are matched on the provided id directly, without
            // expanding it through CatalogData.PackagesFor.
            var uses = portals
                .Where(p => p.Requires.Contains(official.Provides))
                .Select(p => p.Name)
                .Distinct()
                .ToArray();
            rows.Add(OfficialRow(official, official.Name,
                official.Provides == "adalet-eimza" ? "UYAP e-imza uygulaması" : "KEP imza aracı",
                HelperInstalledText(official.Provides),
                uses.Length == 0 ? "Profil tanımı bekliyor" : string.Join(" · ", uses),
                new RelayCommand(() => Shell.Inform(official.Name, Details(official)))));
        }
        Rows = rows;
        // An empty property name signals that every property changed, so bindings also reread
        // Banner, CatalogStatus and AppUpdateNote.
        OnPropertyChanged(string.Empty);
    }

    private PackageRowViewModel OfficialRow(InstallerPackage official, string name, string description, string installed, string usedBy, ICommand details)
    {
        // Status priority is: an available update, then installed, then installable. The action
        // label follows the same order, so an installed but outdated package shows the warning
        // status and the update label.
        var outdated = Shell.IsOutdated(official);
        // Counts as present if a version is reported for the installer or if the provided helper
        // is detected.
        var present = Shell.InstalledVersion(official) is not null || Shell.HelperPresent(official.Provides);
        var status = outdated ? new StatusInfo(StatusTone.Warning, "Güncelleme var", "↑")
            : present ? new StatusInfo(StatusTone.Success, "Kurulu", "onay")
            : new StatusInfo(StatusTone.Info, "Kurulabilir", "↓");
        // The recommended column marks the display version as tried only when TestedOn is set. The
        // install command's CanExecute is false while Shell.IsInstalling is true.
        return new PackageRowViewModel(name, description, installed, official.DisplayVersion,
            official.TestedOn is null ? "Doğrulama bekliyor" : official.DisplayVersion + " (denendi)",
            usedBy, status, details,
            outdated ? "Şimdi güncelle" : present ? "Yeniden kur" : "İndir ve kur",
            new AsyncRelayCommand(() => Shell.InstallPackageAsync(official), () => !Shell.IsInstalling));
    }

    /// <summary>
    /// Builds the multi-line details text. The unsigned notice and the inner installer hash appear
    /// only when they apply, the tested line shows either the not-yet-tried text or TestedOn, and
    /// the license text follows a blank line.
    /// </summary>
    private static string Details(InstallerPackage official) =>
        $"{official.Name} {official.DisplayVersion}\nKaynak: {official.Url}\nYayıncı: {official.PublisherName}\n" +
        (official.Unsigned ? "İmza: yok — yayıncı dosyayı imzalamıyor; yalnız SHA-256 özetiyle doğrulanır (proje sahibinin kararı, ADR-040).\n" : "") +
        $"SHA-256: {official.Sha256}\n" +
        (official.Inner is null ? "" : $"İçteki kurulum SHA-256: {official.Inner.Sha256}\n") +
        $"Boyut: {InstallTexts.SizeText(official.Size)}\nKaynak kaydı: {official.Source}\n" +
        (official.TestedOn is null ? "Henüz gerçek bir bilgisayarda denenmedi.\n" : $"Denendiği yer: {official.TestedOn}\n") +
        $"\n{InstallTexts.License(official)}";

    private string HelperInstalledText(string helperId)
    {
        // Without a snapshot no detection has run, so that is reported before the helper catalog
        // is consulted.
        if (Shell.Snapshot is null)
        {
            return "Kontrol yapılmadı";
        }
        if (Shell.Catalog.Helpers.Find(helperId) is null)
        {
            return "Bu yöntemle ölçülmüyor";
        }
        // Separates helpers of Presence kind, whose text names an install trace or a running
        // process, from the verified-location text used for other kinds.
        var foundByPresence = Shell.Catalog.Helpers.Find(helperId) is { Kind: HelperKind.Presence } && Shell.HelperPresent(helperId);
        return Shell.HelperPresent(helperId)
            ? (foundByPresence ? "Kurulu (kurulum izi ya da çalışıyor)" : "Kurulu (doğrulanan yerinde)")
            : "Bu yöntemle bulunamadı";
    }

    private string InstalledText(string packageId)
    {
        if (Shell.IsDemoMode)
        {
            return "Demo · ölçülmedi";
        }
        var snapshot = Shell.Snapshot;
        if (snapshot is null)
        {
            return "Kontrol yapılmadı";
        }
        // Both Java variants read per-machine "java" components and are told apart by 64-bit or
        // 32-bit registry view. Other ids match the component's package id directly.
        var versions = snapshot.Components
            .Where(c => packageId switch
            {
                "java-x64" => c.PackageId == "java" && c.Scope == "per-machine" && c.RegistryView == "Registry64",
                "java-x86" => c.PackageId == "java" && c.Scope == "per-machine" && c.RegistryView == "Registry32",
                _ => c.PackageId == packageId,
            })
            .Select(c => c.Version ?? "sürüm bilinmiyor").Distinct().ToArray();
        // Missing versions become the unknown-version label before Distinct runs, so versions 8.1,
        // 8.1 and null give "8.1 · sürüm bilinmiyor (kurulum izi)".
        return versions.Length == 0 ? "Bu yöntemle bulunamadı"
            : string.Join(" · ", versions) + " (kurulum izi)";
    }
}
