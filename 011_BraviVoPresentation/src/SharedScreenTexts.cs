namespace BraviVo.Presentation;

using System.Globalization;

/// <summary>
/// İki kabuğun (masaüstü ve web) paylaştığı ekranların tek Türkçe metinler dizisi. Ayarlar
/// gövdesi, Güncelleme ve Hakkında ile Destek kartı bu metinleri aynen gösterir.
///
/// İki kabuğa giden düz anahtar/metin dizisi <see cref="KitCopy"/> ile aşağıdaki sabitlerden,
/// rozetlerden, durumlardan, hatalardan ve yardım öğelerinden üretilir. Metni değiştirirken
/// anahtarı koru.
/// </summary>
public static class SharedScreenTexts
{
    /// <summary>Ayarlar başlığı.</summary>
    public const string SettingsTitle = "Ayarlar";
    /// <summary>Ayarlar alt çizgisi — değişiklikler anında kaydolur.</summary>
    public const string SettingsSubtitleAtOnce = "Değişiklikler anında kaydolur";
    /// <summary>Ayarlar alt çizgisi — bölüm altındaki Kaydet ile kaydedilir.</summary>
    public const string SettingsSubtitleSave = "Değişiklikleri her bölümün altındaki “Kaydet” ile kaydedin";
    /// <summary>Kaydetme başarılı olduğunda gösterilen metin.</summary>
    public const string Saved = "Kaydedildi.";
    /// <summary>"Ayrıntılar" aç/kapat düğmesi.</summary>
    public const string Details = "Ayrıntılar";
    /// <summary>Kaydet başarısız düştüğünde alt çizgide görünen metin.</summary>
    public const string SaveFailed = "Kaydedilemedi. Tekrar deneyin.";
    /// <summary>Önceki sürüme dönüş kartı açıklaması.</summary>
    public const string PreviousNote = "Yeni sürümde bir sorun görürseniz son iki sürümden birine "
        + "dönebilirsiniz. Veritabanı o sürüme geçmeden hemen önce alınan yedeğe döner.";

    /// <summary>Güncelleme kartı başlığı — sürüm.</summary>
    public const string CardVersion = "Sürüm";
    /// <summary>Güncelleme kartı başlığı — tercihler.</summary>
    public const string CardPreferences = "Güncelleme tercihleri";
    /// <summary>Güncelleme kartı başlığı — önceki sürüme dön.</summary>
    public const string CardPrevious = "Önceki sürüme dön";

    /// <summary>Denetim düğmesi.</summary>
    public const string Check = "Güncellemeleri denetle";
    /// <summary>Denetim sürerken düğme metni.</summary>
    public const string CheckingButton = "Denetleniyor…";

    /// <summary>Alanlar — kurulu sürüm.</summary>
    public const string InstalledVersion = "Kurulu sürüm";
    /// <summary>Alanlar — son denetim.</summary>
    public const string LastCheck = "Son denetim";
    /// <summary>Alanlar — henüz denetlenmedi.</summary>
    public const string NeverChecked = "Henüz denetlenmedi";
    /// <summary>Alanlar — sonraki denetim.</summary>
    public const string NextCheck = "Sonraki denetim";
    /// <summary>Alanlar — güncelleme yardımcısı.</summary>
    public const string Helper = "Güncelleme yardımcısı";
    /// <summary>Alanlar — yardımcı canlı.</summary>
    public const string HelperAlive = "Çalışıyor";
    /// <summary>Alanlar — yardımcı yanıt vermiyor.</summary>
    public const string HelperDown = "Yanıt vermiyor";

