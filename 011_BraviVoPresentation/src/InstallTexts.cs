/*
 * Builds every user-facing string of the official install flow as static functions with no shared
 * state. For one InstallerPackage, a caller asks for the consent text before anything runs and a
 * progress line for each InstallStage while it runs. Afterwards it asks for either a refusal
 * message, when the install was rejected before starting, or a result message built from the
 * outcome code, exit code, log path and removed versions. EventText turns the same outcome into
 * one log line. Every code switch ends in a generic fallback, so unknown codes never throw, and
 * the refusal, result and remote-support failure texts end with the raw code.
 */
using System.Collections.Generic;
using System.Linq;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Resmî kurulumun kullanıcının gördüğü metinleri. Sayfalarda aynı cümleler üretilmez:
/// onay, ilerleme, sonuç ve kayıt metni hepsi buradan gelir.
/// </summary>
public static class InstallTexts
{
    // Başlık ve düğme adı: kurulumu sağlayıcının kendi kurulum programı yapar.
    /// <summary>İşlem durumu başlığı.</summary>
    public const string Title = "Resmî kurulum";
    /// <summary>Düğme adı.</summary>
    public const string ReinstallConfirm = "Kaldır ve yeniden kur";
    /// <summary>Uzak destek başlığı.</summary>
    public const string RemoteSupportTitle = "Uzak destek";
    /// <summary>eToken sürücüsünün resmî sayfası.</summary>
    public const string ETokenPage = "https://www.e-guven.com/yazilim/etoken";
    /// <summary>AKİS sürücüsünün resmî sayfası.</summary>
    public const string AkisPage = "https://akiskart.bilgem.tubitak.gov.tr/destek/";

    /// <summary>Uzak destek aracı açıldıktan sonra gösterilen not.</summary>
    public const string RemoteSupportStarted = "AnyDesk açıldı. Adresinizi yalnız tanıdığınız destek personeline söyleyin; bağlantıyı siz kabul edersiniz.";

    /// <summary>Kaldırıp yeniden kurma onayının başlığı.</summary>
    public static string ReinstallTitle(InstallerPackage package) => package.Name + " kaldırılıp yeniden kurulsun mu?";

    /// <summary>Sürücünün resmî sayfası açılmadan önce gösterilen not; kurulumu kullanıcı kendisi yapar.</summary>
    public static string DriverPageConsent(string family) => (family == "akis"
            ? "TÜBİTAK BİLGEM'in AKİS sayfası tarayıcınızda açılacak; Windows 64 bit için “AKiS Yönetici Paketi”ni oradan indirip kendiniz kurabilirsiniz."
            : "eToken (SafeNet) sürücüsünün resmî kurulum dosyaları imzasız yayımlandığı için bu uygulama onları çalıştırmaz. " +
              "E-Güven'in sürücü sayfası tarayıcınızda açılacak; Windows 64 bit sürücüsünü oradan indirip kendiniz kurabilirsiniz.")
        + " Kartınızın hangi sürücüyü kullandığını e-imzanızı aldığınız kuruluş söyler.";

