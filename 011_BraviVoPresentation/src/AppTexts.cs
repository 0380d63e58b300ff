/*
 * Builds the Turkish text shown on an application-management screen, made of fixed labels plus
 * functions that turn an AppEntry, an AppPackage, an installed version or an operation result code
 * into a sentence. Result codes pass through switch expressions; any code without its own case
 * still reaches the user, appended as "(Kod: …)". Two things are shared by many messages: the
 * grammatical name forms from Of and Object, read from the Forms table, and the tr-TR size
 * formatting in Size. AppPlatform decides whether a machine can take a package, and Unsupported
 * explains the failed condition.
 */
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Words (Turkish, as the product speaks).
/// </summary>
public static class AppTexts
{
    public const string Title = "Uygulamalar";
    public const string Subtitle = "BraviVo uygulamalarınızı buradan kurun ve açın.";

    public const string MyApps = "Uygulamalarım";
    public const string AllApps = "Tüm uygulamalar";

    /// <summary>
    /// Describes applications that run in their own window; FooterWithBoxes is the longer footer
    /// that also covers applications opened inside the host.
    /// </summary>
    public const string SeparateWindowDetail = "Her biri kendi penceresinde çalışır; Pusula kapansa da açık kalır.";

    public const string MyAppsEmpty = "Henüz kurulu bir BraviVo uygulaması yok.";
    public const string ShowAll = "Tüm uygulamaları göster";

    public const string Footer =
        "Kurulum dosyaları yazilimevi.example'den indirilir; boyutu ve SHA-256 özeti, BraviVo'in imzaladığı bu Pusula sürümündeki değerle karşılaştırılır. Tutmazsa kurulum başlamaz. Kurulumdan sonra her uygulama kendi güncelleyicisiyle güncellenir.";

    public const string FooterWithBoxes =
        "Ayrı pencerede açılan uygulamaların kurulum dosyaları yazilimevi.example'den indirilir; boyutu ve SHA-256 özeti, BraviVo'in imzaladığı bu Pusula sürümündeki değerle karşılaştırılır, tutmazsa kurulum başlamaz. Bu uygulamalar kurulumdan sonra kendi güncelleyicisiyle güncellenir. Pusula içinde açılan uygulamaları BraviVo yayın imzasıyla doğrulanmış paketten Pusula kurar ve günceller.";

    public const string DemoNote = "Demo modunda uygulama kurulmaz, açılmaz ve bilgisayar okunmaz.";

    public const string DialogTitle = "Uygulamalar";
    public const string Reading = "Durum okunuyor…";
    public const string NotInstalled = "Kurulu değil";
    /// <summary>
    /// Status text for a requested operation that waits because another one has not finished yet.
    /// </summary>
    public const string Queued = "Sırada · önceki işlem bitince başlar";
    public const string Verifying = "Doğrulanıyor…";
    public const string Installing = "Kuruluyor…";
    public const string Uninstalling = "Kaldırılıyor…";
    public const string Opening = "Açılıyor…";
    /// <summary>
    /// Status text for an operation started in an earlier session that is still running.
    /// </summary>
    public const string EarlierRun = "Önceki oturumda başlatılan işlem sürüyor…";
    public const string Broken = "Kurulum eksik veya bozuk";
    public const string DemoStatus = "Demo · kurulum durumu okunmaz";
    public const string AllUsersCopy = "Bu kurulum bilgisayardaki herkes içindir; kaldırma ve onarım Windows Ayarlar › Uygulamalar'dan yapılır (yönetici onayı ister).";
    public const string AllUsersBroken = "Herkes için yapılmış bir kurulum eksik ya da bozuk; Windows Ayarlar › Uygulamalar'dan kaldırıp yeniden kurun.";
    public const string BrokenNewerHint = "Bu bilgisayardaki sürüm, Pusula'nın doğrulayabildiği sürümden yeni ya da okunamıyor. Pusula bu kurulumu onaramaz. Uygulamayı kendi güncelleyicisiyle ya da indirme sayfasından güncelleyin.";