    /// <summary>Ana düğme — yeni sürümü şimdi kur.</summary>
    public const string InstallNow = "Şimdi güncelle";
    /// <summary>Ana düğme — masaüstünde kapanışta kur.</summary>
    public const string InstallOnQuit = "Kapanışta kur";
    /// <summary>İkincil — daha sonra hatırlat.</summary>
    public const string Later = "Daha sonra";
    /// <summary>İkincil — vazgeç.</summary>
    public const string Cancel = "Vazgeç";
    /// <summary>Ana düğme — yeniden başlat ve kur.</summary>
    public const string RestartAndInstall = "Yeniden başlat ve kur";
    /// <summary>Ana düğme — web kurulumu.</summary>
    public const string InstallNowShort = "Şimdi kur";
    /// <summary>Ana düğme — hatadan sonra tekrarla.</summary>
    public const string Retry = "Tekrar dene";
    /// <summary>İkincil — sorun bildir.</summary>
    public const string Report = "Sorun bildir";
    /// <summary>İkincil — tümünü göster.</summary>
    public const string ShowAll = "Tümünü göster";
    /// <summary>İkincil — önceki sürüme dön.</summary>
    public const string Previous = "Önceki sürüme dön";
    /// <summary>İzin iletişimi — onay.</summary>
    public const string ConsentYes = "Evet, denetle";
    /// <summary>İzin iletişimi — ret.</summary>
    public const string ConsentNo = "Hayır";
    /// <summary>Aydınlatma metni bağlantısı.</summary>
    public const string Notice = "Aydınlatma metni";

    /// <summary>Yenilikler başlığı.</summary>
    public const string WhatsNewHeading = "Yenilikler";
    /// <summary>Sürüm satırı örüntüsü — {surum} sürüm numarası, {tarih} tarih.</summary>
    public const string VersionHeadingPattern = "Sürüm {surum} · {tarih}";

    /// <summary>Tercihler — masaüstünde otomatik denetim.</summary>
    public const string AutoCheckDesktop = "Güncellemeleri kendiliğinden denetle";
    /// <summary>Tercihler — masaüstü denetim açıklaması.</summary>
    public const string AutoCheckDesktopNote = "Açılışta ve program açık kaldıkça 6 saatte bir "
        + "denetler. Yeni sürüm yalnız siz istediğinizde indirilir ve kurulur.";
    /// <summary>Tercihler — gece kur anahtarı.</summary>
    public const string NightInstall = "Gece kur";
    /// <summary>Tercihler — gece kur açıklaması.</summary>
    public const string NightInstallNote = "Yeni sürümü her gece 03.00'te, 02.00'deki gece yedeğinden "
        + "sonra kurar. Son 10 dakikada işlem yapan biri varsa kurulum bir saat ertelenir.";
    /// <summary>Tercihler — web denetim açıklaması.</summary>
    public const string WebCheckNote = "Sunucu yeni sürümü açılışta ve 6 saatte bir kendiliğinden denetler.";

    /// <summary>Önceki sürüme dön — satır.</summary>
    public const string PreviousRow = "Güncelleme öncesi yedek: {tarih}";
    /// <summary>Önceki sürüme dön — iletişim başlığı.</summary>
    public const string PreviousConfirmTitle = "Sürüm {surum}'e dönülsün mü?";
    /// <summary>Önceki sürüme dön — iletişim açıklaması.</summary>
    public const string PreviousConfirmText = "{tarih}'ten sonra girilen kayıtlar geri alınır. Dönmeden önce "
        + "bugünkü verinin tam yedeği alınır.";
    /// <summary>Önceki sürüme dön — iletişim onay düğmesi.</summary>
    public const string PreviousConfirmButton = "Sürüm {surum}'e dön";

    /// <summary>İletişim başlığı — kurulum onayı.</summary>
    public const string InstallConfirmTitlePattern = "{urun} {surum} kurulsun mu?";
    /// <summary>İletişim açıklaması — kurulum onayı.</summary>
    public const string InstallConfirmText = "Önce verilerinizin yedeği alınır, sonra program kapanıp yeni "
        + "sürümle açılır. Açık formlarınızı kaydedin.";
    /// <summary>İletişim onay düğmesi.</summary>
    public const string InstallConfirmButton = "Şimdi güncelle";
    /// <summary>İletişim açıklaması — web kurulumu.</summary>
    public const string InstallConfirmTextWeb = "Önce veritabanının ve dosyaların yedeği alınır, sonra yeni "
        + "sürüm kurulur. Kurulum sırasında herkes 15 saniyelik uyarı görür; bitince açık sayfalar "
        + "kendiliğinden yenilenir ve oturumlar sürer.";