    /// <summary>Boyut metni; boyut bilinmiyorsa bunu söyler.</summary>
    public static string SizeText(long? bytes)
        => bytes is { } b ? (b / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " MB" : "boyutu bilinmiyor";

    /// <summary>Lisans hatırlatması; Oracle'ın lisansı ücretli kurumsal kullanım için ister.</summary>
    public static string License(InstallerPackage package) => package.License switch
    {
        PackageLicense.OracleBinaryLicense =>
            "Lisans: Oracle Java'nın bu güncellemesi Oracle Technology Network (OTN) lisansıyla dağıtılır. Kişisel kullanım " +
            "ücretsizdir; bir işletmede kullanım için genellikle Oracle'dan ücretli Java SE aboneliği gerekir. Lisans kararı " +
            "sizindir ve Oracle'ın kurulum penceresinde kabul edilir (" + package.LicenseUrl + ").",
        PackageLicense.CommercialSupportTool =>
            "Lisans: AnyDesk'i kullanmak AnyDesk'in koşullarına tabidir (" + package.LicenseUrl + "). Ücretsiz sürüm yalnız " +
            "kişisel kullanım içindir; destek veren ofisin ücretli lisansı olmalıdır.",
        _ => "Lisans: sağlayıcının kurulum penceresinde gösterdiği lisans sözleşmesini siz kabul edersiniz.",
    };

    /// <summary>Yardımcı kurulumunda kullanıcıya gösterilen güven notu.</summary>
    public static string HelperPageConsent(HelperProfile helper) => string.Join('\n',
    [
        helper.Name + " resmî sayfası (" + (helper.OfficialPage is null ? "" : new System.Uri(helper.OfficialPage).Host) + ") tarayıcıda açılacak.",
        "",
        "• Pusula bu programı başlatmaz; yalnız çalışıp çalışmadığına bakar. Program resmî kaynağında imzasız dağıtılıyor; yayıncısı doğrulanamaz.",
        "• Kurulumdan sonra Windows açılışında kendiliğinden başlar. Girişte PIN'i resmî sayfadaki alana siz yazarsınız.",
        "• Kurduktan veya açtıktan sonra “Yeniden kontrol et” ile Pusula, programın çalıştığını görür.",
    ]);

    /// <summary>Pencere kapanınca işin nasıl devam edeceğini anlatan satır: hangi yardımcılar başlatılır,
    /// hangi onaylar sorulabilir.</summary>
    public static string ContinueNote(string job, IReadOnlyList<HelperProfile> helpers)
    {
        // With no helpers to start, the note only promises the official page, so no approval
        // wording is needed.
        if (helpers.Count == 0)
        {
            // The job name is used as given. For example, job "X" gives "Bu pencereyi kapatınca X
            // resmî sayfası açılacak."
            return "Bu pencereyi kapatınca " + job + " resmî sayfası açılacak.";
        }
        // Only one approval note is ever appended, and elevation wins. If any helper requires
        // elevation, the administrator note is used even when another helper is an Executable. The
        // runtime-prompt note is used only when no helper needs elevation but at least one is an
        // Executable. Otherwise nothing is added.
        var onay = helpers.Any(h => h.RequiresElevation)
            ? " Windows bunun için bir kez daha yönetici onayı ister; onay verirseniz araç başlar."
            : (helpers.Any(h => h.Kind == HelperKind.Executable) ? " Java kendi güvenlik onayını sorabilir." : "");
        // Helper names are joined with ", " in list order. For example, helpers A then B give
        // "önce A, B başlatılır", followed by the optional approval note chosen above.
        return $"Bu pencereyi kapatınca {job} açılacak: önce {string.Join(", ", helpers.Select(h => h.Name))} başlatılır, sonra resmî sayfa açılır.{onay}";
    }

    /// <summary>Kurulum onay metni: eylemi, kaynağı, yayıncıyı, yetkiyi ve lisansı anlatır.</summary>
    public static string Consent(InstallerPackage package, string? installed,
        string? missingFor = null, InstallerPackage? requiredBy = null, bool removesInstalled = false,
        string? brokenFor = null, string? outdatedFor = null, bool stillWorks = false)
    {
        // Collects the consent paragraphs in display order. Empty strings become blank lines when
        // the list is joined with "\n" at the end.
        var lines = new List<string>();
        // Kurulumun nedeni en başa: bozuk, eski ya da eksik.
        if (brokenFor is not null)
        {
            // The reason blocks form an if/else-if chain, so only one reason is shown: broken
            // beats outdated, and outdated beats missing. Each reason block ends with an empty
            // entry, which separates it from the next paragraph.
            lines.AddRange([
                brokenFor + " için gerekli " + package.Name + " kurulu ama imza atamıyor: lisansı bulunamadı.",
                "",
            ]);
        }
        else if (outdatedFor is not null)
        {
            // stillWorks picks between two texts. When true, the old version still works: the user
            // can cancel, the job still opens, and the text says the user will not be asked again
            // for this version. When false, the old version is unusable and must be replaced. Both
            // texts interpolate installed as passed, and the version shown is DisplayVersion.
            lines.AddRange([
                stillWorks
                    ? $"{outdatedFor} için gerekli {package.Name} bu bilgisayarda eski bir sürümle kurulu ({installed}); incelenen resmî sürüm {package.DisplayVersion}. " +
                      "Şimdi yenisini kurmak istemezseniz “Vazgeç”i seçin: iş her zamanki gibi açılır ve bu sürüm için yeniden sorulmaz (Güncellemeler sayfasından istediğiniz zaman kurabilirsiniz)."
                    : $"{outdatedFor} için gerekli {package.Name} bu bilgisayarda eski bir sürümle kurulu ({installed}) ve bu hâliyle kullanılamıyor " +
                      "(programı doğrulanamadı ya da lisansı geçerli değil). Eski sürüm kaldırılıp incelenen resmî sürüm kurulunca iş açılabilir.",
                "",
            ]);
        }
        else if (missingFor is not null)
        {
            // The missing-component reason is used only when neither brokenFor nor outdatedFor is
            // set.
            lines.AddRange([missingFor + " için gerekli; son kontrolde bu bilgisayarda bulunamadı.", ""]);
        }
        // Bu paket başka bir paketin önkoşulu olarak geliyorsa sıra anlatılır.
        if (requiredBy is not null)
        {
            // The prerequisite note does not depend on the reason chain, so it can follow any
            // reason or stand alone. It names requiredBy twice and states the order: this package
            // first, then requiredBy.
            lines.AddRange([$"{requiredBy.Name} için önce gerekli: {requiredBy.Name} Java 8 (64 bit) ile çalışır. Önce {package.Name}, sonra {requiredBy.Name} kurulur.", ""]);
        }
        // The header always holds name plus DisplayVersion, with the installed version in
        // parentheses only when installed is non-null. It is followed by the source host and the
        // SizeText size. The publisher line depends on Unsigned. An unsigned package shows Vendor
        // with a warning that only the SHA-256 digest is checked. A signed package shows
        // PublisherName and says both the digest and the signature are checked.
        lines.AddRange(
        [
            package.Name + " " + package.DisplayVersion + (installed is null ? "" : " (bu bilgisayarda kurulu: " + installed + ")"),
            "",
            $"• Kaynak: {package.Host} (sağlayıcının resmî indirme adresi), {SizeText(package.Size)}.",
            package.Unsigned
                ? "• Yayıncı: " + package.Vendor + " — DİKKAT: bu kurulum dosyası yayıncısı tarafından dijital olarak imzalanmamıştır; yayıncı doğrulanamaz. Pusula dosyanın incelenen resmî kopyayla birebir aynı olduğunu (SHA-256 özeti) doğrular; tutmazsa hiçbir şey çalıştırılmaz."
                : "• Yayıncı: " + package.PublisherName + " — dosyanın özeti ve yayıncı imzası çalıştırılmadan önce doğrulanır; tutmazsa hiçbir şey çalıştırılmaz.",
        ]);
        // The two removal bullets are added only for a clean reinstall. They explain why the old
        // version is removed first and that nothing is removed unless the download and
        // verification succeed.
        if (removesInstalled)
        {
            lines.AddRange(
            [
                "• Önce kurulu " + installed + " sürümü kaldırılır, sonra resmî dosya kurulur. Bu aracın kurulum paketi eski bir kurulumun üzerine kurulunca lisansı taşıyan dosyasını yenilemiyor ve araç lisanssız kalabiliyor; temiz kurulum bunu önler.",
                "• Kaldırmayı Windows Installer kendi penceresiyle yapar ve yalnız bu programın kurduğu dosyaları kaldırır. Resmî dosya önce indirilip doğrulanır; indirme ya da doğrulama olmazsa hiçbir şey kaldırılmaz. Kaldırma tamamlanmazsa kurulum başlamaz.",
            ]);
        }
        // This bullet is always present and states that the vendor's own installer does the work.
        // The elevation bullet follows it. For WindowsAdministrator, removesInstalled switches to
        // the plural wording, because both the removal and the install will ask for approval.
        // MaybeAdministrator gets the softer wording, and any other value falls to the per-user
        // text.
        lines.AddRange(
        [
            "• Kurulumu sağlayıcının kendi kurulum programı yapar. Adımları, seçenekleri ve lisansı o pencerede siz onaylarsınız; bu uygulama hiçbir düğmeye sizin yerinize basmaz.",
            package.Elevation switch
            {
                PackageElevation.WindowsAdministrator => removesInstalled
                    ? "• Kaldırma da kurulum da Windows yönetici onayı isteyecek. Onay pencerelerinde yayıncı adını kontrol edip “Evet”i siz seçersiniz."
                    : "• Windows yönetici onayı isteyecek. Onay penceresinde yayıncı adını kontrol edip “Evet”i siz seçersiniz.",
                PackageElevation.MaybeAdministrator => "• Windows yönetici onayı isteyebilir; onayı siz verirsiniz.",
                _ => "• Yönetici izni gerekmez; yalnız sizin Windows kullanıcınız için kurulur.",
            },
        ]);
        // The restart warning depends only on the package's MayRestart flag, not on whether
        // anything is being removed.
        if (package.MayRestart)
        {
            // The text states that the app never restarts the machine itself, so the user is told
            // to save open work.
            lines.Add("• Kurulumdan sonra bilgisayarı yeniden başlatmanız gerekebilir; bu uygulama yeniden başlatmaz. Açık işlerinizi kaydedin.");
        }
        // AKİS ve eToken için kurulu sürüm notu aşağıda kendi satırlarında verilir.
        if (installed is not null && !removesInstalled
            && package.Provides is not ("akis" or "etoken"))
        {
            // This generic "the installer updates it" note is skipped in two cases. It is skipped
            // when removesInstalled is set, because the removal bullets already cover it. It is
            // also skipped for the two driver families, which print their own installed-version
            // lines below.
            lines.Add("• Kurulu sürümü sağlayıcının kurulum programı günceller; bu uygulama hiçbir şeyi kaldırmaz.");
        }
        // The driver-family blocks are independent ifs on Provides. A package matches at most one,
        // since Provides can equal only one string.
        if (package.Provides == "etoken")
        {
            // The explanation of what this driver is, and the advice to cancel if the card is of
            // the other type, are always added for this family.
            lines.Add("• eToken, USB e-imza anahtarınızın sürücüsüdür (SafeNet Authentication Client, Thales). E-Güven'in sayfasındaki paketler imzasız olduğu için GlobalSign'ın yayımladığı Thales imzalı sürüm kurulur. Kartınız AKİS kartıysa Vazgeç'e basın.");
            // The installed-version note is added whenever a version is reported, whatever that
            // version is.
            if (installed is not null)
            {
                // The installed version string is shown as given. The text says the vendor
                // installer may update it or ask for removal, but this app removes nothing.
                lines.Add("• Bu bilgisayarda eToken yazılımı " + installed + " kurulu. Kurulum programı onu güncelleyebilir ya da önce kaldırmanızı isteyebilir; bu uygulama hiçbir şeyi kaldırmaz.");
            }
        }
        // The second driver family gets its own explanation and a pointer to the driver choices on
        // the preparation page.
        if (package.Provides == "akis")
        {
            // This line is always added for this family, even when nothing is installed yet.
            lines.Add("• AKİS, akıllı kartınızın sürücüsüdür (TÜBİTAK BİLGEM). Kartınız eToken (USB anahtar) ise ya da kartı veren kuruluş başka bir sürücü söylediyse Vazgeç'e basın; hazırlık sayfasında sürücü seçenekleri var.");
            // Unlike the other family, this note is added only when the installed version differs
            // from package.Version. For example, installed "1.2" against Version "1.3" adds it,
            // while an equal string adds nothing. The comparison uses Version, but the text shows
            // DisplayVersion.
            if (installed is not null && installed != package.Version)
            {
                // The user is sent to the Windows Settings apps list to remove the old version by
                // hand, because this path removes nothing.
                lines.Add($"• Bu bilgisayarda AKİS {installed} kurulu. Pusula'da doğrulanan sürüm {package.DisplayVersion}; önce kurulu sürümü Windows Ayarlar → " +
                    "Uygulamalar'dan kaldırın. Bu uygulama hiçbir şeyi kaldırmaz.");
            }
        }
        // A blank line separates the bullets from the license paragraph that License builds for
        // this package.
        lines.Add("");
        // License switches on package.License. The two special license kinds embed LicenseUrl, and
        // every other kind gets the generic vendor-window text.
        lines.Add(License(package));
        // This blank line keeps the closing sentence apart from the license paragraph.
        lines.Add("");
        // The consent always ends by saying the computer is rechecked after the install and the
        // result is shown.
        lines.Add("Kurulum bitince bilgisayar yeniden kontrol edilir ve sonuç gösterilir.");
        // Joining with "\n" turns each empty entry into a blank line, so the text reads as
        // paragraphs and bullets with no extra formatting.
        return string.Join("\n", lines);
    }

    /// <summary>Kurulum aşamasına göre ilerleme metni.</summary>
    public static string Progress(InstallerPackage package, InstallStage stage, double? fraction) => stage switch
    {
        InstallStage.Downloading =>
            package.Name + ": resmî kurulum dosyası indiriliyor" + (fraction is { } f ? $"… %{System.Math.Clamp(f, 0, 1) * 100:0}" : "…"),
        InstallStage.Verifying =>
            package.Name + ": dosya özeti ve yayıncı imzası doğrulanıyor…",
        InstallStage.Running =>
            package.Name + ": kurulum penceresi açık. Adımları kurulum penceresinde tamamlayın; bu ekran kurulum bitince sonucu gösterir.",
        InstallStage.ExtractingHelpers => package.Name + " açılıyor…",
        InstallStage.Removing =>
            package.Name + ": kurulu sürüm kaldırılıyor. Windows Installer'ın sorusunu ve Windows'un yönetici onayını onaylayın; " +
            "ardından yeni kurulumun penceresi açılır.",
        _ => "",
    };

    /// <summary>Kaldırmadan önce duran, hiçbir şeyi değiştirmeyen kodlar; bunlarda elle indirme önerilmez.</summary>
    private static bool StoppedBeforeRemoval(string code) => code is
        "UNINSTALL_NEWER_INSTALLED" or "UNINSTALL_PRODUCT_MISMATCH"
        or "UNINSTALL_PRODUCT_INVALID" or "UNINSTALL_QUERY_FAILED" or "INSTALL_STATE_CHANGED";

    /// <summary>Başlamadan reddedilen kurulumun mesajı. Kod eki destek için okunur.</summary>
    public static string Refused(InstallerPackage package, string code) => (code switch
    {
        "DOWNLOAD_NETWORK_FAILED" or "DOWNLOAD_TIMEOUT" =>
            package.Host + " adresine bağlanılamadı veya indirme tamamlanamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.",
        "DOWNLOAD_HOST_NOT_ALLOWED" or "DOWNLOAD_REDIRECT_INVALID" or "DOWNLOAD_TOO_MANY_REDIRECTS"
            or "DOWNLOAD_REDIRECT_LOOP" or "DOWNLOAD_NOT_HTTPS" =>
            "Sağlayıcının indirme adresi, incelenen adresten farklı bir yere yönlendirdi. Güvenlik için indirilmedi.",
        "INSTALLER_INNER_NOT_FOUND" or "DOWNLOAD_SIZE_MISMATCH" or "DOWNLOAD_HASH_MISMATCH"
            or "INSTALLER_INNER_HASH_MISMATCH" =>
            "İndirilen dosya incelenen resmî dosyayla aynı değil (sağlayıcı yeni sürüm yayımlamış olabilir). " +
            "Güvenlik için çalıştırılmadı ve silindi.",
        "PUBLISHER_PIN_MISMATCH" or "PUBLISHER_UNPINNED" or "NOT_SIGNED" or "SIGNATURE_INVALID"
            or "PUBLISHER_REVOKED" or "CHAIN_UNTRUSTED" or "PUBLISHER_DISTRUSTED" or "CERT_EXPIRED" =>
            "Dosyanın yayıncı imzası doğrulanamadı. Güvenlik için çalıştırılmadı.",
        _ when code.StartsWith("DOWNLOAD_HTTP_", System.StringComparison.Ordinal) =>
            package.Host + " dosyayı vermedi (sunucu yanıtı " + code["DOWNLOAD_HTTP_".Length..] + ").",
        "INSTALLER_START_FAILED" => "Kurulum programı başlatılamadı.",
        "UNINSTALL_NEWER_INSTALLED" =>
            "Bu bilgisayarda " + package.Name + " programının daha yeni bir sürümü kurulu. " +
            "Pusula sürüm düşürmez ve onu kaldırmaz; hiçbir şey değiştirilmedi.",
        "UNINSTALL_PRODUCT_MISMATCH" or "UNINSTALL_PRODUCT_INVALID" =>
            "Kurulu programın Windows Installer kaydı beklenen yayıncıyla eşleşmedi. " +
            "Güvenlik için hiçbir şey kaldırılmadı veya kurulmadı.",
        "UNINSTALL_QUERY_FAILED" =>
            "Kurulu sürüm Windows Installer'dan okunamadı. Hiçbir şey kaldırılmadı veya kurulmadı.",
        "INSTALL_STATE_CHANGED" =>
            "Son kontrolden sonra bu bilgisayarda " + package.Name + " kurulumu bulundu; onu kaldırmak için onayınız gerekir. " +
            "Hiçbir şey değiştirilmedi. “Yeniden kontrol et”e basıp yeniden deneyin.",
        _ => "Kurulum hazırlanamadı.",
    }) + (StoppedBeforeRemoval(code) ? "" : " Resmî sayfadan elle indirmek için sağlayıcının sitesini kullanabilirsiniz.") + " (Kod: " + code + ")";

    /// <summary>
    /// Tamamlanan kurulumun sonuç mesajı.
    /// </summary>
    /// <param name="removed">Önce kaldırılan kurulu sürümler; boşsa eski kurulum kaldırılmadı.</param>
    public static string Result(InstallerPackage package, string code, int? exitCode, string? logPath = null,
        IReadOnlyList<string>? removed = null)
    {
        // The exit code is appended only by the INSTALL_FAILED, INSTALLER_EXIT_UNKNOWN and
        // REMOVAL_FAILED texts below. For example, exitCode 5 gives " (çıkış kodu 5)", and null
        // gives an empty string so no empty parentheses appear.
        var exitCodeText = exitCode is { } knownExitCode ? $" (çıkış kodu {knownExitCode})" : "";
        // A null list and an empty list both mean nothing was removed and yield null. For example,
        // ["1.0", "2.0"] becomes "1.0, 2.0".
        var nameList = removed is { Count: > 0 } ? string.Join(", ", removed) : null;
        // The outcome code picks the base sentence. nameList changes two of them. INSTALL_VERIFIED
        // mentions the removed versions. INSTALL_LICENSE_FAILED suggests "kaldır ve yeniden kur"
        // only when nothing was removed, since a reinstall has already been tried otherwise.
        // Unknown codes get the "could not be verified" fallback.
        var text = code switch
        {
            "INSTALL_VERIFIED" =>
                (nameList is null
                    ? package.Name + " kuruldu ve yeniden kontrol bu bilgisayarda buldu."
                    : $"{package.Name}: kurulu {nameList} sürümü kaldırıldı, {package.DisplayVersion} kuruldu ve yeniden kontrol bu bilgisayarda buldu."),
            "INSTALL_CANCELLED" =>
                package.Name + " kurulumu iptal edildi. Hiçbir şey değiştirilmedi olabilir; yeniden kontrol sonucu " +
                "ekranda.",
            "INSTALLER_BUSY" =>
                "Başka bir kurulum sürüyordu (Windows Installer meşgul). O kurulum bitince yeniden deneyin.",
            "INSTALL_FAILED" =>
                package.Name + " kurulum programı hata ile kapandı" + exitCodeText + ". Kurulum penceresindeki mesajı kontrol " +
                "edin; gerekirse bilgisayarı yeniden başlatıp yeniden deneyin.",
            "REBOOT_REQUIRED" =>
                package.Name + " kuruldu; bilgisayarın yeniden başlatılması gerekiyor. Yeniden başlattıktan sonra " +
                "“Bilgisayarı kontrol et”e basın.",
            "POSTCHECK_FAILED" =>
                package.Name + " kurulum programı başarıyla kapandı ama yeniden kontrol bileşeni bulamadı. Kurulum " +
                "penceresi hâlâ açıksa bitince “Yeniden kontrol et”e basın.",
            "INSTALLER_EXIT_UNKNOWN" =>
                package.Name + " kurulum programı kapandı" + exitCodeText + " ama yeniden kontrol bileşeni bulamadı. Kurulum " +
                "tamamlanmamış olabilir; kurulum penceresi hâlâ açıksa bitince “Yeniden kontrol et”e basın.",
            "POSTCHECK_MISSING" =>
                package.Name + " kurulum programı başarıyla kapandı. Bu bileşen için ayrıca bir yeniden kontrol tanımı " +
                "yok; ilgili resmî sayfada deneyin.",
            "INSTALL_LICENSE_FAILED" =>
                package.Name + " kuruldu ama yeniden kontrol programın lisansını bulamadı; program bu hâliyle karta giriş " +
                "ve imza yapamaz." + (nameList is null
                    ? " Kurulum eski bir kurulumun üzerine yapıldıysa işin sayfasındaki “kaldır ve yeniden kur” bunu düzeltir."
                    : " Sorun sürerse “Sorun bildir” ile bildirin."),
            "REMOVAL_CANCELLED" =>
                "Kurulu " + package.Name + " kaldırılmadı: kaldırma iptal edildi ya da Windows onayı verilmedi. Yeni " +
                "kurulum başlatılmadı; program olduğu gibi duruyor.",
            "REMOVAL_FAILED" =>
                $"Kurulu {package.Name} kaldırılamadı{exitCodeText}. Yeni kurulum başlatılmadı. Windows Ayarlar → Uygulamalar'dan kaldırmayı deneyin; " +
                "sonra işe tıklayınca Pusula kurulumu önerir.",
            "REMOVAL_REBOOT_REQUIRED" =>
                "Kurulu " + package.Name + " kaldırıldı; Windows kaldırmayı bitirmek için bilgisayarın yeniden başlatılmasını istiyor. " +
                "Yeni sürüm henüz kurulmadı: yeniden başlattıktan sonra işe tıklayın, Pusula kurulumu önerir.",
            _ => package.Name + ": kurulum sonucu doğrulanamadı.",
        };
        // Eski sürüm kaldırıldı ama yeni kurulum tamamlanmadıysa program kurulu olmayabilir.
        if (nameList is not null && code is "INSTALL_CANCELLED" or "INSTALL_FAILED" or "INSTALLER_EXIT_UNKNOWN" or "POSTCHECK_FAILED")
        {
            // This is reached only when old versions were removed and the outcome is cancelled,
            // failed, unknown exit or postcheck failed. In those cases the program may now be
            // absent entirely, so the text warns that clicking the job will offer the install
            // again.
            text += " Kurulu " + nameList + " sürümü önce kaldırılmıştı; program şu an kurulu olmayabilir. İşe tıklayınca Pusula kurulumu yeniden önerir.";
        }
        // The Windows Installer log path is added only when given. The code is always appended
        // last, for example "... (Kod: INSTALL_FAILED)".
        return text + (logPath is null ? "" : " Windows Installer kaydı: " + logPath) + " (Kod: " + code + ")";
    }

    /// <summary>Olay defterine düşen tek satırlık kurulum kaydı.</summary>
    public static string EventText(InstallerPackage package, string code, int? exitCode, IReadOnlyList<string>? removed = null)
    {
        // The log line always starts with "name version: ". For example, "N 2.0: resmî kurulum
        // tamamlandı; yeniden kontrol bileşeni buldu."
        var name = package.Name;
        // The version is DisplayVersion, the same one the consent and result texts show.
        var version = package.DisplayVersion;
        // The removal prefix is dropped for REMOVAL_REBOOT_REQUIRED, because that outcome's own
        // text already says the old version was removed. For example, removed ["1.0"] with
        // INSTALL_VERIFIED gives "N 2.0: kurulu 1.0 kaldırıldı; resmî kurulum tamamlandı; …".
        var priorRemoved = removed is { Count: > 0 } && code != "REMOVAL_REBOOT_REQUIRED"
            ? "kurulu " + string.Join(", ", removed) + " kaldırıldı; " : "";
        // The prefix and the outcome text are concatenated into one line. Codes without their own
        // case fall to the default, which embeds the raw code in parentheses so the entry stays
        // traceable.
        return name + " " + version + ": " + priorRemoved + code switch
        {
            "INSTALL_VERIFIED" => "resmî kurulum tamamlandı; yeniden kontrol bileşeni buldu.",
            "INSTALL_CANCELLED" => "kurulum iptal edildi.",
            "REBOOT_REQUIRED" => "kuruldu; yeniden başlatma gerekiyor.",
            "INSTALL_FAILED" => $"kurulum programı hata ile kapandı (çıkış kodu {exitCode}).",
            "INSTALL_LICENSE_FAILED" => "kuruldu ama yeniden kontrol programın lisansını bulamadı; imza atamaz.",
            "REMOVAL_CANCELLED" => "kurulu sürümün kaldırılması iptal edildi; kurulum başlatılmadı.",
            "REMOVAL_FAILED" => $"kurulu sürüm kaldırılamadı (çıkış kodu {exitCode}); kurulum başlatılmadı.",
            "REMOVAL_REBOOT_REQUIRED" => "kurulu sürüm kaldırıldı; yeni sürüm bilgisayar yeniden başlatıldıktan sonra kurulacak.",
            _ => "kurulum programı kapandı; sonuç doğrulanamadı (" + code + ").",
        };
    }

    /// <summary>
    /// Programla birlikte gelen uzak destek aracını açmadan önce gösterilen onay metni.
    /// </summary>
    public static string RemoteSupportConsent(InstallerPackage package) =>
        $"Uzak destek için Pusula'yla birlikte gelen AnyDesk {package.DisplayVersion} açılacak. Kurulum gerektirmez; internetten bir şey indirilmez.\n\n" +
        "• Dosyanın özeti ve imzası (" + package.PublisherName + ") her açılışta doğrulanır; tutmazsa açılmaz. " +
        "Sonraki açılışlarda bu bilgi yeniden sorulmaz.\n" +
        "• AnyDesk'i yalnız mali müşavirlik ofisiniz sizden istediğinde açın. Ekrandaki AnyDesk adresinizi yalnız " +
        "tanıdığınız destek personeline söyleyin.\n" +
        "• Bağlantı isteğini siz kabul edersiniz ve istediğiniz an kapatabilirsiniz. Tanımadığınız biri telefonla " +
        "AnyDesk açmanızı isterse açmayın.\n" +
        "• E-imza PIN'i, şifreler ve ekrana gelen onay kodları kimseyle paylaşılmaz; gerekirse PIN'i yalnız siz yazarsınız.\n\n" +
        License(package);

    /// <summary>Uzak destek açılamadığında gösterilen mesaj; bilinmeyen kodlarda genel metin kullanılır.</summary>
    public static string RemoteSupportFailed(string code) => (code switch
    {
        "BUNDLED_MISSING" => "AnyDesk dosyası Pusula'nın klasöründe bulunamadı. Pusula'yı kurulum dosyasıyla yeniden kurun.",
        "BUNDLED_HASH_MISMATCH" =>
            "Pusula'nın klasöründeki AnyDesk dosyası değiştirilmiş; güvenlik için açılmadı. Pusula'yı kurulum dosyasıyla yeniden kurun.",
        "CHAIN_UNTRUSTED" or "PUBLISHER_PIN_MISMATCH" or "NOT_SIGNED" or "SIGNATURE_INVALID" or "PUBLISHER_REVOKED"
            or "PUBLISHER_DISTRUSTED" or "CERT_EXPIRED" or "PUBLISHER_UNPINNED" =>
            "AnyDesk dosyasının imzası doğrulanamadı; güvenlik için açılmadı. Pusula'yı kurulum dosyasıyla yeniden kurun.",
        _ => "AnyDesk açılamadı.",
    }) + " Mali müşavirlik ofisinizi arayın. (Kod: " + code + ")";
}
