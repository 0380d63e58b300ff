/*
 * Holds the Turkish display strings for the settings screen and builds the two lists whose
 * contents vary at run time. The tab list and the license list each start from a fixed base and
 * gain extra entries when a flag is set, while other members are plain constants or small
 * formatters. TabsFor locates its insertion points by tab Id rather than by position, and
 * LicensesFor assumes the license notices pointer is the final base entry.
 */
using System.Linq;

namespace BraviVo.Presentation;

public static class SettingsTexts
{
    public const string Saved = "Kaydedildi.";

    // Sekmeler
    public const string TabGeneral = "Genel";
    public const string TabPrivacy = "Gizlilik ve güvenlik";
    public const string TabDiagnostics = "Tanılama";
    public const string TabUpdate = "Güncelleme";
    public const string TabAbout = "Hakkında";

    /// <summary>
    /// Base tab order when no optional tabs are shown. Each Id is the stable key that TabsFor
    /// matches against, so renaming "gizlilik" would silently stop the optional tabs from being
    /// inserted.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string Id, string Label)> Tabs =
    [
        ("genel", TabGeneral),
        ("gizlilik", TabPrivacy),
        ("tanilama", TabDiagnostics),
        ("guncelleme", TabUpdate),
        ("hakkinda", TabAbout),
    ];

    /// <summary>E-Defter Harmanı bağlıysa Gizlilik'ten sonra Eşitleme sekmesi eklenir.</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Id, string Label)> TabsFor(bool sync) =>
        TabsFor(sync, apps: false);