    /// <summary>Hakkında — yenilikler.</summary>
    public const string AboutWhatsNew = "Yenilikler";
    /// <summary>Hakkında — bütün sürüm notları satırı.</summary>
    public const string AboutAllNotes = "Bütün sürüm notları";
    /// <summary>Hakkında — destek satırı.</summary>
    public const string AboutSupport = "BraviVo destek";
    /// <summary>Hakkında — gizlilik köprüsü.</summary>
    public const string AboutPrivacy = "Gizlilik";
    /// <summary>Hakkında — aydınlatma metni.</summary>
    public const string AboutNotice = "Aydınlatma metni";
    /// <summary>Hakkında — lisanslar satırı.</summary>
    public const string AboutLicenses = "Lisanslar";
    /// <summary>Hakkında — kullanım kılavuzu satırı.</summary>
    public const string AboutGuide = "Kullanım kılavuzu";
    /// <summary>Hakkında — sorun bildir.</summary>
    public const string AboutReport = "Sorun bildir";
    /// <summary>Hakkında — bilgileri kopyala düğmesi.</summary>
    public const string AboutCopy = "Bilgileri kopyala";
    /// <summary>Hakkında — kopyalama bildirimi.</summary>
    public const string AboutCopied = "Bilgiler panoya kopyalandı.";
    /// <summary>Hakkında — masaüstü platformu.</summary>
    public const string PlatformDesktop = "Masaüstü";
    /// <summary>Hakkında — web platformu.</summary>
    public const string PlatformWeb = "Web";

    /// <summary>Destek satırı — e-posta.</summary>
    public const string SupportEmailLabel = "E-posta";
    /// <summary>Destek satırı — telefon.</summary>
    public const string SupportPhoneLabel = "Telefon";
    /// <summary>Destek satırı — WhatsApp.</summary>
    public const string SupportWhatsAppLabel = "WhatsApp";
    /// <summary>Destek satırı — çalışma saatleri.</summary>
    public const string SupportHoursLabel = "Çalışma saatleri";

    /// <summary>Yardım alanının etiketi.</summary>
    public const string HelpLabel = "Yardım";

    /// <summary>Yardım alanındaki tek bir öğe; <see cref="When"/> öğenin ne zaman gösterileceğini
    /// anlatır.</summary>
    public sealed record HelpItem(string Id, string Name, string Icon, string When);

    /// <summary>Türkçe kültür; sayı biçimi Türkçe yazıyla (virgül) gider.</summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kimliği verilen yardım öğesi.</summary>
    public static HelpItem Help(string id) => HelpItems.Single(h => h.Id == id);

    /// <summary>Örüntüyü doldurur. <paramref name="values"/> — örüntüdeki {anahtar} yeri → ekleme.</summary>
    public static string Fill(string pattern, params (string Key, string Value)[] values)
    {
        // Pairs are applied in the order given, so an inserted value that itself contains a later
        // placeholder such as "{surum}" is replaced again by that later pair. With no pairs, the
        // pattern comes back unchanged.
        foreach (var (key, value) in values)
        {
            // Matching is ordinal and exact, so a key whose case differs from the placeholder
            // leaves it in place. Placeholders with no matching pair also stay in the text as
            // written, for example "{tarih}".
            pattern = pattern.Replace("{" + key + "}", value, StringComparison.Ordinal);
        }

        // The result can still hold unfilled "{...}" fields. The caller must pass every key the
        // chosen pattern uses.
        return pattern;
    }

