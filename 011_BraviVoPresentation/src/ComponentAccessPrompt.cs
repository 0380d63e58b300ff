/*
 * Holds the Turkish interface text for the database component's install gate, its progress and
 * error screens, and its settings section. A setup progress value is turned into a stage label by
 * StageText and into a 0–1 bar value by Overall; for example, Migrating with Done 3 and Total 6
 * gives 0.8 + 0.12 × 0.5 = 0.86. A failure code from setup is first reduced by ErrorCode to a
 * PGCOMP_* display code, and ErrorMessage and ErrorDetail then build the user text from that code.
 * Numbers are always formatted with the invariant culture, so digits do not depend on the user's
 * locale. The only static field is a read-only array, so the class keeps no mutable state.
 */
using BraviVo.Core;
using BraviVo.Esitleme;

namespace BraviVo.Presentation;

/// <summary>
/// Veritabanı bileşeni giriş kapısının sunum katı metinleri.
/// </summary>
public static class ComponentTexts
{
    /// <summary>Sitedeki ürün boyutu (MB); iletide "yaklaşık" diye okunur, bayt ölçümüyle asla yarışmaz.</summary>
    public const int ApproxDownloadMb = 25;

    /// <summary>
    /// PromptTitle picks this title for ComponentNeed.Register and the plugin title below for any
    /// other need.
    /// </summary>
    public const string RegisterPromptTitle = "Sertifika defteri için veritabanı bileşeni gerekir";

    public const string PluginPromptTitle = "Eklentiler için veritabanı bileşeni gerekir";

    /// <summary>
    /// Shown with the install prompt. It states that only the certificate register and its
    /// reminders wait on the component.
    /// </summary>
    public const string PromptWaitNote = "Bileşen kurulana kadar sertifika defteri açılmaz ve hatırlatma verilmez; diğer özellikler etkilenmez.";

    /// <summary>
    /// These are the two buttons of the install prompt; "Not now" declines without installing.
    /// </summary>
    public const string Install = "İndir ve kur";
    public const string NotNow = "Şimdi değil";

    public const string NoticeLink = "Aydınlatma metni";

    /// <summary>
    /// This hint points the user to the Cancel button below. The variant after it says that the
    /// current stage cannot be stopped.
    /// </summary>
    public const string ProgressHint = "Bileşen arka planda kuruluyor; pencereyi kapatmayın. İndirme sürerken “Vazgeç”le durdurabilirsiniz.";

    public const string ProgressHintNoCancel = "Bileşen arka planda kuruluyor; pencereyi kapatmayın. Bu aşamada durdurulamaz.";

    public const string Cancel = "Vazgeç";
    public const string Continue = "Deftere geç";
    public const string SuccessTitle = "Veritabanı bileşeni hazır";

    /// <summary>
    /// These are the actions of the error box. The box's body comes from ErrorMessage, and its
    /// support code comes from ErrorDetail.
    /// </summary>
    public const string Retry = "Yeniden dene";

    public const string Report = "Sorun bildir";
    public const string Close = "Kapat";
    public const string ErrorTitle = "Veritabanı bileşeni kurulamadı";

    public const string SectionTitle = "Veritabanı bileşeni";

    /// <summary>
    /// This note mentions only the register and future plugin data. The variant after it also names
    /// apps opened inside Pusula.
    /// </summary>
    public const string SectionNote = "Sertifika defteri (ve ileride eklenti verisi) bu bilgisayardaki ayrı bir veritabanı bileşeninde tutulur. Bileşen yalnız bu Windows hesabında çalışır, ağa port açmaz.";

    public const string SectionNoteWithApps = "Sertifika defteri ve Pusula içinde açılan bazı uygulamaların verisi bu bilgisayardaki ayrı bir veritabanı bileşeninde tutulur. Bileşen yalnız bu Windows hesabında çalışır, ağa port açmaz.";

