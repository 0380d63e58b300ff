/*
 * Holds read-only snapshot records for an installed-software and PC/SC inventory, and a static
 * policy that decides whether a URL string may be opened, launched, installed from or downloaded.
 * Every check pairs a structural test of the parsed URI (absolute HTTPS, default port, no user
 * info or fragment) with an exact, case-sensitive match against fixed lists. Package URLs for the
 * product's own apps are not stored but rebuilt from an app id and a strict version string, and
 * callers confirm a download by comparing against that rebuilt value. IsAllowedBrowserUri is the
 * union of the page, launch and install checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Core;

/// <summary>PC/SC görünümü. Ham APDU/PIN/challenge alanı yoktur.</summary>
public sealed record PcscSnapshot(CheckState State, IReadOnlyList<ReaderObservation> Readers, string Code);

/// <summary>Salt okunur envanter. Şifre, PIN, çerez, token ve ham PC/SC verisi içermez.</summary>
public sealed record InventorySnapshot(DateTimeOffset ObservedAt, string Platform, string Architecture,
    IReadOnlyList<InstalledComponent> Components, PcscSnapshot Pcsc, IReadOnlyList<string> Warnings,
    CertificateScan? Certificates = null, IReadOnlyList<HelperObservation>? Helpers = null);

/// <summary>Yayımlanan BraviVo/resmî sayfa politikaları. Sağlayıcı anahtarı veya gizli yol içermez.</summary>
public static class OfficialUriPolicy
{
    private const string AppDownloadRoot = "https://bravivo.tr/indir/";
    public const string AppDownloadHost = "bravivo.tr";
    /// <summary>
    /// Matching is ordinal and whole-string, so a listed URL written with different letter case or
    /// with a trailing slash added or removed is rejected.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal) { "https://giris.turkiye.gov.tr/Giris/Elektronik-Imza", "https://giris.turkiye.gov.tr/Giris/T-C-Kimlik-Karti", "https://portal.efatura.gov.tr/efatura/wsctgirisSSL.jsp", "https://earsivportal.efatura.gov.tr/", "https://earsivportal.efatura.gov.tr/intragiris.html", "https://ebelgebasvuru.gib.gov.tr/e-fatura", "https://ebelgebasvuru.gib.gov.tr/e-arsiv", "https://edefter.gib.gov.tr/global/login", "https://ebeyanname.gib.gov.tr/download.html", "https://uyg.edefter.gov.tr/edefterbasvuru/", "https://uyg.edefter.gov.tr/edefterbasvuru/BasvuruWS_SSL.jsp", "https://ebelgebasvuru.gib.gov.tr/iptal-itiraz/sertifika-giris", "https://ekap.kik.gov.tr/", "https://ogn.saglik.gov.tr/Account/Login", "https://utsuygulama.saglik.gov.tr/UTS/", "https://tgs.sgk.gov.tr/Login.aspx", "https://mersis.ticaret.gov.tr/Portal/KullaniciIslemleri/GirisIslemleri", "https://giris.tobb.org.tr/Login.aspx", "https://sbg.kgk.gov.tr/Login.aspx", "https://bilirkisi.uyap.gov.tr/", "https://vatandas.uyap.gov.tr/main/vatandas/giris.jsp", "https://kurum.uyap.gov.tr/main/kurum/giris.jsp", "https://ptt.etebligat.gov.tr/login", "https://ptt.hs01.kep.tr/", "https://kep.hs02.kep.tr/giris/anasayfa/", "https://webmail.hs03.kep.tr/", "https://portal.qnbesolutions.com.tr/yonetim/", "https://webmail.kepkur.com.tr/", "https://edm-kep.com.tr/portal/account/logon" };
    private static readonly HashSet<string> AllowedHelpers = new(StringComparer.Ordinal) { "https://ptt.hs01.kep.tr/download/pttkep-eimza.jnlp", "https://cdn.e-devlet.gov.tr/downloads/e-imza/edevlet-eimza.jnlp", "https://cdn.e-devlet.gov.tr/downloads/e-kimlik/edevlet-ekimlik.jnlp", "https://api.etebligat.gov.tr/v1/auth/_eimza/uets-eimza.jnlp" };
    private static readonly HashSet<string> AllowedInstallers = new(StringComparer.Ordinal) { "https://ebelge.gib.gov.tr/EFaturaWebSocketWin/GibeImzaAraciKurulum.zip", "https://downloadark.com/ArkSigner-Installer-StandardUser-v2.2.16.18.exe", "https://kep.hs02.kep.tr/TNBTeknolojiImza.exe", "https://cdn.uyap.gov.tr/framework/public/adalet-eimza-tray-1.0.13.msi" };
    /// <summary>
    /// Each exact package URL maps to the host names that PackageHosts hands back; the URL's own
    /// host must appear in its array, and an array may list more hosts than that one.
    /// </summary>
    private static readonly Dictionary<string, string[]> PackageDownloads = new(StringComparer.Ordinal) { ["https://javadl.oracle.com/webapps/download/AutoDL?BundleId=253608_2fde65a2208f40a5b5f4c844b0dff092"] = new[] { "javadl.oracle.com", "sdlc-esd.oracle.com" }, ["https://ebelge.gib.gov.tr/EFaturaWebSocketWin/GibeImzaAraciKurulum.zip"] = new[] { "ebelge.gib.gov.tr" }, ["https://downloadark.com/ArkSigner-Installer-StandardUser-v2.2.16.18.exe"] = new[] { "downloadark.com" }, ["https://kep.hs02.kep.tr/TNBTeknolojiImza.exe"] = new[] { "kep.hs02.kep.tr" }, ["https://download.qnbesolutions.com.tr/qnbesolutions/QnbeSolutionsImzaAraci.msi"] = new[] { "download.qnbesolutions.com.tr" }, ["https://edm-kep.com.tr/Application/KepApplication/EDMkepSetup.msi"] = new[] { "edm-kep.com.tr" }, ["https://www.e-guven.com/Images/Software/akia_windows-x64_6_5_4_exezip-26761.zip"] = new[] { "www.e-guven.com" }, ["https://www.globalsign.com/en/safenet-drivers/USB/10.8/GlobalSign-Safenet-Authentication-Tools-Windows-x64-10.8-R9.zip"] = new[] { "www.globalsign.com" }, ["https://cdn.uyap.gov.tr/framework/public/adalet-eimza-tray-1.0.13.msi"] = new[] { "cdn.uyap.gov.tr" } };
    /// <summary>
    /// An entry here counts only if the same URL also passes PackageHosts, so it must be listed in
    /// PackageDownloads as well.
    /// </summary>
    private static readonly HashSet<string> UnsignedPackageDownloads = new(StringComparer.Ordinal) { "https://cdn.uyap.gov.tr/framework/public/adalet-eimza-tray-1.0.13.msi" };
    private static readonly HashSet<string> DriverPages = new(StringComparer.Ordinal) { "https://www.e-guven.com/yazilim/etoken", "https://akiskart.bilgem.tubitak.gov.tr/destek/" };
    private static readonly HashSet<string> HelperPages = new(StringComparer.Ordinal) { "https://bedesten.adalet.gov.tr/imza/index/home" };

    /// <summary>
    /// Package is a format string whose {0} takes the version. An empty Feed makes AppUpdateFeed
    /// return just the folder URL ending in a slash.
    /// </summary>
    private static readonly Dictionary<string, (string Folder, string Package, string Feed)> AppDownloads = new(StringComparer.Ordinal)
    {
        ["mali-muhasebe"] = ("mali-muhasebe", "MaliMuhasebe-Kurulum-{0}.exe", ""),
        ["cari-takip"] = ("cari-takip", "Cetele-Kurulum-{0}.exe", ""),
        ["z-raporu"] = ("z-raporu", "BraviVoZRaporu_{0}_x64-setup.exe", "latest.json"),
        ["damga-vergisi-defteri"] = ("damga-vergisi-defteri", "DamgaVergisiDefteri-Kurulum-{0}.exe", ""),
        ["karar-defteri"] = ("karar-defteri", "KararDefteri-Kurulum-{0}.exe", "")
    };

    private static readonly Dictionary<string, string> AppWebPages = new(StringComparer.Ordinal)
    {
        ["mali-muhasebe"] = "https://muhasebe.bravivo.tr/",
        ["cari-takip"] = "https://cetele.bravivo.tr/",
        ["z-raporu"] = "https://zraporu.bravivo.tr/"
    };

    /// <summary>
    /// Both conditions must hold: the URL is marked unsigned and it passes every structural and
    /// host check in PackageHosts.
    /// </summary>
    public static bool AllowsUnsignedPackage(string value)
        => value is not null && UnsignedPackageDownloads.Contains(value) && PackageHosts(value) is not null;

    public static IReadOnlySet<string>? PackageHosts(string value)
    {
        // Unlike IsExactHttps, this check allows a query string, because at least one listed
        // package URL carries one. The parsed IdnHost must be one of that URL's mapped hosts, so a
        // key whose host is missing from its own array yields null.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) || !PackageDownloads.TryGetValue(value, out var hosts)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0 || !hosts.Contains(uri.IdnHost, StringComparer.Ordinal)) return null;
        // A new set is built on each call, so callers never hold a reference to the static arrays.
        return new HashSet<string>(hosts, StringComparer.Ordinal);
    }

    public static bool IsAllowedDriverPage(string? value) => IsExactHttps(value) && DriverPages.Contains(value!);

    public static bool IsAllowedHelperPage(string? value) => IsExactHttps(value) && HelperPages.Contains(value!);

    public static bool IsAllowedLaunchUri(string? value) => IsExactHttps(value) && Allowed.Contains(value!);


    public static string? AppPackageUrl(string appId, string version)
    {
        // The version must be exactly three dot-separated groups of one to five digits. "1.2.3"
        // passes, while "1.2" or "1.2.3-beta" return null. Unknown app ids also return null.
        if (!AppDownloads.TryGetValue(appId, out var app) || !System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}$")) return null;
        // Invariant culture keeps the formatted file name independent of the machine locale. For
        // example, "z-raporu" with "1.2.3" gives AppDownloadRoot +
        // "z-raporu/BraviVoZRaporu_1.2.3_x64-setup.exe".
        return AppDownloadRoot + app.Folder + "/" + string.Format(System.Globalization.CultureInfo.InvariantCulture, app.Package, version);
    }

    /// <summary>
    /// The given url must equal the rebuilt package URL exactly, and the only host returned is
    /// AppDownloadHost.
    /// </summary>
    public static IReadOnlySet<string>? AppPackageHosts(string appId, string version, string? url) => url is not null && AppPackageUrl(appId, version) == url ? new HashSet<string>(StringComparer.Ordinal) { AppDownloadHost } : null;

    public static string? AppDownloadPage(string appId) => AppDownloads.TryGetValue(appId, out var app) ? AppDownloadRoot + app.Folder + "/" : null;

    public static string? AppUpdateFeed(string appId) => AppDownloads.TryGetValue(appId, out var app) ? AppDownloadRoot + app.Folder + "/" + app.Feed : null;

    /// <summary>
    /// Every app in AppDownloads uses the same fixed file name for its version feed.
    /// </summary>
    public static string? AppVersionFeed(string appId) => AppDownloads.TryGetValue(appId, out var app) ? AppDownloadRoot + app.Folder + "/surum.json" : null;

    /// <summary>
    /// Apps in AppDownloads without an entry in AppWebPages, such as "karar-defteri", get null.
    /// </summary>
    public static string? AppWebPage(string appId) => AppWebPages.GetValueOrDefault(appId);

    /// <summary>
    /// Accepts either a listed web page or the download folder URL of any known app. The folder
    /// URLs are rebuilt from AppDownloads keys on each call instead of being stored.
    /// </summary>
    public static bool IsAllowedAppPage(string? value) => IsExactHttps(value) && (AppWebPages.ContainsValue(value!) || AppDownloads.Keys.Any(id => AppDownloadPage(id) == value));

    public static bool IsAllowedBrowserUri(string? value) => IsAllowedLaunchUri(value) || IsAllowedInstallUri(value) || IsAllowedDriverPage(value) || IsAllowedHelperPage(value) || IsAllowedAppPage(value);

    public static bool IsAllowedInstallUri(string? value) => IsExactHttps(value) && AllowedInstallers.Contains(value!);

    /// <summary>
    /// Besides list membership, the URL must end in ".jnlp".
    /// </summary>
    public static bool IsAllowedHelperUri(string? value) => IsExactHttps(value) && AllowedHelpers.Contains(value!) && value!.EndsWith(".jnlp", StringComparison.Ordinal);

    private static bool IsExactHttps(string? value)
    {
        // Null, blank, control characters or an unparsable or relative string all fail before any
        // scheme test.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // Rejects any query or fragment, explicit non-default ports and embedded credentials. An
        // explicit ":443" still counts as the default port, but the later exact list lookup fails
        // because that string differs from the listed one.
        return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }
}