    /// <summary>Bayt miktarını MB, KB ya da B olarak Türkçe biçimde yazar (ör. "95,7 MB").</summary>
    public static string Bytes(long bytes)
    {
        // The MB branch starts at exactly 1,048,576 bytes, so 1,048,576 gives "1,0 MB". One byte
        // less falls to the KB branch and rounds up to "1024 KB".
        if (bytes >= 1024L * 1024)
        {
            // The "0.0" format with the Turkish culture gives one decimal and a comma separator.
            // For example, 100,343,603 bytes is 95.69… MB, which is written as "95,7 MB".
            return (bytes / (1024.0 * 1024)).ToString("0.0", Turkish) + " MB";
        }
        // Values from 1,024 to 1,048,575 bytes land here.
        if (bytes >= 1024L)
        {
            // Midpoints round away from zero, so 1,536 bytes (1.5 KB) gives "2 KB" instead of the
            // banker's-rounding "2 KB"/"1 KB" split. 1,024 bytes gives "1 KB".
            return Math.Round(bytes / 1024.0, MidpointRounding.AwayFromZero).ToString("0", Turkish) + " KB";
        }
        // Values below 1,024 are shown as whole bytes, for example "1023 B". Negative input is
        // clamped to "0 B" rather than printing a minus sign.
        return Math.Max(0, bytes).ToString("0", Turkish) + " B";
    }

    /// <summary>Sürüm satırı başlığı: "Sürüm 28.1 · 11 Nis" — tarih yoksa yalnız "Sürüm 28.1".</summary>
    public static string VersionHeading(string version, string date)
    {
        // A null or empty date drops the " · {tarih}" part entirely instead of leaving a dangling
        // separator. The version is not checked, so an empty version gives "Sürüm " with a
        // trailing space.
        return string.IsNullOrEmpty(date)
            ? "Sürüm " + version
            : Fill(VersionHeadingPattern, ("surum", version), ("tarih", date));
    }

    /// <summary>Kurulum onayı başlığı — "{urun} {surum} kurulsun mu?".</summary>
    public static string InstallConfirmTitle(string product, string version)
    {
        // The product goes in first, so a product name containing "{surum}" would also be replaced
        // by the version.
        return Fill(InstallConfirmTitlePattern, ("urun", product), ("surum", version));
    }

    /// <summary>Durum rozetleri — durum adı anahtar.</summary>
    public static readonly IReadOnlyDictionary<string, string> Badges = new Dictionary<string, string>(
        StringComparer.Ordinal)
    {
        ["guncel"] = "Güncel",
        ["denetleniyor"] = "Denetleniyor",
        ["yeni"] = "Yeni sürüm var",
        ["indiriliyor"] = "İndiriliyor",
        ["hazir"] = "Kurulmaya hazır",
        ["kuruluyor"] = "Kuruluyor",
        ["kapanista"] = "Kapanışta kurulacak",
        ["ertelendi"] = "Ertelendi",
        ["geri_alindi"] = "Geri alındı",
        ["hata"] = "Sorun var",
        ["kapali"] = "Denetim kapalı",
        ["izin"] = "İzin bekliyor",
    };

    /// <summary>Bir durumun türü, başlığı ve metni. <c>TextWeb</c> yalnız web kabuğunda,
    /// <c>TextDesktop</c> yalnız masaüstü kabuğunda gösterilen metindir.</summary>
    public sealed record StateText(string Kind, string Title, string? Text = null,
        string? TextWeb = null, string? TextDesktop = null);