    public const string StatusLabel = "Durum";
    public const string NotInstalledText = "Kurulu değil";
    public const string CheckUpdate = "Güncellemeleri denetle";
    public const string CheckingUpdate = "Denetleniyor…";
    public const string UpToDate = "Veritabanı bileşeni güncel.";
    /// <summary>
    /// This text says the installed version keeps running after a failed update.
    /// </summary>
    public const string UpdateFailed = "Bileşen güncellenemedi; kurulu sürüm olduğu gibi çalışıyor.";
    public const string Remove = "Bileşeni kaldır…";
    public const string DemoNote = "Demo modunda veritabanı bileşeni kurulmaz.";

    public const string RemoveTitle = "Veritabanı bileşeni kaldırılsın mı?";
    /// <summary>
    /// This removal keeps user data. It is paired with RemoveConfirm, unlike the irreversible
    /// delete-data path that follows.
    /// </summary>
    public const string RemoveMessage = "Bileşenin program dosyaları silinir; sertifika defteriniz bileşen yeniden kurulana kadar kapalı kalır. Verileriniz (defter ve yedekler) silinmez; bileşeni yeniden kurunca kaldığınız yerden sürer.";

    public const string RemoveConfirm = "Yalnız bileşeni kaldır";

    public const string DeleteDataLabel = "Bileşeni ve verilerimi sil…";

    public const string DeleteDataTitle = "Verileriniz de silinsin mi?";
    /// <summary>
    /// This is the confirmation text for removing the component together with the register,
    /// reminder traces and local backups. The message tells the user the step cannot be undone.
    /// </summary>
    public const string DeleteDataMessage = "Sertifika defteriniz, hatırlatma izleri ve bu bilgisayardaki veritabanı yedekleri bu bilgisayardan silinir. Bu işlem geri alınamaz. Önce “Defteri yedekle” ile kendi yedeğinizi almanızı öneririz.";
    public const string DeleteDataConfirm = "Bileşeni ve verilerimi sil";
    public const string RemovedKept = "Veritabanı bileşeni kaldırıldı; verileriniz duruyor.";
    public const string RemovedAll = "Veritabanı bileşeni ve verileriniz silindi.";
    /// <summary>
    /// This failure text suggests a still-running database as the cause and asks for a restart
    /// before retrying.
    /// </summary>
    public const string RemoveFailed = "Bileşen kaldırılamadı: veritabanı hâlâ çalışıyor olabilir. Pusula'yı kapatıp yeniden açın ve yeniden deneyin.";
    public const string DataFolderNote = "Tercihler, geçmiş ve güncelleme durumu çekirdek klasöründe, sertifika defteri ise veri klasöründeki veritabanı bileşeninde durur; tanılama kaydı ve sorun bildirimleri de bu klasördedir. Klasör OneDrive'la eşitlenmez. Verileriniz bu Windows hesabıyla korunur; bilgisayarı başkasıyla paylaşıyorsanız ayrı Windows hesabı açın.";

    /// <summary>
    /// This is the license attribution line for the bundled database engine, the driver and the
    /// SQLite readers kept for older data.
    /// </summary>
    public const string LicenseLine = "Veritabanı: PostgreSQL (PostgreSQL Lisansı) ve Npgsql (PostgreSQL Lisansı); 1.0.0'dan kalan eski veriyi okumak için Microsoft.Data.Sqlite (MIT) ve SQLitePCLRaw (Apache 2.0).";

    public const string WhatsNewItem = "Sertifika defteri artık ayrı bir veritabanı bileşeniyle çalışır; defteri ilk açışınızda kurulum sorulur. Bileşen kurulana kadar sertifika defteri açılmaz ve hatırlatma verilmez.";

    public static string PromptTitle(ComponentNeed need) => need == ComponentNeed.Register ? RegisterPromptTitle : PluginPromptTitle;

