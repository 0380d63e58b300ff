/*
 * Provides the update feature's Turkish user-facing texts as constants and side-effect-free
 * functions. Consent screens pick a notice version, its version line, the re-consent prompt and
 * the full privacy notice through the ...For(bool apps) selectors, and ConsentCovers decides
 * whether a stored answer still applies. Error codes go to three mappers: ErrorType returns a
 * category token from stage and code, ErrorText returns an optional stage-specific message, and
 * Error returns a message for every code. The apps notice is rebuilt on each read from the
 * paragraphs of the base notice, and both notices read the active app identity each time through
 * ActiveReleasesPage.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>Güncelleme yüzeyinin UI'dan ayrı, testlenebilir Türkçe metinleri.</summary>
public static class UpdateTexts
{
    public const string ReleasesPage = "bravivo.tr/indir/pusula";
    /// <summary>
    /// Prompt used when the update source changed, so an earlier answer given for the old source
    /// must be asked for again once.
    /// </summary>
    public const string ConsentSourceChanged =
        "Güncellemeler artık GitHub yerine BraviVo'in kendi sitesinden (bravivo.tr) geliyor. "
        + "Önceki cevabınız GitHub içindi; bağlanılan yer değiştiği için bir kez yeniden soruyoruz.";
    /// <summary>
    /// Prompt used when the base notice text changed. It repeats the version line literally, so it
    /// must be kept in step with NoticeVersionLine.
    /// </summary>
    public const string ConsentNoticeChanged =
        "Güncelleme denetiminin aydınlatma metni değişti (Sürüm 1.2 · 28.10.2026): "
        + "veritabanı bileşeninin sürüm bilgisi de aynı yerden indirilebilir. "
        + "Önceki cevabınız eski metin içindi; bu yüzden bir kez yeniden soruyoruz.";
    /// <summary>
    /// Shared by ErrorText and Error, so both give the same message when the state file cannot be
    /// opened.
    /// </summary>
    public const string StateBusy =
        "Güncelleme imza durumu dosyası şu an açılamadı; daha sonra tekrar deneyin.";
    /// <summary>
    /// Shared by ErrorText (check stage only) and Error for the expired-certificate and
    /// expired-revocation-list codes.
    /// </summary>
    public const string ReleaseKeyExpired =
        "Sürüm bilgisinin imza süresi dolmuş; yayıncı yeniden imzalayınca güncelleme görünür, daha sonra tekrar deneyin.";
    /// <summary>
    /// Version a stored consent answer is compared against in ConsentCovers. The same number is
    /// written literally in NoticeVersionLine, ConsentNoticeChanged and the first paragraph of
    /// PrivacyNotice, so changing it means editing all of them.
    /// </summary>
    public const string NoticeVersion = "1.2";

    /// <summary>Bu paketten öncesinin (1.0) aydınlatma metninin sürümü.</summary>
    public const string LegacyNoticeVersion = "1.0";
    /// <summary>
    /// Must equal the first paragraph of PrivacyNotice. AppsPrivacyNotice replaces that paragraph
    /// with AppsNoticeVersionLine by index.
    /// </summary>
    public const string NoticeVersionLine = "Sürüm 1.2 · 28.10.2026";
    public const string TransferNote = "Bağlantı Cloudflare (ABD) altyapısından geçer; IP adresiniz ağ güvenliği kayıtlarında tutulabilir. Kart, kimlik, PIN ya da tarama bilgisi gönderilmez.";
    public const string InstallNow = "Şimdi güncelle";
    public const string Later = "Daha sonra";
    public const string CheckNow = "Güncellemeleri denetle";
    public const string PrivacyLabel = "Aydınlatma metni";
    public const string WhatsNewTitle = "Bu sürümde neler var";
    public const string WhatsNewClose = "Tamam";
    public const string PrivacyTitle = "Güncelleme denetimi · aydınlatma metni";
    /// <summary>
    /// User-facing description only; nothing here performs the steps it describes.
    /// </summary>
    public const string HowItWorks = "Pusula yeni sürümü yalnız bravivo.tr'deki imzalı sürüm bilgisinden öğrenir. “Şimdi güncelle” dediğinizde paketi aynı yerden indirir; paketin boyutu ve SHA-256 özeti imzalı sürüm bilgisiyle, içindeki her dosyanın özeti paketin kendi listesiyle doğrulanır. Doğrulanamazsa hiçbir şey değiştirilmez. Ardından Pusula kapanır, güncelleyici dosyaları değiştirir ve yeni sürümü açar. Önceki sürümün dosyaları bir yedek klasörde saklanır; yeni sürüm açılamazsa önceki sürüm geri konur. Geçmişiniz ve tercihleriniz bu bilgisayarda kalır, güncellemeden etkilenmez. Yönetici izni istenmez.";
    /// <summary>
    /// Newer notice that covers the base notice too. A stored "1.3" therefore satisfies
    /// ConsentCovers whether or not apps are involved.
    /// </summary>
    public const string AppsNoticeVersion = "1.3";
    public const string AppsNoticeVersionLine = "Sürüm 1.3 · 04.11.2026";
    public const string ConsentNoticeChangedApps =
        "Güncelleme denetiminin aydınlatma metni değişti (Sürüm 1.3 · 04.11.2026): "
        + "Python ile çalışan bir BraviVo uygulamasını kurarken Python bileşeni de aynı siteden "
        + "indirilebilir; bir BraviVo uygulaması kuruluyken uygulama listesi, Node bileşeniyle "
        + "çalışan bir uygulama kuruluyken Node bileşeninin sürüm bilgisi de günde bir kez okunur. "
        + "Önceki cevabınız eski metin içindi; bu yüzden bir kez yeniden soruyoruz.";

    public static string ActiveReleasesPage
        => AppIdentity.Active.DownloadFolder.Replace("https://", "", StringComparison.Ordinal).TrimEnd('/');

    /// <summary>
    /// The version string is inserted exactly as given, with no formatting or validation.
    /// </summary>
    public static string WhatsNewLead(string version)
        => $"Calvavia Pusula · Sürüm {version}";

    // Aydınlatma metni: ne yapılıyor, ne gidiyor, nerede biter, hangi hak var.
    public static string PrivacyNotice => "Sürüm 1.2 · 28.10.2026\n\nNe yapılır: Uygulama, yeni sürüm olup olmadığını öğrenmek için açılışta ve açık kaldıkça altı saatte bir BraviVo'in indirme sayfasından ("
        + ActiveReleasesPage + ") imzalı sürüm bilgisini indirir. Kurmayı onaylarsanız kurulum paketini de aynı yerden indirir. Veritabanı bileşeni kuruluysa, bileşenin yeni sürümü olup olmadığını öğrenmek için aynı yerden bileşenin imzalı sürüm bilgisini de indirir (Ayarlar › Gizlilik ve güvenlik › Veritabanı bileşeni › Güncellemeyi denetle; yalnız siz bastığınızda). Yeni sürüm varsa bileşen güncellenir; güncellemeden önce verilerinizin yedeği alınır.\n\nHangi veriler işlenir: Bu bağlantıda bilgisayarınızın IP adresi, bağlantı zamanı, istenen dosya ve uygulamanın adı ile sürümü (ör. “"
        + AppIdentity.Active.UserAgentProduct
        + "/1.4.0”) iletilir. Kart, sertifika, T.C. kimlik, PIN, tarama sonucu veya kullanım bilgisi gönderilmez; çerez kullanılmaz.\n\nKim işler, nereye aktarılır: Veri sorumlusu BraviVo'tir (bravivo.tr). Siteye gelen trafik, saldırılara karşı korunmak ve dosyaları hızlı sunmak için Cloudflare'in (ABD) dünya genelindeki sunucularından geçer; bu, verinin yurt dışına aktarılması demektir. Cloudflare ve BraviVo'in sunucusu ağ güvenliği için bu bağlantıların teknik kaydını (IP adresi dahil) tutabilir; kayıtlar amacın gerektirdiği ve mevzuatın öngördüğü süre kadar saklanır.\n\nDayanak ve seçim: Otomatik denetim yalnız açık izninizle çalışır. İzninizi Ayarlar › Güncelleme'den istediğiniz an geri alabilirsiniz. “Güncellemeleri denetle” yalnız siz bastığınızda bağlanır.\n\nHaklarınız: KVKK md. 11 kapsamındaki haklarınız ve başvuru yolları bravivo.tr/kvkk-aydinlatma.html sayfasındadır; bravivo@bravivo.tr adresine yazabilirsiniz.";

    /// <summary>
    /// Each of these three selectors picks the apps variant when apps is true, so a caller passes
    /// the same flag to all of them to get a matching set.
    /// </summary>
    public static string NoticeVersionFor(bool apps) => apps ? AppsNoticeVersion : NoticeVersion;
    public static string NoticeVersionLineFor(bool apps) => apps ? AppsNoticeVersionLine : NoticeVersionLine;
    public static string ConsentNoticeChangedFor(bool apps) => apps ? ConsentNoticeChangedApps : ConsentNoticeChanged;
    /// <summary>
    /// True when the stored notice version still covers what the user would now be shown. "1.3"
    /// covers both cases, "1.2" covers only apps == false, and "1.0", null or anything else covers
    /// neither. For example, notice "1.2" with apps true gives false, so the user is asked again
    /// with ConsentNoticeChangedFor(true).
    /// </summary>
    public static bool ConsentCovers(string notice, bool apps)
        => notice == AppsNoticeVersion || (!apps && notice == NoticeVersion);

    /// <summary>
    /// Both notices are computed properties, so each call builds a fresh string from the current
    /// identity.
    /// </summary>
    public static string PrivacyNoticeFor(bool apps) => apps ? AppsPrivacyNotice : PrivacyNotice;

    /// <summary>
    /// Built from PrivacyNotice rather than written in full, so the data, transfer and rights
    /// paragraphs stay identical in the two notices.
    /// </summary>
    public static string AppsPrivacyNotice
    {
        get
        {
            // Relies on PrivacyNotice having exactly six blank-line-separated paragraphs: version
            // line, what is done, data, recipients, basis and rights. An extra "\n\n" inside it
            // shifts the indices used below, and fewer than six parts throws
            // IndexOutOfRangeException.
            var parts = PrivacyNotice.Split("\n\n");
            // Order of the result: new version line, rewritten "what is done" paragraph, new apps
            // paragraph, original data and recipient paragraphs, the basis paragraph with an extra
            // sentence appended, then the original rights paragraph.
            return string.Join("\n\n",
                AppsNoticeVersionLine,
                "Ne yapılır: Calvavia Pusula, yeni sürüm olup olmadığını öğrenmek için açılışta ve açık kaldıkça altı saatte bir BraviVo'in indirme sayfasından ("
                    + ActiveReleasesPage + ") imzalı sürüm bilgisini indirir. Kurmayı onaylarsanız kurulum paketini de aynı yerden indirir. Veritabanı bileşeni kuruluysa, bileşenin yeni sürümü olup olmadığını öğrenmek için BraviVo'in sitesinden (bravivo.tr) bileşenin imzalı sürüm bilgisini de indirir (Ayarlar › Gizlilik ve güvenlik › Veritabanı bileşeni › Güncellemeleri denetle; yalnız siz bastığınızda). Yeni sürüm varsa bileşen güncellenir; güncellemeden önce verilerinizin yedeği alınır. Python ile çalışan bir BraviVo uygulamasını kurmayı onayladığınızda, bu uygulamanın gerektirdiği Python bileşenini de BraviVo'in sitesinden (bravivo.tr) indirir (yaklaşık 25 MB; imzası ve özeti denetlenir). Bu indirme, bileşen bu bilgisayarda yoksa yalnız bir kez yapılır; Python bileşeni için otomatik denetim yapılmaz.",
                "BraviVo uygulamaları kuruluysa: Calvavia Pusula'da en az bir BraviVo uygulaması kuruluysa Calvavia Pusula, açılışta ve günde bir kez BraviVo'in sitesinden (bravivo.tr) imzalı uygulama listesini okur. Bu listeyle kurulu uygulamaların yeni sürümleri öğrenilir: yeni izin istemeyen güncellemeler sorulmadan kurulur; BraviVo'in güvenlik ya da hata nedeniyle kapattığı bir uygulama sürümü bu bilgisayarda başlatılmaz. Node bileşeniyle çalışan bir uygulama (Çetele) kuruluysa Calvavia Pusula, açılışta ve günde bir kez Node bileşeninin imzalı sürüm bilgisini de okur; güvenlik güncellemesi varsa indirir, imzasını ve özetini denetler ve kurar. Kurulu uygulama yoksa bu günlük okumalar yapılmaz. Uygulamalar listesini açtığınızda da, kurabileceğiniz uygulamaları göstermek için aynı liste okunur; bu okumada da yalnız “Hangi veriler işlenir” paragrafındaki teknik bilgiler iletilir.",
                parts[2],
                parts[3],
                parts[4] + " Uygulama listesinin ve Node bileşeninin günlük denetimi bu izne bağlı değildir: kurduğunuz BraviVo uygulamalarının güvenli ve güncel çalışması için gereklidir (sözleşmenin ifası ve meşru menfaat; KVKK md. 5/2-c ve 5/2-f).",
                parts[5]);
        }
    }

    /// <summary>
    /// Arms are tried in order, so stage "check" always gives "denetim", even for a hash mismatch.
    /// Any other stage gives "dogrulama" for the listed verification codes or any UPDATE_PACKAGE_
    /// prefix, checked before "download". For example, stage "download" with UPDATE_HASH_MISMATCH
    /// gives "dogrulama", while stage "download" with UPDATE_HTTP_404 gives "indirme". A null code
    /// is guarded before StartsWith and ends in "kurulum" unless the stage matches earlier.
    /// </summary>
    public static string ErrorType(string stage, string code)
        => stage switch
        {
            "check" => "denetim",
            _ when code == "UPDATE_SIZE_MISMATCH" || code == "UPDATE_HASH_MISMATCH" || code == "UPDATE_STAGE_CHANGED"
                   || code == "UPDATE_PACKAGE_VERSION_MISMATCH" || (code is not null && code.StartsWith("UPDATE_PACKAGE_", StringComparison.Ordinal)) => "dogrulama",
            "download" => "indirme",
            _ => "kurulum",
        };

    /// <summary>
    /// Returns null (hidden by null!) when no stage-specific text applies, so callers must test for
    /// it. The `when` clauses apply to the whole `or` pattern before them. Expiry codes therefore
    /// give text only in the check stage, and the install codes only outside it. A null code is
    /// matched by the first arm before any StartsWith runs. In the check stage every unmatched code
    /// gets the generic "could not verify" text, while other stages get null. For example, stage
    /// "install" with UPDATE_HASH_MISMATCH gives null.
    /// </summary>
    public static string ErrorText(string stage, string code)
        => code switch
        {
            "UPDATE_NETWORK_FAILED" or "UPDATE_NETWORK_TIMEOUT" or "UPDATE_FAILED"
            or null => null!,

            "UPDATE_NOT_PUBLISHED" => CheckedEvent(code),
            _ when code.StartsWith("UPDATE_HTTP_", StringComparison.Ordinal) => null!,

            "UPDATE_STATE_BUSY" => StateBusy,
            "SERTIFIKA_DOLMUS" or "IPTAL_LISTESI_DOLMUS" when stage == "check" => ReleaseKeyExpired,
            "CATALOG_EXPIRED" or "SURE_DOLMUS" when stage == "check"
                => "Yayımlanan sürüm bilgisinin geçerlilik süresi dolmuş; yayıncı yeniden imzalayınca yeni sürüm görünür.",

            "UPDATE_INSTALL_NOT_PACKAGED" when stage != "check" => "Bu kopya bir sürüm paketinden çalışmıyor; yerinde güncellenemez. Yeni sürümü bravivo.tr/indir/pusula adresinden indirin.",
            "UPDATE_INSTALL_NOT_WRITABLE" when stage != "check" => "Uygulamanın klasörüne yazılamıyor (ör. Program Files). Yeni sürümü bravivo.tr/indir/pusula adresinden indirip yazabildiğiniz bir klasöre açın.",

            _ when stage == "check" => "Sürüm bilgisi doğrulanamadı; güvenlik için kullanılmadı. Yeniden deneyin; sürerse sorun bildirin.",

            _ => null!,
        };

    /// <summary>
    /// Always returns text: exact codes are matched first, then prefix families, then a fallback
    /// that shows UPDATE_FAILED for a null code. Exact arms sit above prefixes that would also
    /// match them, so SERTIFIKA_DOLMUS gets the expiry text, not the key-chain text. Likewise,
    /// CATALOG_EXPIRED gets the validity text, not the generic CATALOG_ text.
    /// UPDATE_PACKAGE_VERSION_MISMATCH has no exact arm and lands in the UPDATE_PACKAGE_ prefix
    /// arm.
    /// </summary>
    public static string Error(string code) => code switch
    {
        "UPDATE_NETWORK_FAILED" or "UPDATE_NETWORK_TIMEOUT" => "bravivo.tr'ye bağlanılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.",
        "SERTIFIKA_DOLMUS" or "IPTAL_LISTESI_DOLMUS" => ReleaseKeyExpired,
        "UPDATE_STATE_DAMAGED" => "Güncelleme imza durumu dosyası okunamadı; güvenlik için güncelleme denetlenmedi. Sorun bildirin.",
        "UPDATE_STATE_BUSY" => StateBusy,
        "CATALOG_EXPIRED" or "SURE_DOLMUS" => "Yayımlanan sürüm bilgisinin geçerlilik süresi dolmuş; yayıncı yeniden imzalayınca yeni sürüm görünür.",
        "UPDATE_NOT_PUBLISHED" => CheckedEvent(code),
        "CATALOG_EQUIVOCATION" or "CATALOG_REPLAY_REJECTED" or "SIRA_ESKI" => "Daha önce görülenden eski veya onunla çelişen bir sürüm bilgisi geldi; güvenlik için kullanılmadı.",
        "RELEASE_RSA_REJECTED" or "ANAHTAR_UYUSMUYOR" or "IMZA_BICIMI" or "BICIM_GECERSIZ"
        or "URUN_UYUSMUYOR" or "IPTAL_GECERSIZ" or "IPTAL_YETKISIZ" or "IMZA_YOK"
        or "ANAHTAR_BILINMIYOR" or "IMZA_GECERSIZ" or "ANAHTAR_IPTAL" or "SURE_GECERSIZ"
        or "SIRA_GECERSIZ" or "URUN_EKSIK" or "SURE_EKSIK" or "SIRA_EKSIK" or "ANAHTAR_KIMLIGI_EKSIK"
                => $"Güncelleme doğrulanamadı: sürüm bilgisinin imzası kabul edilmedi; güncelleme sunulmadı (kod: {code}).",
        "UPDATE_SIZE_MISMATCH" or "UPDATE_HASH_MISMATCH" => "İndirilen paket imzalı sürüm bilgisiyle eşleşmedi; kullanılmadı ve silindi.",
        "UPDATE_INSTALL_NOT_PACKAGED" => "Bu kopya bir sürüm paketinden çalışmıyor; yerinde güncellenemez. Yeni sürümü bravivo.tr/indir/pusula adresinden indirin.",
        "UPDATE_INSTALL_NOT_WRITABLE" => "Uygulamanın klasörüne yazılamıyor (ör. Program Files). Yeni sürümü bravivo.tr/indir/pusula adresinden indirip yazabildiğiniz bir klasöre açın.",
        _ when code is not null && (code.StartsWith("SERTIFIKA_", StringComparison.Ordinal) || code.StartsWith("IPTAL_LISTESI_", StringComparison.Ordinal) || code.StartsWith("YAYIN_TARIHI_", StringComparison.Ordinal))
                => $"Güncelleme doğrulanamadı: sürüm bilgisinin yayın anahtarı zinciri kabul edilmedi; güncelleme sunulmadı (kod: {code}).",
        _ when code is not null && (code.StartsWith("CATALOG_", StringComparison.Ordinal) || code == "RELEASE_MANIFEST_INVALID")
                => $"Sürüm bilgisinin imzası doğrulanamadı; güncelleme sunulmadı (kod: {code}).",
        "RELEASE_URL_NOT_PINNED" or "UPDATE_REDIRECT_INVALID"
                => $"İndirme adresi güvenlik kurallarına uymadı; indirme yapılmadı (kod: {code}).",
        _ when code is not null && code.StartsWith("DOWNLOAD_", StringComparison.Ordinal)
                => $"İndirme adresi güvenlik kurallarına uymadı; indirme yapılmadı (kod: {code}).",
        _ when code is not null && code.StartsWith("UPDATE_PACKAGE_", StringComparison.Ordinal)
                => $"Paketin içeriği doğrulanamadı; kurulum yapılmadı (kod: {code}).",
        _ when code is not null && code.StartsWith("UPDATE_HTTP_", StringComparison.Ordinal)
                => $"bravivo.tr beklenmeyen bir yanıt verdi (kod: {code}).",
        _ => $"Güncelleme tamamlanamadı (kod: {code ?? "UPDATE_FAILED"}).",
    };

    /// <summary>Denetim tamamlandı olayı, “henüz yayımlanmış sürüm yok” dürüstlüğüyle.</summary>
    public static string CheckedEvent(string code)
        => code == "UPDATE_NOT_PUBLISHED"
            ? "Güncelleme denetlendi: henüz yayımlanmış sürüm yok."
            : "Güncelleme denetlendi: 1.4.0 en son sürüm.";

    /// <summary>
    /// An unknown code shows the code itself, and Version is inserted in every branch.
    /// </summary>
    public static string OutcomeText(UpdateOutcome outcome) => outcome.Code switch
    {
        "UPDATE_APPLIED" => $"{outcome.Version} sürümüne güncellendi. Önceki sürüm yedek klasörde saklanıyor.",
        "UPDATE_ROLLED_BACK" => $"{outcome.Version} güncellemesi uygulanamadı; önceki sürüm geri kondu. Daha sonra yeniden deneyin.",
        _ => $"{outcome.Version} güncellemesi tamamlanamadı (kod: {outcome.Code}).",
    };

    /// <summary>
    /// The six-hour interval is also written out in both privacy notices, so a change here must be
    /// mirrored in that text.
    /// </summary>
    public static readonly TimeSpan PeriodicCheck = TimeSpan.FromHours(6);
}