    /// <summary>Durum metinleri. Ekleme alanları {urun}/{surum}/{tarih}, {yuzde}/{inen}/{toplam} ve
    /// benzerleri çağıran tarafından <see cref="Fill"/> ile doldurulur.</summary>
    public static readonly IReadOnlyDictionary<string, StateText> States = new Dictionary<string, StateText>(
        StringComparer.Ordinal)
    {
        ["guncel"] = new("basari", "En güncel sürümü kullanıyorsunuz."),
        ["denetleniyor"] = new("bilgi", "Güncellemeler denetleniyor…"),
        ["yeni"] = new("bilgi", "Yeni sürüm hazır: {urun} {surum}", "Yayın tarihi {tarih}. Güncelleme yalnız siz "
            + "isterseniz kurulur; önce yedek alınır, verileriniz korunur."),
        ["indiriliyor"] = new("bilgi", "{urun} {surum} indiriliyor", "{yuzde} · {inen} / {toplam}"),
        ["hazir"] = new("bilgi", "{urun} {surum} kurulmaya hazır", "Program kapanıp yeniden açılacak; kurulumdan "
            + "önce yedek alınır."),
        ["kuruluyor"] = new("bilgi", "Güncelleme kuruluyor…", TextWeb: "Kurulum bitince sayfa kendiliğinden "
            + "yenilenir; oturumunuz sürer.", TextDesktop: "Program birazdan yeniden açılacak."),
        ["kapanista"] = new("bilgi", "{urun} {surum} program kapanınca kurulacak"),
        ["ertelendi"] = new("uyari", "Gece kurulumu ertelendi", "{neden} Yeni deneme: {zaman}."),
        ["geri_alindi"] = new("hata", "Güncelleme geri alındı: {surum} açılmadı.", "Önceki sürüm ve kurulum öncesi "
            + "yedek geri geldi."),
        ["hata"] = new("hata", "{baslik}", "{metin}"),
        ["kapali"] = new("uyari", "Güncelleme denetimi kapalı", "Yeni sürümleri görmek için aşağıdan açın ya da "
            + "“Güncellemeleri denetle”ye basın."),
        ["izin"] = new("bilgi", "Güncellemeler kendiliğinden denetlensin mi?", "{veri} Kurulum yalnız siz isterseniz olur."),
    };

    /// <summary>Hata kartları — başlık ve metin. Kodlar: "denetim", "indirme", "dogrulama",
    /// "yedek", "kurulum", "yardimci".</summary>
    public static readonly IReadOnlyDictionary<string, (string Title, string Text)> Errors
        = new Dictionary<string, (string Title, string Text)>(StringComparer.Ordinal)
    {
        ["denetim"] = ("Güncellemeler denetlenemedi", "bravivo.tr'ye ulaşılamadı. İnternet bağlantınızı "
            + "denetleyip tekrar deneyin."),
        ["indirme"] = ("Güncelleme indirilemedi", "Bağlantı kesildi ya da dosya eksik indi. Tekrar deneyin."),
        ["dogrulama"] = ("Güncelleme doğrulanamadı", "İndirilen paketin imzası ya da özeti tutmadı; paket "
            + "kurulmadı. Tekrar deneyin; sürerse sorun bildirin."),
        ["yedek"] = ("Kurulum öncesi yedek alınamadı", "Verileriniz korunsun diye güncelleme kurulmadı. Yedek "
            + "klasörünün yazılabilir olduğunu denetleyip tekrar deneyin."),
        ["kurulum"] = ("Güncelleme kurulamadı", "Program önceki sürümle çalışmaya devam ediyor. Tekrar deneyin; "
            + "sürerse sorun bildirin."),
        ["yardimci"] = ("Güncelleme yardımcısı yanıt vermiyor", "Kurulum yapılamaz. Ofis sunucusundaki "
            + "güncelleme yardımcısını yeniden başlatın (Kullanım kılavuzu › Güncelleme)."),
    };

    /// <summary>Yardım alanındaki öğeler — iki kabuk da aynı sırayı gösterir. Öğe kimlikleri:
    /// "kilavuz", "ilk-adimlar", "kisayollar", "video", "sorun", "destek".</summary>
    public static readonly IReadOnlyList<HelpItem> HelpItems =
    [
        new("kilavuz", "Kullanım kılavuzu", "kilavuz", "her zaman"),
        new("ilk-adimlar", "İlk adımlar", "sihirbaz", "kart gizlendiyse ve maddeler bitmediyse"),
        new("kisayollar", "Klavye kısayolları", "kod", "her zaman"),
        new("video", "Tanıtım videosu", "video", "ürünün videosu varsa"),
        new("sorun", "Sorun bildir", "uyari", "her zaman"),
        new("destek", "BraviVo destek", "destek", "her zaman"),
    ];