    public const string Install = "Yükle";
    public const string Open = "Aç";
    public const string BackToApp = "Uygulamaya dön";
    public const string Update = "Şimdi güncelle";
    public const string Reinstall = "Yeniden kur";
    public const string Retry = "Tekrar dene";
    public const string Cancel = "İptal";
    public const string Dequeue = "Sıradan çıkar";
    public const string Details = "Ayrıntılar";
    public const string HideDetails = "Ayrıntıları gizle";
    public const string CheckRelease = "Güncellemeleri denetle";
    public const string RemoveShortcut = "Masaüstü kısayolunu kaldır";
    public const string OpenDownloadPage = "İndirme sayfasını aç";
    public const string Uninstall = "Kaldır";

    public const string DetailInstalledVersion = "Kurulu sürüm";
    public const string DetailScope = "Kurulum";
    public const string DetailPackage = "Pusula'nın doğrulanmış paketi";
    public const string DetailUpdates = "Güncellemeler";
    public const string DetailLatest = "yazilimevi.example'deki son sürüm";
    public const string DetailData = "Verileriniz";
    public const string DetailShortcut = "Masaüstü kısayolu";
    public const string DetailNotes = "Yenilikler";
    public const string DetailSupport = "Destek";
    public const string DetailOpening = "Açılış";

    public const string SupportEndLabel = "Destek durumu";
    public const string SupportEndBody = "Bu masaüstü sürümünün destek ve güncelleme bitiş tarihi henüz belli değildir; tarih ayrıca duyurulacaktır. Bitiş tarihinden sonra bu sürüm güncellenmeyecek ve desteklenmeyecektir. Bilgisayarınızdaki kurulum ve verileriniz olduğu gibi kalır; hiçbir şey silinmez. Ayrıntı için “Ayrıntılar”a bakın.";

    public const string ShortcutFound = "Kurulumun kendi kısayolu masaüstünde duruyor";

    public const string InstallConfirm = "İndir, kur ve aç";
    public const string UninstallConfirm = "Kaldır";

    public const string LinkNotListed = "Bağlantıdaki uygulama listede yok; hiçbir işlem yapılmadı.";
    public const string LinkRefused = "Gelen bağlantı tanınmadı; hiçbir işlem yapılmadı.";

    /// <summary>
    /// Returns the possessive ("of X") form of the application name. Ids found in Forms get
    /// hand-written suffixed forms. Any other id falls back to the name followed by a generic noun
    /// that carries the suffix, so the ending never depends on the name's last sound. The lookup is
    /// ordinal, so ids must match exactly, including case.
    /// </summary>
    public static string Of(AppEntry app) => Forms.TryGetValue(app.Id, out var form) ? form.ObjectsOf : $"{app.Name} uygulamasının";

    /// <summary>
    /// Same lookup as Of, but returns the object form used after verbs such as "open" or "close".
    /// </summary>
    public static string Object(AppEntry app) => Forms.TryGetValue(app.Id, out var form) ? form.ObjectForm : $"{app.Name} uygulamasını";

    /// <summary>
    /// A null fraction means the total is unknown, so a plain ellipsis is shown. Otherwise the
    /// fraction is scaled to a percentage, floored and clamped. For example, 0.456 gives 45, 1.2
    /// gives 120 clamped to 100, and -0.1 gives -10 clamped to 0.
    /// </summary>
    public static string Downloading(double? fraction) =>
        fraction is { } value ? $"İndiriliyor · %{int.Clamp((int)Math.Floor(value * 100), 0, 100)}" : "İndiriliyor…";

    public static string DownloadingHint(AppPackage package) =>
        package.FileName + " · " + Size(package.Size) + " · yazilimevi.example";