    /// <summary>Uygulamalar sekmesi de istenirse Eşitleme'den (yoksa Gizlilik'ten) hemen sonra eklenir.</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Id, string Label)> TabsFor(
        bool sync, bool apps)
    {
        // SelectMany turns each tab into a one-element array, or for the privacy tab a two-element
        // array with the sync tab after it, which splices the new tab in without index arithmetic.
        // The cast gives both branches of the conditional the same IEnumerable type. With sync
        // true the order is genel, gizlilik, esitleme, tanilama, guncelleme, hakkinda.
        var tabs = sync
            ? Tabs.SelectMany(t => t.Id == "gizlilik"
                ? new[] { t, (Id: "esitleme", Label: "Eşitleme") }
                : new[] { t })
            : (System.Collections.Generic.IEnumerable<(string Id, string Label)>)Tabs;
        // The apps tab anchors on the sync tab when it exists and on privacy otherwise, so it
        // always sits directly after whichever of those comes last. With sync false the result is
        // genel, gizlilik, uygulamalar, tanilama, …; with both flags set it is genel, gizlilik,
        // esitleme, uygulamalar, tanilama, ….
        if (apps)
        {
            tabs = tabs.SelectMany(t => t.Id == (sync ? "esitleme" : "gizlilik")
                ? new[] { t, (Id: "uygulamalar", Label: "Uygulamalar") }
                : new[] { t });
        }
        // Materializes the lazy SelectMany chain once, so callers get a fixed list rather than a
        // query that is re-evaluated on every enumeration. Each call builds a fresh list.
        return [.. tabs];
    }

    // Genel
    public const string ThemeTitle = "Görünüm";
    public const string ThemeNote = "“Sistem”, Windows'un uygulama rengi ayarını izler; Windows'ta değiştirdiğinizde Pusula da değişir.";
    public const string StartupHeading = "Açılış";
    public const string DisplayHeading = "Görünüm ve kullanım";
    public const string ScanOnStartupTitle = "Açılışta bilgisayarı kontrol et";
    public const string ScanOnStartupNote = "Uygulama açılınca salt-okunur tarama kendiliğinden başlar; hiçbir şey kurulmaz veya değiştirilmez.";
    public const string TechnicalTitle = "Teknik ayrıntıları göster";
    public const string TechnicalNote = "e-İmza ve mühür sayfasının altında kurulum izleri, kart okuyucu ve sertifika sondası kodları görünür.";
    public const string DemoTrayTitle = "Saatin yanında çalışma ve Windows açılışı";
    public const string DemoTrayNote = "Demo modunda yoktur; demo penceresi kapatılınca kapanır.";

    // Gizlilik
    public const string SecurityTitle = "Güvenlik";
    public const string PinTitle = "PIN ve özel anahtar";
    public const string PinNote = "Toplanmaz, saklanmaz veya destek paketine eklenmez.";
    public const string UnattendedTitle = "Onaysız kurulum";
    public const string UnattendedNote = "Hiçbir program onayınız olmadan kurulmaz; her kurulum önce kendi onay penceresini açar.";
    public const string LocalDataTitle = "Yerel veriler";
    public const string ClearHistoryLabel = "Geçmişi temizle";
    public const string ClearHistoryTitle = "Geçmiş silinsin mi?";
    public const string ClearDemoHistoryTitle = "Demo geçmişi silinsin mi?";
    public const string ClearDemoHistoryMessage = "Bu demo oturumundaki olaylar silinir.";
    public const string ClearHistoryConfirm = "Hepsini sil";
    public const string HistoryCleared = "Geçmiş silindi.";
    /// <summary>
    /// The day count is interpolated as given, with no check for zero or negative values.
    /// </summary>
    public static string LocalDataNote(int days) => $"Son {days} günün kontrol, kurulum ve yönlendirme olaylarını siler.";
    public static string ClearHistoryMessage(int days) =>
        $"Son {days} günün kontrol, kurulum ve yönlendirme olayları bu bilgisayardan silinir. Bu işlem geri alınamaz.";
    public const string DataFolderTitle = "Verilerin yeri";
    /// <summary>
    /// Kept as literal text: the environment variable is not expanded anywhere in this class, and
    /// the doubled backslashes are C# escapes for single ones.
    /// </summary>
    public const string DataFolderFallback = "%LOCALAPPDATA%\\BraviVo\\Pusula";
    public const string DataFolderOpen = "Klasörü aç";
    public const string DataFolderNote = "Geçmiş, tercihler, tanılama kaydı ve sorun bildirimleri yalnız bu klasördedir; klasör OneDrive'la eşitlenmez. Verileriniz bu Windows hesabıyla korunur; bilgisayarı başkasıyla paylaşıyorsanız ayrı Windows hesabı açın.";
    /// <summary>
    /// String concatenation treats a null path as empty, so the message still forms, just without a
    /// folder.
    /// </summary>
    public static string DataFolderFailed(string path) => "Klasör açılamadı. Klasör: " + path + " (Kod: DATA_FOLDER_OPEN_FAILED)";
    public const string NoticesTitle = "Aydınlatma metinleri";
    public const string NoticesNote = "Güncelleme denetiminin ve sorun bildiriminin hangi veriyi nasıl işlediği.";
    public const string UpdateNoticeLink = "Güncelleme denetimi";
    public const string ReportNoticeLink = "Sorun bildirimi";
    public const string DiagnosticLogTitle = "Tanılama kaydı";
    public const string SupportPackageTitle = "Destek paketi";
    public const string SupportPackageNote = "Teknik kodları ve kontrol durumlarını önizleyip seçtiğiniz yere kaydeder; hiçbir yere gönderilmez.";
    public const string SupportPackageLabel = "Destek paketi içeriğini incele";

    // Güncelleme / Hakkında
    public const string UpdateHeading = "Calvavia Pusula güncellemesi";
    public const string AutoCheckTitle = "Yeni sürümleri otomatik denetle";
    public const string DemoUpdateNote = "Demo modunda hiçbir bağlantı kurulmaz.";
    public const string NoUpdaterNote = "Bu kopya kendi güncellemesini denetlemiyor.";
    public const string NewVersionHeading = "Yeni sürüm";
    public const string AccountTitle = "Hesap gerektirmez";
    public const string AccountNote = "Hesap, kullanıcı adı veya avatar yoktur; takılı kartın sahibi yalnız ekranda adıyla karşılanır.";
    public const string Disclaimer = "Yerel hazırlık uygulaması · Kamu kurumlarının resmî uygulaması değildir.";
    public const string LicenseTitle = "Lisans";
    public const string LicenseNote = "Pusula'nın kullandığı üçüncü taraf bileşenlerin lisansları aşağıdadır.";
    public const string LicensesTitle = "Üçüncü taraf lisansları";
    /// <summary>
    /// LicensesFor treats the final entry, the pointer to the notices file, as a footer, so it must
    /// stay last. With apps set, the first four entries are kept, the three app lines are appended,
    /// and the footer follows, giving eight entries. Without apps, this same list instance is
    /// returned.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Licenses =
    [
        "Yazı tipleri: Plus Jakarta Sans, DM Serif Display ve JetBrains Mono · SIL Open Font License 1.1.",
        "Veritabanı: PostgreSQL (PostgreSQL Lisansı) ve Npgsql (PostgreSQL Lisansı); 1.0.0'dan kalan eski veriyi okumak için Microsoft.Data.Sqlite (MIT) ve SQLitePCLRaw (Apache 2.0).",
        "Güncelleme imzası doğrulaması: BouncyCastle.Cryptography (MIT).",
        "Fatura şablonları önizlemesi: Microsoft.Web.WebView2 (BSD 3-Clause).",
        "Ayrıntılar kurulum klasöründeki belgeler\\THIRD_PARTY_NOTICES.md dosyasındadır.",
    ];

    // Uygulamalar varken son satırdan önce eklenen lisans satırları.
    public static System.Collections.Generic.IReadOnlyList<string> LicensesFor(bool apps) =>
        !apps ? Licenses
        : [.. Licenses.Take(Licenses.Count - 1), PythonLicenseLine, NodeLicenseLine, CeteleLicenseLine, Licenses[^1]];
    /// <summary>
    /// LicensesFor inserts these three lines in the order Python, Node, Çetele, just before the
    /// notices pointer.
    /// </summary>
    public const string PythonLicenseLine =
        "Uygulamalar için Python bileşeni: Python 3.13 (Python Software Foundation Lisansı, sürüm 2); fastapi (MIT), starlette (BSD 3-Clause), uvicorn (BSD 3-Clause), sqlalchemy (MIT), psycopg (LGPL 3.0; kaynak kodu: github.com/psycopg/psycopg), pydantic (MIT) ve bunların yardımcı kütüphaneleri. Python'un Windows derlemesiyle gelen Microsoft Visual C++ çalışma kitaplığı Microsoft'un yeniden dağıtım koşullarıyla; OpenSSL, libffi, bzip2, SQLite, libpq ve Python lisans dosyasında sayılan öteki bileşenler kendi lisanslarıyla gelir.";
    public const string NodeLicenseLine =
        "Çetele için Node bileşeni: Node.js (MIT; içindeki bileşenlerin lisansları Node'un lisans dosyasındadır) ve içindeki SQLite (telif hakkı sahiplerince kamuya açık bırakılmıştır, “public domain”).";
    public const string CeteleLicenseLine =
        "Çetele: SheetJS xlsx (Apache 2.0), qrcode-generator (MIT) ve yazı tipleri (SIL Open Font License 1.1).";
    public const string SupportTitle = "BraviVo destek";

    /// <summary>
    /// The discard arm covers System and any other value, including ones not declared in the enum,
    /// so every unlisted theme is labelled "Sistem" and the method never throws.
    /// </summary>
    public static string ThemeLabel(ViewModels.AppTheme theme) => theme switch
    {
        ViewModels.AppTheme.Light => "Açık",
        ViewModels.AppTheme.Dark => "Koyu",
        _ => "Sistem",
    };
}