    /// <summary>İki kabuğa giden düz anahtar/metin dizisi; sabitlerden, rozetlerden, durumlardan,
    /// hatalardan ve yardım öğelerinden üretilir.</summary>
    public static IReadOnlyDictionary<string, string> KitCopy()
    {
        // A new dictionary is built on every call, so callers that change the result through a
        // cast do not affect other callers. The collection initializer uses the indexer, so a
        // repeated key here silently keeps the last value instead of throwing.
        var kit = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ayarlar.baslik"] = SettingsTitle,
            ["ayarlar.alt_aninda"] = SettingsSubtitleAtOnce,
            ["ayarlar.alt_kaydet"] = SettingsSubtitleSave,
            ["ayarlar.kaydedildi"] = Saved,
            ["ayarlar.ayrintilar"] = Details,
            ["ayarlar.kaydedilemedi"] = SaveFailed,

            ["guncelleme.kart_surum"] = CardVersion,
            ["guncelleme.kart_tercihler"] = CardPreferences,
            ["guncelleme.kart_onceki"] = CardPrevious,

            ["guncelleme.denetle"] = Check,
            ["guncelleme.denetleniyor_dugme"] = CheckingButton,

            ["guncelleme.kurulu_surum"] = InstalledVersion,
            ["guncelleme.son_denetim"] = LastCheck,
            ["guncelleme.hic_denetlenmedi"] = NeverChecked,
            ["guncelleme.sonraki_denetim"] = NextCheck,
            ["guncelleme.yardimci"] = Helper,
            ["guncelleme.yardimci_canli"] = HelperAlive,
            ["guncelleme.yardimci_yok"] = HelperDown,

            ["guncelleme.dugme.simdi"] = InstallNow,
            ["guncelleme.dugme.kapanista"] = InstallOnQuit,
            ["guncelleme.dugme.sonra"] = Later,
            ["guncelleme.dugme.vazgec"] = Cancel,
            ["guncelleme.dugme.yeniden_baslat"] = RestartAndInstall,
            ["guncelleme.dugme.simdi_kur"] = InstallNowShort,
            ["guncelleme.dugme.tekrar"] = Retry,
            ["guncelleme.dugme.sorun"] = Report,
            ["guncelleme.dugme.tumu"] = ShowAll,
            ["guncelleme.dugme.onceki"] = Previous,
            ["guncelleme.dugme.izin_evet"] = ConsentYes,
            ["guncelleme.dugme.izin_hayir"] = ConsentNo,
            ["guncelleme.dugme.aydinlatma"] = Notice,

            ["guncelleme.yenilikler_baslik"] = WhatsNewHeading,
            ["guncelleme.surum_basligi"] = VersionHeadingPattern,
            ["guncelleme.otomatik_masaustu"] = AutoCheckDesktop,
            ["guncelleme.otomatik_masaustu_aciklama"] = AutoCheckDesktopNote,
            ["guncelleme.gece_kur"] = NightInstall,
            ["guncelleme.gece_kur_aciklama"] = NightInstallNote,
            ["guncelleme.web_denetim_aciklama"] = WebCheckNote,

            ["guncelleme.onceki_aciklama"] = PreviousNote,
            ["guncelleme.onceki_satir"] = PreviousRow,
            ["guncelleme.onceki_onay_baslik"] = PreviousConfirmTitle,
            ["guncelleme.onceki_onay_aciklama"] = PreviousConfirmText,
            ["guncelleme.onceki_onay_dugme"] = PreviousConfirmButton,

            ["guncelleme.kurulum_onayi.baslik"] = InstallConfirmTitlePattern,
            ["guncelleme.kurulum_onayi.aciklama"] = InstallConfirmText,
            ["guncelleme.kurulum_onayi.dugme"] = InstallConfirmButton,
            ["guncelleme.kurulum_onayi.aciklama_web"] = InstallConfirmTextWeb,

            ["hakkinda.yenilikler"] = AboutWhatsNew,
            ["hakkinda.tum_notlar"] = AboutAllNotes,
            ["hakkinda.destek"] = AboutSupport,
            ["hakkinda.gizlilik"] = AboutPrivacy,
            ["hakkinda.aydinlatma"] = Notice,
            ["hakkinda.lisanslar"] = AboutLicenses,
            ["hakkinda.kilavuz"] = AboutGuide,
            ["hakkinda.sorun"] = Report,
            ["hakkinda.kopyala"] = AboutCopy,
            ["hakkinda.kopyalandi"] = AboutCopied,
            ["hakkinda.platform.masaustu"] = PlatformDesktop,
            ["hakkinda.platform.web"] = PlatformWeb,
            ["hakkinda.destek_satirlari.eposta"] = SupportEmailLabel,
            ["hakkinda.destek_satirlari.telefon"] = SupportPhoneLabel,
            ["hakkinda.destek_satirlari.whatsapp"] = SupportWhatsAppLabel,
            ["hakkinda.destek_satirlari.saat"] = SupportHoursLabel,

            ["yardim_alani.etiket"] = HelpLabel,
        };