    public static string InstallingHint(AppEntry app) =>
        "Kurulum arka planda sürüyor; ayrı bir pencere açılmaz. Bitince " + Object(app) + " Pusula açar.";

    public static string UninstallingHint(AppEntry app) =>
        "Kaldırma arka planda sürüyor; ayrı bir pencere açılmaz. Verileriniz (" + app.DataFolder + ") silinmez.";

    public static string Installed(string version) => "Kurulu · sürüm " + version;

    public static string UpdateAvailable(string version) => "Güncelleme var · " + version;

    public static string Running(string name) => "Açık · " + name + " çalışıyor";

    public static string OwnInstallerRunning(string name) => name + " kurulumu sürüyor (uygulamanın kendi güncellemesi olabilir)";

    public static string RunningNoFocus(string name) =>
        name + " açık; penceresine görev çubuğundan geçin (bu uygulama ikinci kez açılmaz).";

    public static string NoPackage => "Bu Pusula sürümünde doğrulanmış kurulum paketi yok";

    /// <summary>
    /// Checks the architecture first. When X64 is true it always reports the Windows build, so the
    /// text is only accurate when Supports has already returned false.
    /// </summary>
    public static string Unsupported(AppEntry app, AppPlatform platform) =>
        !platform.X64
            ? "Bu bilgisayarın işlemci mimarisi (" + platform.Architecture + ") için kurulum paketi yok; paket 64 bit (x64) Windows içindir"
            : $"Bu Windows sürümü desteklenmiyor (en az yapı {app.MinimumWindowsBuild})";

    /// <summary>
    /// Starts false and can only be changed through ReplaceSupportEndNoticeForTests; no other code
    /// path here sets it.
    /// </summary>
    public static bool SupportEndNoticeEnabled { get; private set; } = false;

    /// <summary>
    /// Passing null returns the flag to its default of false, not to its previous value.
    /// </summary>
    public static void ReplaceSupportEndNoticeForTests(bool? enabled) =>
        SupportEndNoticeEnabled = enabled ?? false;

    public static string SupportEndTitle(AppEntry app) => app.Name + " masaüstü sürümünün desteği ve güncellemesi bitecek";

    /// <summary>
    /// Starts with the sentence from SupportEndTitle and then repeats the body text held in
    /// SupportEndBody.
    /// </summary>
    public static string SupportEndHint(AppEntry app) =>
        SupportEndTitle(app) + ". Bu masaüstü sürümünün destek ve güncelleme bitiş tarihi henüz belli değildir; tarih ayrıca duyurulacaktır. Bitiş tarihinden sonra bu sürüm güncellenmeyecek ve desteklenmeyecektir. Bilgisayarınızdaki kurulum ve verileriniz olduğu gibi kalır; hiçbir şey silinmez. Ayrıntı için “Ayrıntılar”a bakın.";

    public static string SupportEndDetail(AppEntry app) =>
        "Ne değişiyor: " + app.Name + " masaüstü sürümünün destek ve güncelleme bitiş tarihi henüz belli değildir; tarih ayrıca duyurulacaktır. Bitiş tarihinden sonra bu sürüm, güvenlik düzeltmeleri dahil, güncelleme almayacaktır. Yeni özellikler yalnız Agrus'ta geliştirilecek.\n" +
        "Bilgisayarınızdaki kurulum: Mevcut kurulum çalışmaya devam eder. Uygulama ve verileriniz kaldırılmaz, silinmez. Bu karar kullanıcının verisini etkilemez.\n" +
        "Yeni kurulum: Bu masaüstü sürümü artık yazilimevi.example/indir sayfasından indirilemez. Elinizde kurulum dosyası varsa kurabilirsiniz; ancak bu kurulum güncelleme almaz ve desteklenmez.\n" +
        "Güncelleme: Bitiş tarihinden sonra uygulama güncelleme sunmaz.\n" +
        "Verileriniz ve güvenlik: Bitiş tarihinden sonra güncelleme almayan bir yazılımda sonradan bulunacak güvenlik açıkları kapatılmaz. Verilerinizi bu uygulamada tutmaya devam edecekseniz bilgisayarınızın güvenliğinden ve verilerinizin yedeğinden siz sorumlusunuz. Verilerinizi düzenli yedeklemenizi öneririz.\n" +
        "Yardım: Sorularınız için destek@yazilimevi.example adresine yazabilir ya da 0 (555) 000 00 00 numaralı telefonu arayabilirsiniz.";