    public static string PromptText(ComponentNeed need, bool hasOldRegister)
    {
        // Any need other than Register uses the plugin wording as the sentence subject.
        var what = need == ComponentNeed.Register ? "Sertifika defteri kayıtlarınızı" : "Eklenti verisini";
        // The size is formatted with the invariant culture, so with ApproxDownloadMb = 25 the text
        // always reads "yaklaşık 25 MB" whatever the user's locale.
        var text = what + " bu bilgisayarda, ayrı bir veritabanı bileşeninde saklar. Bileşen BraviVo'in sitesinden indirilir " +
                   "(yaklaşık " + ApproxDownloadMb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB, imzası ve özeti denetlenir), yönetici izni istemez ve yalnız bu Windows hesabında çalışır; ağa port açmaz.";
        // The migration sentence is added only when an old register exists to be moved. Otherwise
        // the prompt ends after the port sentence.
        if (hasOldRegister)
            text += " Şu an defter verileriniz taşınacak: önce yedek alınır, sorun olursa eski veri olduğu gibi kalır.";
        return text;
    }

    /// <summary>İlerleme ekranındaki aşama metni.</summary>
    public static string StageText(ComponentSetupProgress progress) => progress.Stage switch
    {
        ComponentSetupStage.Downloading => AppTexts.Downloading(progress.Fraction),
        ComponentSetupStage.Verifying => "Doğrulanıyor…",
        ComponentSetupStage.Installing => "Kuruluyor…",
        ComponentSetupStage.PreparingDatabase => "Veritabanı hazırlanıyor…",
        ComponentSetupStage.Migrating => progress.Total <= 0
            ? "Verileriniz taşınıyor…"
            : "Verileriniz taşınıyor… (" + progress.Done.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              "/" + progress.Total.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
        ComponentSetupStage.Checking => "Doğrulanıyor…",
        _ => "Hazır"
    };

    /// <summary>Genel ilerleme payı: indirme 0–0.5, sonra 0.55/0.65/0.75, taşıma 0.8–0.92 (<c>Done/Total</c> ile), denetim 0.95, sonra 1. Bildirilen paylar 0–1 aralığına çekilir.</summary>
    public static double Overall(ComponentSetupProgress progress) => progress.Stage switch
    {
        ComponentSetupStage.Downloading => 0.5 * Math.Clamp(progress.Fraction, 0, 1),
        ComponentSetupStage.Verifying => 0.55,
        ComponentSetupStage.Installing => 0.65,
        ComponentSetupStage.PreparingDatabase => 0.75,
        ComponentSetupStage.Migrating => progress.Total > 0 ? 0.8 + 0.12 * Math.Clamp((double)progress.Done / progress.Total, 0, 1) : 0.85,
        ComponentSetupStage.Checking => 0.95,
        _ => 1
    };

    /// <summary>Başarı iletisi (<see cref="SuccessTitle"/> ile); <paramref name="moved"/>sızsa ayrı bir cümle konmaz.</summary>
    public static string Success(int moved) => moved <= 0
        ? "Veritabanı bileşeni hazır."
        : "Veritabanı bileşeni hazır. " + moved.ToString(System.Globalization.CultureInfo.InvariantCulture) +
          " kayıt taşındı; eski veri dosyası yedek olarak saklanıyor.";

    /// <summary>Hata dökümündeki destek kodu.</summary>
    public static string ErrorDetail(string pgcompCode) => "(Kod: " + pgcompCode + ")";

    /// <summary>Bileşen ve kurulum kodlarını gösterim için <c>PGCOMP_*</c> koduna indirger.</summary>
    public static string ErrorCode(string code)
    {
        // The verify check must run before the generic REGISTER_MIGRATION prefix on the next line.
        // A code like "REGISTER_MIGRATION_VERIFY_..." also starts with "REGISTER_MIGRATION" and
        // would otherwise map to PGCOMP_MIGRATE. A null code throws here on StartsWith.
        if (code.StartsWith("REGISTER_MIGRATION_VERIFY", StringComparison.Ordinal) || code == "PG_MIGRATION_DIGEST_MISMATCH") return "PGCOMP_MIGRATE_VERIFY";
        // Any remaining REGISTER_MIGRATION* code, plus three exact PG_ migration codes, maps to
        // PGCOMP_MIGRATE. These PG_ codes must be caught here, before the broad PG_ fallback
        // further down.
        if (code.StartsWith("REGISTER_MIGRATION", StringComparison.Ordinal)
            || code is "PG_MIGRATION_FAILED" or "PG_MIGRATION_LIST_INVALID" or "PG_SCHEMA_NEWER") return "PGCOMP_MIGRATE";
        if (code == "COMPONENT_DISK_SPACE") return "PGCOMP_DISK";
        // A size mismatch is grouped with download failures rather than with signature or hash
        // failures.
        if (code.StartsWith("COMPONENT_DOWNLOAD", StringComparison.Ordinal) || code == "COMPONENT_SIZE_MISMATCH") return "PGCOMP_DOWNLOAD";
        // The expiry codes are matched before the signature group. "COMPONENT_SERTIFIKA_DOLMUS"
        // and "COMPONENT_SURE_DOLMUS" also match the SERTIFIKA_ and SURE_ families in
        // IsNoticeSignatureCode and would otherwise become PGCOMP_SIGNATURE.
        if (code == "COMPONENT_SERTIFIKA_DOLMUS" || code == "COMPONENT_IPTAL_LISTESI_DOLMUS" ||
            code == "COMPONENT_SURE_DOLMUS" ||
            code == "COMPONENT_SIGNATURE_SERTIFIKA_DOLMUS" ||
            code == "COMPONENT_SIGNATURE_IPTAL_LISTESI_DOLMUS") return "PGCOMP_SIGNATURE_EXPIRED";
        // This group covers exact codes, any COMPONENT_PACKAGE* or UPDATE_* code, and any
        // COMPONENT_ code whose remainder starts with a listed family. For example,
        // "COMPONENT_IMZA_X" reaches PGCOMP_SIGNATURE through the IMZA_ family.
        if (code == "COMPONENT_HASH_MISMATCH" || code == "COMPONENT_SIGNATURE_INVALID" ||
            code == "COMPONENT_SIRA_ESKI" || code == "COMPONENT_MANIFEST_INVALID" ||
            code == "COMPONENT_MANIFEST_V2_REQUIRED"
            || code.StartsWith("COMPONENT_PACKAGE", StringComparison.Ordinal)
            || code.StartsWith("UPDATE_", StringComparison.Ordinal)
            || IsNoticeSignatureCode(code)) return "PGCOMP_SIGNATURE";
        if (code == "COMPONENT_NEEDS_NEWER_PUSULA") return "PGCOMP_PUSULA_OLD";
        // These path and home-folder codes are checked before the PG_ fallback, because they also
        // start with "PG_".
        if (code == "PG_PATH_INVALID" || code == "PG_PATH_NOT_ASCII"
            || code == "PG_SOCKET_PATH_TOO_LONG" || code == "PG_HOME_UNAVAILABLE"
            || code == "PG_HOME_UNTRUSTED") return "PGCOMP_PATH";
        // These initialization codes are also PG_ codes, so this test must stay above the PG_
        // fallback.
        if (code == "PG_INITDB_FAILED" || code == "PG_INIT_IO_ERROR"
            || code == "PG_DATA_FOLDER_UNKNOWN" || code == "PG_CREDENTIALS_LOST"
            || code == "PG_COMPONENT_MISSING" || code == "PG_NOT_INITIALIZED") return "PGCOMP_INIT";
        // Every PG_ code not matched above ends up here. For example, an unlisted "PG_X" becomes
        // PGCOMP_START.
        if (code.StartsWith("PG_", StringComparison.Ordinal)) return "PGCOMP_START";
        if (code == "COMPONENT_IO_ERROR") return "PGCOMP_IO";
        // Unmatched codes end here, including the empty string and "COMPONENT_CANCELLED".
        // ErrorMessage then shows its generic text for this code.
        return "PGCOMP_UNKNOWN";
    }

    /// <summary>
    /// The check first requires the "COMPONENT_" prefix. It then tests the rest of the code as a
    /// span against each family with an ordinal prefix match, without allocating a substring. For
    /// example, "COMPONENT_SIRA_ESKI" leaves "SIRA_ESKI", which matches "SIRA_".
    /// </summary>
    static bool IsNoticeSignatureCode(string code) =>
        code.StartsWith("COMPONENT_", StringComparison.Ordinal) &&
        NoticeSignatureFamilies.Any(family => code.AsSpan("COMPONENT_".Length).StartsWith(family, StringComparison.Ordinal));

    /// <summary>
    /// Each family ends with an underscore, so it matches only when a "_" follows the name. For
    /// example, "SIRA_ESKI" matches, but a code continuing "SIRAX" would not.
    /// </summary>
    static readonly string[] NoticeSignatureFamilies =
        ["SERTIFIKA_", "IPTAL_", "YAYIN_TARIHI_", "ANAHTAR_", "IMZA_", "URUN_", "SURE_",
         "SIRA_", "BICIM_"];

    /// <summary>Hata kutusundaki "ne oldu" metni.</summary>
    public static string ErrorMessage(string pgcompCode) => pgcompCode switch
    {
        "PGCOMP_DOWNLOAD" => "Bileşen indirilemedi. Bu iş için internet bağlantısı gerekir. Yeniden deneyin.",
        "PGCOMP_SIGNATURE" => "Bileşenin imzası ya da özeti tutmadı; kurulmadı. Yeniden deneyin; sürerse sorun bildirin.",
        "PGCOMP_SIGNATURE_EXPIRED" => "Bileşenin imza süresi dolmuş; yayıncı yeniden imzalayınca kurulabilir, daha sonra tekrar deneyin.",
        "PGCOMP_DISK" => "Diskte yeterli yer yok. Yer açıp yeniden deneyin.",
        "PGCOMP_PATH" => "Windows kullanıcı klasörünüzün adı bileşenin çalışmasına uygun değil. Sorun bildirin; size yardımcı oluruz.",
        "PGCOMP_INIT" => "Veritabanı hazırlanamadı. Yeniden deneyin; sürerse sorun bildirin.",
        "PGCOMP_START" => "Veritabanı başlatılamadı. Antivirüs programı çalışmasını engellemiş olabilir. Yeniden deneyin; sürerse sorun bildirin.",
        "PGCOMP_MIGRATE_VERIFY" => "Veriler taşınamadı; taşınan veri doğrulamadan geçmedi. Eski verileriniz olduğu gibi duruyor. Yeniden deneyin.",
        "PGCOMP_MIGRATE" => "Veriler taşınamadı; eski verileriniz olduğu gibi duruyor. Yeniden deneyin.",
        "PGCOMP_PUSULA_OLD" => "Bu bileşen Pusula'nın daha yeni bir sürümünü ister. Önce Ayarlar › Güncelleme'den Pusula'yı güncelleyin.",
        "PGCOMP_IO" => "Dosyalar yazılamadı. Klasörün korumalı ya da dolu olmadığını denetleyip yeniden deneyin.",
        _ => "Bileşen kurulamadı. Yeniden deneyin; sürerse sorun bildirin."
    };

    /// <summary>Bileşen penceresindeki kurulu sürüm satırı: sürüm + kabaca boyut.</summary>
    public static string InstalledText(string version, long unpackedBytes)
        => "PostgreSQL " + version + " · " + Math.Max(1L, (unpackedBytes + 512 * 1024) / (1024 * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB";

    /// <summary>Güncelleme başarı iletisi (<see cref="InstalledText"/> ile).</summary>
    public static string Updated(string version) => "Veritabanı bileşeni " + version + " sürümüne güncellendi.";
}

/// <summary>Kurulum ilerleme olayının taşıdığı değer.</summary>
public readonly record struct ComponentSetupProgress(ComponentSetupStage Stage, double Fraction = 0, int Done = 0, int Total = 0);

/// <summary>Kurulumun başarı/hata sonucu. İptal (<see cref="Cancelled"/>) hata sayılmaz.</summary>
public sealed record ComponentSetupResult(bool Ok, string Code, ICertificateRegister? Register = null, int MovedRecords = 0)
{
    /// <summary>
    /// This is an exact ordinal comparison. ErrorCode has no case for this code and would map it to
    /// PGCOMP_UNKNOWN, so test this property before mapping a failed result's code.
    /// </summary>
    public bool Cancelled => Code == "COMPONENT_CANCELLED";
}