        // Badge keys are prefixed with "guncelleme.rozet.", which keeps them apart from the fixed
        // keys above and from state keys that use the same names, such as "guncel" and "hata".
        foreach (var (key, text) in Badges)
        {
            kit["guncelleme.rozet." + key] = text;
        }
        // Every state always gets ".tur" and ".baslik". The three text keys are written only when
        // set, so a shell must treat a missing ".metin", ".metin_web" or ".metin_masaustu" key as
        // "no text". It must not expect an empty string.
        foreach (var (key, state) in States)
        {
            // Kind stays the raw value ("basari", "bilgi", "uyari", "hata"). The shells read it as
            // a style selector, not as display text.
            kit["guncelleme.durum." + key + ".tur"] = state.Kind;
            // Titles and texts go out with their placeholders still in them. Filling is left to
            // the shell, so placeholder names must stay the same across both shells.
            kit["guncelleme.durum." + key + ".baslik"] = state.Title;
            // For "kuruluyor" only the web and desktop variants are set, so no plain ".metin" key
            // is written for it.
            if (state.Text is { } text)
            {
                kit["guncelleme.durum." + key + ".metin"] = text;
            }
            if (state.TextWeb is { } textWeb)
            {
                kit["guncelleme.durum." + key + ".metin_web"] = textWeb;
            }
            if (state.TextDesktop is { } textDesktop)
            {
                kit["guncelleme.durum." + key + ".metin_masaustu"] = textDesktop;
            }
        }
        // Each error always yields both ".baslik" and ".metin". The tuple has no optional parts.
        foreach (var (key, (title, text)) in Errors)
        {
            kit["guncelleme.hatalar." + key + ".baslik"] = title;
            kit["guncelleme.hatalar." + key + ".metin"] = text;
        }
        // Help items are keyed by their position, so reordering HelpItems changes which index each
        // shell sees. Both shells rely on this order to show the same sequence.
        for (var i = 0; i < HelpItems.Count; i++)
        {
            // All four fields are written for every item, including "kosul". That field is the
            // plain Turkish condition text from When, not an expression the shells can run.
            kit[$"yardim_alani.ogeler[{i}].kimlik"] = HelpItems[i].Id;
            kit[$"yardim_alani.ogeler[{i}].ad"] = HelpItems[i].Name;
            kit[$"yardim_alani.ogeler[{i}].simge"] = HelpItems[i].Icon;
            kit[$"yardim_alani.ogeler[{i}].kosul"] = HelpItems[i].When;
        }

        // The key count varies with the optional state texts. It is the fixed keys plus the
        // badges, two to five per state, two per error and four per help item.
        return kit;
    }
}