    /// <summary>
    /// Any scope other than CurrentUser is worded as an install for all users. Setting another adds
    /// a note that a second copy exists in the other scope.
    /// </summary>
    public static string Scope(AppScope scope, bool another) =>
        (scope == AppScope.CurrentUser ? "Bu Windows kullanıcısı için" : "Bu bilgisayarı kullanan herkes için") +
        (another ? " · diğer kapsamda ikinci bir kurulum da var" : "");

    /// <summary>
    /// Shows only the first 12 characters of the hash. A Sha256 string shorter than 12 characters
    /// makes the range slice throw.
    /// </summary>
    public static string Package(AppPackage package) =>
        $"{package.Version} · {Size(package.Size)} · yazilimevi.example · SHA-256 {package.Sha256[..12]}…";

    /// <summary>
    /// Only an explicit false selects the "updater not reading updates" text. A null or true value
    /// falls through to the adapter-specific description, where TauriNsis gets the signed-updates
    /// wording and every other adapter the asks-on-open wording.
    /// </summary>
    public static string Updates(AppEntry app, bool? updaterReady) =>
        updaterReady == false
            ? "Bu kurulumda " + app.Name + " kendi güncelleyicisiyle yazilimevi.example'yi okumuyor; Pusula doğrulanmış paketle yeniden kurabilir."
            : app.Adapter == AppAdapter.TauriNsis
                ? Of(app) + " kendi güncelleyicisi (imzalı güncellemeler, yazilimevi.example)"
                : Of(app) + " kendi güncelleyicisi (yazilimevi.example); açıldığında yeni sürümü size sorar";

    public static string Data(AppEntry app) => app.DataFolder + " · güncelleme ve kaldırma bu klasörü silmez";

    public static string Support => "BraviVo · pusula@yazilimevi.example · 0 (555) 000 00 00 · Hafta içi 09.00–18.00";

    /// <summary>
    /// Appends the first ten characters of whatever DisplayTime.Format returns for the publish
    /// time. A formatted string shorter than ten characters would make the slice throw. With no
    /// publish time, only the version is shown.
    /// </summary>
    public static string Latest(AppReleaseInfo release) =>
        release.Version + (release.PublishedAt is { } published ? " · " + DisplayTime.Format(published)[..10] : "");

    /// <summary>
    /// If the text is not a valid absolute URI, it is returned unchanged, so a malformed address
    /// still appears rather than an empty string.
    /// </summary>
    public static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;

    public static string WebVersion(string url) => "Web sürümü: " + Host(url);

    public static string WebVersionAutomation(AppEntry app, string url) =>
        app.Name + ": web sürümünü tarayıcıda aç (" + Host(url) + ")";

    /// <summary>
    /// Converts bytes to mebibytes and rounds to one decimal using the tr-TR culture, so the
    /// decimal separator is a comma. For example, 1,572,864 bytes gives "1,5 MB" and 5,242,880
    /// gives "5,0 MB".
    /// </summary>
    public static string Size(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.0", Turkish) + " MB";

    /// <summary>
    /// Builds the text of the install confirmation dialog. A null installedVersion produces the
    /// fresh-install headline. A non-null value produces the reinstall headline, which names both
    /// the installed and the package version.
    /// </summary>
    public static string InstallConsent(AppEntry app, AppPackage package, string? installedVersion)
    {
        // The headline is chosen first. A fixed list of bullets follows, and the Elevation
        // sentence is spliced into the installation bullet, which is why the next bullet starts
        // with its own line break.
        var update = installedVersion is null
            ? app.Name + " " + package.Version + " kurulacak ve açılacak."
            : $"{app.Name} {installedVersion} yerine doğrulanmış {package.Version} paketi kurulacak (yeniden kurulum), ardından açılacak.";
        return update + "\n\n" +
               $"• Dosya: {package.FileName} ({Size(package.Size)}), yazilimevi.example/indir adresinden indirilir.\n" +
               "• Doğrulama: dosyanın boyutu ve SHA-256 özeti, BraviVo'in imzaladığı bu Pusula sürümündeki değerle karşılaştırılır; tutmazsa kurulum başlamaz. Dosyada Windows kod imzası yoktur.\n" +
               "• Kurulum: " + Of(app) + " kendi kurulum programı arka planda çalışır; ayrı bir pencere açılmaz, ilerlemeyi bu kartta görürsünüz. " +
               Elevation(app) +
               "\n• Kısayol: masaüstüne kısayol eklenmez; " + Object(app) + " Pusula'dan ve Başlat menüsünden açarsınız.\n" +
               "• Açılış: kurulum doğrulandıktan sonra " + Object(app) + " Pusula açar.\n" +
               "• Verileriniz: " + app.DataFolder + " klasöründe kalır.\n" +
               "• Güncellemeler: kurulumdan sonra " + app.Name + " kendi güncelleyicisiyle yazilimevi.example'den güncellenir.\n\n" +
               "İndirilip kurulsun ve açılsın mı?";
    }

    /// <summary>
    /// Always states a per-user install with no elevation. The WebView2 note is added only for
    /// TauriNsis applications.
    /// </summary>
    static string Elevation(AppEntry app) =>
        "Kurulum yalnız sizin Windows kullanıcınız içindir; yönetici izni gerekmez." +
        (app.Adapter == AppAdapter.TauriNsis
            ? " Bilgisayarda Microsoft WebView2 yoksa kurulum onu Microsoft'tan indirir."
            : "");

    public static string UninstallTitle(AppEntry app) => app.Name + " kaldırılsın mı?";

    /// <summary>
    /// Names the installed copy's version, not the package version, since the copy on disk is what
    /// gets removed.
    /// </summary>
    public static string UninstallConsent(AppEntry app, InstalledCopy copy) =>
        $"{app.Name} {copy.Version} kaldırılacak.\n\n" +
        $"• {Of(app)} kendi kaldırma programı arka planda çalışır; ayrı bir pencere açılmaz, ilerlemeyi bu kartta görürsünüz.\n" +
        $"• Verileriniz ({app.DataFolder}) silinmez; yeniden kurduğunuzda aynı verilerle açılır. Verilerin silinmesi ayrı bir karardır ve Pusula bunu yapmaz.\n" +
        "• Program ayarları da yerinde kalır.\n\n" +
        app.Name + " kaldırılsın mı?";

    public static string ProductUpdateConsent(AppEntry app, string version) =>
        $"{app.Name} için {version} sürümü var.\n\n" +
        $"Güncellemeyi {app.Name} kendi içinden yapar: açıldığında yeni sürümü size sorar, kurmadan önce çalışmanızı kaydetmenize fırsat verir ve " +
        "verilerini kendi yöntemiyle korur. İki ayrı güncelleme yarışmasın diye Pusula bu uygulamanın güncellemesini ayrıca kurmaz.\n\n" +
        app.Name + " şimdi açılsın mı?";

    /// <summary>
    /// The action argument must already carry Turkish case ending, as Refused does with
    /// "Kurulumdan", because it is placed directly at the start of a sentence.
    /// </summary>
    public static string CloseFirst(AppEntry app, string action) =>
        $"{app.Name} şu anda açık. {action} önce çalışmanızı kaydedip {Object(app)} kapatın, sonra yeniden deneyin. Pusula uygulamayı kendisi kapatmaz.";

    /// <summary>
    /// When no shortcut name is passed, the name recorded in the application's identity is shown.
    /// </summary>
    public static string RemoveShortcutConsent(AppEntry app, string? shortcutName = null) =>
        $"Masaüstündeki “{shortcutName ?? app.Identity.ShortcutName}” kısayolu {app.Name} kurulumunun kendi kısayolu olarak doğrulandı (hedefi kurulu program, " +
        $"kimliği {app.Name}). Kısayol Geri Dönüşüm Kutusu'na taşınsın mı? Program ve verileri etkilenmez; {Object(app)} Pusula'dan ve Başlat menüsünden açabilirsiniz.";

    /// <summary>
    /// For the two codes that mean the app was started or brought to the front, one combined
    /// sentence is returned. Any other code keeps the install-and-verify sentence and appends the
    /// OpenResult explanation.
    /// </summary>
    public static string Verified(AppEntry app, string version, string openCode) =>
        openCode is "APP_STARTED" or "APP_FOCUS_REQUESTED"
            ? app.Name + " " + version + " kuruldu, doğrulandı ve açıldı."
            : app.Name + " " + version + " kuruldu ve doğrulandı. " + OpenResult(app, openCode);

    /// <summary>
    /// Returns null when a Start menu shortcut was created or already exists, and also when no code
    /// was given, so the caller has no note to show. A name clash gets its own sentence; any other
    /// code is reported with the code.
    /// </summary>
    public static string? StartMenuNote(AppEntry app, string? code) => code switch
    {
        null or "START_MENU_CREATED" or "START_MENU_EXISTS" => null,
        "START_MENU_TAKEN" =>
            "Başlat menüsünde aynı adlı başka bir kısayol olduğu için " + app.Name + " kısayolu eklenmedi; programı Pusula'dan açabilirsiniz.",
        _ => app.Name + " için Başlat menüsü kısayolu oluşturulamadı; programı Pusula'dan açabilirsiniz. (Kod: " + code + ")"
    };

    public static string Removed(AppEntry app) =>
        app.Name + " kaldırıldı. Verileriniz " + app.DataFolder + " klasöründe duruyor.";

    /// <summary>
    /// Download size and hash mismatches share one message, and a handful of network and HTTP codes
    /// share another. HTTP statuses other than 404, 500 and 503 fall to the generic message with
    /// the code. APP_RUNNING reuses CloseFirst, and the all-users and newer-than-pin codes reuse
    /// the fixed hint texts.
    /// </summary>
    public static string Refused(AppEntry app, string code) => code switch
    {
        "DOWNLOAD_HASH_MISMATCH" or "DOWNLOAD_SIZE_MISMATCH" =>
            "İndirilen " + app.Name + " dosyası Pusula'nın doğrulanmış değeriyle tutmadı; kurulum başlatılmadı ve dosya silindi. Bu bir güvenlik denetimidir, atlanamaz. Tekrar deneyebilirsiniz; sorun sürerse BraviVo'e bildirin. (Kod: " + code + ")",
        "DOWNLOAD_NETWORK_FAILED" or "DOWNLOAD_TIMEOUT" or "DOWNLOAD_HTTP_404" or "DOWNLOAD_HTTP_503" or "DOWNLOAD_HTTP_500" =>
            app.Name + " indirilemedi (bağlantı kesildi veya yazilimevi.example'ye bu bilgisayardan ulaşılamadı). Yarım kalan dosya silindi; hiçbir şey kurulmadı. Bağlantınızı kontrol edip tekrar deneyin. Kurulu uygulamalar internet olmadan da açılır. (Kod: " + code + ")",
        "DOWNLOAD_CANCELLED" => app.Name + " indirmesi iptal edildi; yarım dosya silindi, hiçbir şey kurulmadı.",
        "APP_RUNNING" => CloseFirst(app, "Kurulumdan"),
        "APP_INSTALLER_RUNNING" => app.Name + " için başka bir kurulum sürüyor (uygulamanın kendi güncellemesi olabilir). O bittikten sonra yeniden deneyin.",
        "APP_OPERATION_RUNNING" => "Önceki bir kurulum veya kaldırma işlemi henüz bitmedi; o bitince yeniden deneyin.",
        "INSTALL_CANCELLED" => "Windows yönetici onayı verilmedi; hiçbir şey değişmedi. İsterseniz tekrar deneyebilirsiniz.",
        "APP_STATE_CHANGED" => app.Name + " kurulumu bu arada değişmiş; durum yeniden okundu. İşlemi yeniden başlatın.",
        "APP_ALL_USERS_NOT_MANAGED" => AllUsersCopy,
        "APP_NEWER_THAN_PIN" => BrokenNewerHint,
        _ => app.Name + " için işlem başlatılamadı. (Kod: " + code + ")"
    };

    /// <summary>
    /// For UnverifiedExit the text is fixed and mentions exit code 1 whatever exitCode holds. Any
    /// other outcome, including null, gives the "finished but not verified" text, which adds the
    /// exit code only when one is given. For example, exit code 3 adds "(kurulum çıkış kodu 3)".
    /// </summary>
    public static string InstallUnverified(AppEntry app, InstallOutcome? outcome, int? exitCode) =>
        outcome == InstallOutcome.UnverifiedExit
            ? app.Name + " kurulumu yarıda kaldı (kurulum çıkış kodu 1); uygulama kurulmadı. İstediğinizde tekrar deneyebilirsiniz."
            : app.Name + " kurulumu bitti ancak kurulu uygulama doğrulanamadı; hazır sayılmadı" +
              (exitCode is { } code ? $" (kurulum çıkış kodu {code})" : "") +
              ". Tekrar deneyebilir veya BraviVo'e bildirebilirsiniz.";

    /// <summary>
    /// Same split as InstallUnverified. UnverifiedExit means the removal stopped partway, and any
    /// other outcome means the uninstaller ended but the app still appears installed.
    /// </summary>
    public static string UninstallUnverified(AppEntry app, InstallOutcome? outcome) =>
        outcome == InstallOutcome.UnverifiedExit
            ? app.Name + " kaldırma işlemi yarıda kaldı (çıkış kodu 1); uygulama yerinde duruyor."
            : app.Name + " kaldırma programı bitti ancak uygulama hâlâ kurulu görünüyor; kaldırma tamamlanmadı.";

    /// <summary>
    /// Known start results get their own sentence. Any other code, including an empty one, gives
    /// the "could not open" text with the code.
    /// </summary>
    public static string OpenResult(AppEntry app, string code) => code switch
    {
        "APP_STARTED" => app.Name + " açılıyor.",
        "APP_FOCUS_REQUESTED" => app.Name + " zaten açık; penceresi öne getiriliyor.",
        "APP_ALREADY_RUNNING" => app.Name + " zaten açık; görev çubuğundan penceresine geçin (bu uygulama ikinci kez açılmaz).",
        "APP_STATE_CHANGED" => app.Name + " kurulumu bu arada değişmiş; durum yeniden okundu.",
        "APP_START_CANCELLED" => app.Name + " açılmadı: Windows onayı verilmedi.",
        _ => app.Name + " açılamadı. (Kod: " + code + ")"
    };

    public static string ShortcutResult(AppEntry app, string code) => code switch
    {
        "SHORTCUT_REMOVED" => app.Name + " masaüstü kısayolu Geri Dönüşüm Kutusu'na taşındı.",
        "SHORTCUT_NOT_FOUND" => "Kısayol artık masaüstünde değil.",
        _ => "Kısayol taşınamadı. (Kod: " + code + ")"
    };

    /// <summary>
    /// With no release info the read failed, and the code is shown. With release info and no
    /// installed version, only the latest version is named. With both, the text says the copy is
    /// current unless AppStatusEvaluator.Compare reports Available, in which case it names both
    /// versions.
    /// </summary>
    public static string ReleaseCheck(AppEntry app, string code, AppReleaseInfo? release, string? installed) =>
        release is not null
            ? installed is null || AppStatusEvaluator.Compare(installed, release.Version) != AppUpdate.Available
                ? "yazilimevi.example'deki son sürüm " + release.Version +
                  (installed is null ? "." : "; kurulu sürümünüz güncel (" + installed + ").")
                : $"yazilimevi.example'de {app.Name} {release.Version} yayımlanmış; sizde {installed} kurulu."
            : $"yazilimevi.example'deki {app.Name} sürümü okunamadı (bağlantı veya sunucu). Kurulu uygulama bundan etkilenmez. (Kod: {code})";

    /// <summary>
    /// Reports on an operation that finished while the host was closed, checked against freshly
    /// read status. Every operation other than Install is worded as a removal and counts as
    /// confirmed only when the status is NotInstalled. An install counts as confirmed only when the
    /// status is Installed, and it then reads the version from status.Copy.
    /// </summary>
    public static string Reconciled(AppEntry app, AppOperation operation, AppStatus status) =>
        operation != AppOperation.Install
            ? status.Installation == AppInstallation.NotInstalled
              ? app.Name + ": Pusula kapalıyken biten kaldırma işlemi doğrulandı."
              : app.Name + ": Pusula kapalıyken biten kaldırma işlemi tamamlanmamış; uygulama kurulu görünüyor."
            : status.Installation == AppInstallation.Installed
              ? app.Name + ": Pusula kapalıyken biten kurulumun sonucu doğrulandı (sürüm " + status.Copy.Version + ")."
              : app.Name + ": Pusula kapalıyken biten kurulum doğrulanamadı; uygulama hazır sayılmadı.";

    /// <summary>
    /// Delegates to the string overload, so an entry and a bare name produce the same sentence.
    /// </summary>
    public static string LinkNote(AppEntry app) => LinkNote(app.Name);

    public static string LinkNote(string name) =>
        name + " yazilimevi.example'deki bağlantıyla seçildi. Kurmak veya açmak için düğmeyi kendiniz kullanın.";

    /// <summary>
    /// Shared culture instance used by Size so that number formatting does not depend on the
    /// machine's current culture.
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Hand-written possessive and object forms keyed by application id with ordinal comparison.
    /// Ids not listed here make Of and Object use the generic fallback.
    /// </summary>
    static readonly Dictionary<string, (string ObjectsOf, string ObjectForm)> Forms = new(StringComparer.Ordinal)
    {
        ["mali-muhasebe"] = ("Mali Muhasebe'nin", "Mali Muhasebe'yi"),
        ["cari-takip"] = ("Çetele'nin", "Çetele'yi"),
        ["z-raporu"] = ("Z Raporu'nun", "Z Raporu'nu"),
        ["damga-vergisi-defteri"] = ("Damga Vergisi Defteri'nin", "Damga Vergisi Defteri'ni"),
        ["karar-defteri"] = ("Karar Defteri'nin", "Karar Defteri'ni")
    };
}

/// <summary>
/// What the machine is: its processor architecture and Windows build. Packages are 64-bit only,
/// and each application sets its own minimum Windows build.
/// </summary>
public sealed record AppPlatform(bool X64, string Architecture, int Build)
{
    /// <summary>
    /// Both conditions must hold, and a build equal to the minimum passes. For example, with a
    /// minimum of 19041, build 19045 on x64 is supported, while any build is rejected when X64 is
    /// false.
    /// </summary>
    public bool Supports(AppEntry app) => X64 && Build >= app.MinimumWindowsBuild;
}
