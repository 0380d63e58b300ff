/*
 * Supplies the Turkish user-facing text for the presentation layer: fixed labels as constants,
 * plus small pure functions that turn core scan results (PortalCheck codes, ids and facts,
 * PortalState values, HelperProfile descriptions, InsertedCertificate data) into sentences.
 * Nothing is mutated after type initialization; the only state is a set of read-only tables and a
 * cached culture. CheckDetail is the busiest path: it pulls facts by key and composes its text
 * with the date, label, hint and note helpers defined further down. Codes and ids not listed in a
 * switch fall through to a neutral default sentence, except NavigationLabel, which throws on an
 * unknown key.
 */
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

public static class Texts
{
    public const string ProductName = "Calvavia Pusula";
    /// <summary>
    /// Single source for the version string: WindowTitle and VersionLabel below are constant
    /// expressions folded from it at compile time, so changing it changes both.
    /// </summary>
    public const string AppVersion = "1.4.0";
    public const string ReleaseDate = "05.11.2026";
    /// <summary>
    /// Because every operand is const, this concatenation is evaluated by the compiler and can be
    /// used wherever a constant is required.
    /// </summary>
    public const string WindowTitle = ProductName + " " + AppVersion;
    public const string VersionLabel = "Sürüm " + AppVersion;
    public const string HomeTitle = "Ne yapmak istiyorsunuz?";
    public const string HealthContextNote = "Giriş için yerel hazırlık. Hasta, muayene veya reçete verisi okunmaz; işlemler resmî sağlık sistemlerinde kalır.";

    /// <summary>
    /// Key for the unfiltered job tab, kept apart from the keys in JobTabs; none of those keys
    /// equals it, so a tab key comparison can tell the two cases apart.
    /// </summary>
    public const string AllJobsTab = "all";
    public const string AllJobsLabel = "Tümü";
    public const string ScanRetry = "Tekrar dene";
    public const string ScanDetails = "Ayrıntılar";
    public const string ScanReport = "Sorun bildir";

    public const string CatalogStatus = "Katalog: yerel taslak · imzasız · kurulum kapalı";
    public const string InstallerCatalogStatus = "Katalog: incelenmiş resmî paketler · kurulum yalnız onayınızla";
    public const string OfficialLinkUnverified = "Resmî bağlantı doğrulanmalı";

    /// <summary>
    /// Demo-mode texts; DemoSuffix and DemoShortcut both carry the same " (Demo)" marker, written
    /// out separately in each.
    /// </summary>
    public const string DemoBanner = "Demo · Kayıtlar program kapanınca silinir · Gerçek kişi bilgisi girmeyin.";
    public const string DemoSuffix = " (Demo)";
    public const string DemoShortcut = ProductName + " (Demo)";
    public const string MainShortcut = ProductName;
    public const string LegacyShortcut = "BraviVo Asistan";
    public const string LegacyProductShortcut = "e-Dönüşüm Asistanı";
    public const string DemoScenarioLabel = "Durum:";

    /// <summary>
    /// Linear search over the nine Navigation entries; First throws InvalidOperationException when
    /// the key is absent, so callers must pass one of the keys listed in Navigation.
    /// </summary>
    public static string NavigationLabel(string key) => Navigation.First(n => n.Key == key).Label;

    /// <summary>
    /// showAll is tested first, so the kind only matters for the filtered view; every kind other
    /// than FinancialSeal, including an undetermined one, gets the e-signature wording.
    /// </summary>
    public static string JobFilterTitle(CertificateKind kind, bool showAll) => showAll
        ? "Tüm portallar gösteriliyor"
        : kind == CertificateKind.FinancialSeal
            ? "Mali mühürünüzle girebileceğiniz portallar"
            : "E-imzanızla girebileceğiniz portallar";

    /// <summary>
    /// Explains the portals that the current certificate kind cannot open, with count inserted as
    /// given (no singular/plural change): for a financial seal these are the portals needing a
    /// personal e-signature, for any other kind the ones needing a financial seal. showAll switches
    /// between "they are listed but will not open" and "they are hidden from the list".
    /// </summary>
    public static string JobFilterText(CertificateKind kind, int count, bool showAll)
    {
        // Example: kind FinancialSeal, count 3, showAll false gives the "3 portals requiring a
        // personal e-signature are not shown" sentence.
        if (kind == CertificateKind.FinancialSeal)
        {
            return showAll
                ? $"Kişisel e-imza isteyen {count} portal mali mühürle açılmaz; onlar için kişisel e-imzanızı takın."
                : $"Kişisel e-imza isteyen {count} portal mali mühürle açılmadığı için listede gösterilmiyor. Onlar için kişisel e-imzanızı takın.";
        }

        return showAll
            ? $"Mali mühür isteyen {count} portal e-imzayla açılmaz; onlar için mali mühürünüzü takın."
            : $"Mali mühür isteyen {count} portal e-imzayla açılmadığı için listede gösterilmiyor. Onlar için mali mühürünüzü takın.";
    }

    /// <summary>
    /// The label names the action the toggle would perform, so it is the opposite of the current
    /// state: while everything is shown it offers to go back to eligible portals only.
    /// </summary>
    public static string JobFilterToggle(bool showAll) => showAll ? "Yalnız uygun olanları göster" : "Tümünü göster";

    /// <summary>
    /// Exact, case-sensitive match on profile ids; the six KEP profile ids share one description,
    /// and any id not listed, including a new profile, gets the generic local-readiness text
    /// instead of an error.
    /// </summary>
    public static string PortalDescription(string profileId) => profileId switch
    {
        "kep-ptt" or "kep-tnb" or "kep-qnb" or "kep-edm" or "kep-turkkep" or "kep-kepkur" => "Kartlı e-imza ile giriş ve gönderim",
        "gib-efatura" => "e-İmza veya mali mühürle portal girişi",
        "gib-efatura-basvuru" => "e-Fatura elektronik başvurusu · mali mühürle onay",
        "gib-earsiv" => "e-Arşiv Fatura, e-SMM, e-MM · e-imzayla giriş",
        "gib-earsiv-interaktif" => "GİB kullanıcı kodu ve şifresiyle giriş",
        "gib-earsiv-basvuru" => "e-Arşiv elektronik başvurusu · mali mühürle onay",
        "gib-iptal" => "İptal / itiraz giriş hazırlığı",
        "gib-edefter-uygulama" => "e-Defter uygulamasına e-imzayla giriş",
        "gib-edefter" => "e-Defter entegrasyon başvurusu · e-imzayla onay",
        "health-hsys" => "Halk Sağlığı Yönetim Sistemi · Ortak Giriş Noktası",
        "health-mbys" => "Muayene Bilgi Yönetim Sistemi · Ortak Giriş Noktası",
        "health-uts" => "Ürün Takip Sistemi · ArkSigner ile e-imza girişi",
        "public-ekap" => "ArkSigner ve imza hazırlığı",
        "public-edevlet" => "Kişisel e-imza ile resmî giriş",
        "public-edevlet-kimlik" => "T.C. Kimlik Kartı ve PIN ile resmî giriş",
        "public-sgk-tgs" => "Sosyal Güvenlik Kurumu girişi · ArkSigner ile e-imza girişi",
        "public-mersis" => "Firma kuruluş ve değişiklik işlemleri · ArkSigner ile e-imza girişi",
        "public-tobb" => "TOBB ve oda hizmetleri · ArkSigner ile e-imza girişi",
        "public-kgk-sbg" => "Bağımsız denetim bildirimleri · ArkSigner ile e-imza girişi",
        "public-uyap-bilirkisi" => "Bilirkişi işlemleri · e-Devlet üzerinden e-imzayla giriş",
        "public-uets" => "Elektronik tebligat · PTT e-İmza Uygulaması (Java)",
        "public-uyap-vatandas" => "Kendi dava ve icra dosyalarınız · Adalet E-İmza ile giriş",
        "public-uyap-kurum" => "Firma dava ve icra dosyaları · Adalet E-İmza ile giriş",
        _ => "Yerel hazırlık kontrolü"
    };

    /// <summary>
    /// Check ids beginning with "helper:" are the same ids HelperHint keys on, so adding a helper
    /// check usually means adding it in both switches; unlisted ids fall back to a generic "local
    /// check" title.
    /// </summary>
    public static string CheckTitle(string checkId) => checkId switch
    {
        "pcsc-reader" => "Kart okuyucu",
        "card-presence" => "Kart varlığı",
        "id-card-presence" => "T.C. Kimlik Kartı",
        "signature-middleware" => "Ortak e-imza altyapısı",
        "certificate" => "Sertifika türü",
        "certificate-validity" => "Sertifika geçerliliği",
        "helper:edevlet-helper" => "e-Devlet Kapısı e-İmza Uygulaması",
        "helper:edevlet-idcard-helper" => "e-Devlet Kapısı Kimlik Kartı Uygulaması",
        "helper:arksigner" => "ArkSigner hazırlığı",
        "helper:gib-signing-helper" => "GİB E-İmza Aracı",
        "helper:kep-ptt-signer" => "PTT KEP Webmail E-İmza Uygulaması",
        "helper:uets-signer" => "PTT UETS E-İmza Uygulaması",
        "helper:adalet-eimza" => "Adalet E-İmza",
        "helper:kep-tnb-signer" => "TNB Teknoloji Elektronik İmza",
        "helper:kep-turkkep-client" => "TÜRKKEP Client",
        "helper:kep-qnb-signer" => "QNB eSolutions e-İmza Uygulaması",
        "helper:kep-etugra-signer" => "E-Tuğra Signer",
        "helper:kep-edm-signer" => "EDM-KEP İmza",
        _ => "Yerel kontrol",
    };

    /// <summary>
    /// Builds the detail line for one check from its Code, with Id and Facts supplying the variable
    /// parts. Facts values are inserted as text, and dates go through TurkishDate. Example: Code
    /// "CERT_VALIDITY_VERIFIED" with validUntil in yyyy-MM-dd form and daysLeft "12" produces the
    /// positive-check sentence, the date as dd.MM.yyyy, then " — 12 gün kaldı; yenilemeyi
    /// planlayın."; with daysLeft "45" or no daysLeft it simply ends with ".".
    /// </summary>
    public static string CheckDetail(PortalCheck check)
    {
        // A missing fact becomes "?" so the sentence still composes; TurkishDate passes "?"
        // through unchanged and ProviderLabel maps it to itself, so gaps show up as "?" in the
        // text rather than as exceptions.
        string Fact(string key) => check.Facts.TryGetValue(key, out var value) ? value : "?";

        // Arms are tried top to bottom. The guarded CARD_PRESENT arm must precede the plain one so
        // the identity-card check gets its own wording. The guarded discard arm sits below the
        // PROVIDER_PROFILE_UNVERIFIED and PROVIDER_NO_TOKEN arms, so those two keep their specific
        // text and only other MODULE_/WORKER_/PROVIDER_/CATALOG_ codes reach the generic
        // provider-failure sentence. MIDDLEWARE_FUNCTIONAL splits the provider fact on " · " and
        // relabels each part, e.g. "akis · etoken" becomes "AKİS · eToken"; the issuer loses
        // trailing dots so the sentence does not end with "..".
        return check.Code switch
        {
            "READERS_PRESENT" =>
                Fact("readerCount") + " okuyucu listelendi. Okuyucu bulunması e-imza varlığı anlamına gelmez.",
            "NO_READER" => "PC/SC kart okuyucu bulunamadı.",
            "PCSC_UNAVAILABLE" =>
                "Kart okuyucu hizmeti sorgulanamadı (" + Fact("pcscCode") + "). Cihaz takılı değilse bu normal olabilir.",
            "CARD_PRESENT" when check.Id == "id-card-presence" =>
                Fact("cardCount") + " okuyucuda kart algılandı. Kartın T.C. Kimlik Kartı olduğunu, PIN'i girdiğinizde resmî Kimlik Kartı Uygulaması doğrular.",
            "CARD_PRESENT" =>
                Fact("cardCount") + " okuyucuda kart algılandı. Kart türü bu adımda belirlenmez.",
            "NO_CARD" => "Okuyucularda kart algılanmadı.",
            "ID_CARD_NOT_PRESENT" => "Okuyucularda kart algılanmadı. T.C. Kimlik Kartınızı okuyucuya takın.",
            "ID_CARD_NOT_DETECTED" =>
                "Okuyucudaki tek kart e-imza kartı olarak okundu; T.C. Kimlik Kartınız takılı olmayabilir. Kimlik kartınızı takıp yeniden kontrol edin (kimlik kartınızda e-imza varsa resmî girişi yine açabilirsiniz).",
            "CARD_PRESENCE_UNKNOWN" => "Bazı okuyucular sorgulanamadı; kart varlığı doğrulanamadı.",
            "DEPENDS_ON_PREVIOUS" => "Önceki adım tamamlanmadan değerlendirilmez.",
            "MIDDLEWARE_HINT_ONLY" => "Kurulum izi: " + Fact("found") + ". Takılı kart ailesiyle eşleşmesi doğrulanmadı.",
            "MIDDLEWARE_NOT_OBSERVED" => "Kart ara yazılımı Registry yöntemiyle bulunamadı; taşınabilir kurulum olabilir.",
            "CARD_FAMILY_FROM_ATR" =>
                "Kart kimliğinden (ATR) " + CardFamilyLabel(Fact("family")) + " olduğu anlaşıldı; sürücüsü kurulu değil ya da kart okunamadı." +
                (check.Facts.ContainsKey("found") ? " Kurulum izi: " + Fact("found") + "." : ""),
            "CARD_FAMILY_UNKNOWN" => check.Facts.ContainsKey("found")
                ? "Kart ailesi belirlenemedi; gereken ara yazılım doğrulanmış sağlayıcı profili olmadan eşleştirilemez. Kurulum izi: " + Fact("found") + "."
                : "Kart ailesi belirlenemedi ve kart ara yazılımı Registry yöntemiyle bulunamadı.",
            "CERT_ADAPTER_NOT_IMPLEMENTED" =>
                "Sertifika sağlayıcı adaptörü bu taramada çalışmadı. Kişisel NES / mali mühür türü tahmin edilmedi.",
            "MIDDLEWARE_FUNCTIONAL" =>
                "Karta doğrulanmış sağlayıcı modülüyle erişildi (" + string.Join(" · ", Fact("provider").Split(" · ").Select(ProviderLabel)) +
                "). Bu, kurulum izi değil çalışma kanıtıdır.",
            "PROVIDER_PROFILE_UNVERIFIED" =>
                "Laboratuvarda doğrulanmış sağlayıcı profili yok; karttaki sertifika okunmadı, tür tahmin edilmedi.",
            "PROVIDER_NO_TOKEN" =>
                "Takılı kart, doğrulanmış sağlayıcı modüllerinin hiçbiriyle okunamadı; sertifika türü tahmin edilmedi.",
            "CERT_NOT_READABLE" =>
                "Karttaki public sertifika okunamadı. PIN istenmedi; resmî sağlayıcı aracıyla kontrol edin.",
            "CERT_KIND_VERIFIED" =>
                "Sertifika türü doğrulanmış politika eşlemesiyle belirlendi: " + KindLabel(Fact("kind")) + "." +
                (check.Facts.TryGetValue("issuer", out var issuer) ? " Sertifikayı veren: " + issuer.TrimEnd('.') + "." : ""),
            "CERT_KIND_DOCUMENTED" =>
                "Sağlayıcının resmî belgesine göre " + KindLabel(Fact("documentedKind")) +
                ". Bu sağlayıcının sertifikası henüz gerçek kartla doğrulanmadığı için onaylı sayılmadı.",
            "CERT_QC_INCOMPLETE" =>
                "Sertifika politikası kişisel NES gösteriyor, ancak nitelikli sertifika ibareleri (ETSI QcCompliance ve BTK NES ibaresi) birlikte yok. GİB'in doğrulayıcısı bu sertifikayı nitelikli saymaz; sertifika sağlayıcınıza danışın.",
            "FINANCIAL_SEAL_INCOMPLETE" =>
                "Sertifika mali mühür ilkesini ya da mali mühür anahtar kullanımını (EKU) taşıyor, ama ikisini birlikte taşımıyor. GİB'in doğrulayıcısı bu sertifikayı mali mühür saymaz; sertifika sağlayıcınıza danışın.",
            "CARD_TYPE_UNKNOWN" => "Sertifika türü doğrulanamadı; doğrulanmış politika eşlemesi yok, tahmin yapılmadı.",
            "CERT_POLICY_CONFLICT" => "Sertifika politika bilgileri çelişkili; tür belirlenmedi.",
            "CERT_POLICY_UNREADABLE" => "Sertifika politika alanı okunamadı; tür belirlenmedi.",
            "MULTIPLE_CERTIFICATES" => Fact("candidateCount") + " uygun sertifika bulundu; hangisinin kullanılacağını siz seçin.",
            "SELECTION_NOT_PRESENT" => "Seçtiğiniz sertifika artık görünmüyor; yeniden kontrol edin.",
            "STALE_CARD_EVIDENCE" => "Sertifika bilgisi güncel değil; yeniden kontrol edin.",
            "AMBIGUOUS_CARD_EVIDENCE" => "Sertifika kanıtı belirsiz; yeniden kontrol edin.",
            "FINANCIAL_SEAL_NOT_SUPPORTED" => "Takılı sertifika mali mühür; bu işlem kişisel e-imza gerektirir.",
            "ELECTRONIC_SEAL_NOT_SUPPORTED" =>
                "Takılı sertifika kurum elektronik mührü (e-mühür); bu işlem kişisel e-imza gerektirir.",
            "PERSONAL_NES_REQUIRED" => "Uygun kişisel e-imza sertifikası bulunamadı.",
            "QUALIFIED_CERT_REQUIRED" => "Bu işlem için uygun nitelikli sertifika (kişisel e-imza veya mali mühür) bulunamadı.",
            "E_SEAL_ACCEPTANCE_UNKNOWN" =>
                "Takılı sertifika kurum elektronik mührü (e-mühür). Bu işlemin e-mührü kabul ettiği resmî kaynakla doğrulanmadı; hazır sayılmadı.",
            "CERT_VALIDITY_VERIFIED" =>
                "Süre, zincir ve çevrim içi iptal kontrolü olumlu. Geçerlilik sonu: " + TurkishDate(Fact("validUntil")) + ExpiryNote(check),
            "CERT_EXPIRED" =>
                "Sertifikanın süresi dolmuş (geçerlilik sonu " + TurkishDate(Fact("validUntil")) + "). Yazılım kurulumu bunu çözmez.",
            "CERT_NOT_YET_VALID" =>
                "Sertifikanın geçerlilik dönemi başlamamış; bilgisayar saatini kontrol edin.",
            "CERT_TRUST_FAILED" =>
                Fact("trustCode") == "CERT_REVOKED"
                    ? "Sertifika iptal edilmiş olarak doğrulandı. Sağlayıcınıza başvurun; bu kontrol atlatılmaz."
                    : "Sertifika zinciri geçersiz (imza hatası veya açık güvensizlik). Sağlayıcınıza başvurun.",
            "CERT_TRUST_UNKNOWN" =>
                (Fact("trustCode") == "REVOCATION_UNKNOWN" || Fact("trustCode") == "REVOCATION_NOT_CHECKED")
                    ? "İptal kontrolü tamamlanamadı (ağ, OCSP veya CRL). Sertifika geçerli sayılmadı; bağlantıyı kontrol edip yeniden deneyin."
                    : Fact("trustCode") == "CHAIN_ROOT_UNTRUSTED"
                        ? "Zincir ne doğrulanmış ESHS köklerinden birine ne de Windows güven deposuna bağlanabildi. Kök sertifika otomatik eklenmez; sertifika geçerli sayılmadı."
                        : "Zincir Windows güven deposuyla doğrulanamadı. Kök sertifika otomatik eklenmez; sertifika geçerli sayılmadı.",
            _ when IsProviderFailure(check.Code) =>
                "Sağlayıcı modülü doğrulanamadı veya çalıştırılamadı (kod: " + check.Code + "). Sertifika okunmadı; hiçbir güvenlik kontrolü gevşetilmedi.",
            "HELPER_HINT_ONLY" or "INSTALL_HINT_ONLY" => "Kurulum izi: " + Fact("found") + ". Yayıncı ve çalışabilirlik doğrulanmadı.",
            "HELPER_RUNNING" =>
                "Çalışıyor: resmî program kendi klasöründe, yayıncı imzası doğrulandı ve yerel bağlantı noktası açık." + LicenseNote(check),
            "HELPER_SERVICE_LISTENING" =>
                "Çalışıyor: programın yerel bağlantı noktası dinleniyor. Pusula bu programı doğrulamaz ve başlatmaz; yalnız çalıştığını görür." + HelperHint(check.Id),
            "HELPER_SERVICE_NOT_RUNNING" =>
                "Çalışmıyor ya da kurulu değil: yerel bağlantı noktası dinlenmiyor. Pusula bu programı başlatmaz. Kurulu değilse bu sayfadan kurabilirsiniz; kuruluysa Başlat menüsünden açın, sonra yeniden kontrol edin." + HelperHint(check.Id),
            "HELPER_STARTABLE" =>
                "Hazır: kurulu ve yayıncı imzası doğrulandı. Resmî girişi açtığınızda otomatik başlatılır." + LicenseNote(check),
            "HELPER_NOT_RUNNING" =>
                "Kurulu ve yayıncı imzası doğrulandı, ancak çalışmıyor. “Yardımcıyı başlat ve resmî sayfayı aç” onayınızla başlatır; Windows yönetici onayı isteyebilir." + LicenseNote(check),
            "HELPER_LICENSE_FILE_EXPIRED" =>
                "Programın klasöründe süresi " + TurkishDate(Fact("fileEnd")) + " tarihinde dolmuş bir lisans dosyası var. Program bu dosyayı kendi lisansının yerine kullandığı için karta giriş ve imza yapamaz; çalışıyor görünmesi bunu değiştirmez." +
                (check.Facts.TryGetValue("ownEnd", out var ownEnd)
                    ? " Programın kendi lisansı " + TurkishDate(ownEnd) + " tarihine kadar geçerli; dosya klasörden çıkınca o kullanılır."
                    : " Programın kendi lisansı doğrulanamadı; dosyayı çıkardıktan sonra sorun sürerse sağlayıcının güncel sürümünü kurun."),
            "HELPER_LICENSE_FILE_NOT_YET_VALID" =>
                "Programın klasöründeki lisans dosyasının geçerliliği " + TurkishDate(Fact("fileStart")) + " tarihinde başlıyor. Bilgisayar saatini kontrol edin; saat doğruysa dosyayı klasörden çıkarın.",
            "HELPER_LICENSE_FILE_UNREADABLE" =>
                "Programın klasöründe okunamayan bir lisans dosyası var. Program bu dosyayı kendi lisansının yerine kullanır; imza atılamıyorsa sebebi bu olabilir.",
            "HELPER_LICENSE_EXPIRED" =>
                "Programın kendi lisansının süresi " + TurkishDate(Fact("ownEnd")) + " tarihinde dolmuş; karta giriş ve imza yapamaz. Sağlayıcının güncel sürümünü kurun.",
            "HELPER_LICENSE_NOT_YET_VALID" =>
                "Programın lisansının geçerliliği " + TurkishDate(Fact("ownStart")) + " tarihinde başlıyor; bilgisayar saatini kontrol edin.",
            "HELPER_LICENSE_NOT_FOUND" =>
                "Program kurulu ama lisansı yok: klasöründe lisans dosyası yok, programın kendi dosyası da lisans içermiyor. Bu hâliyle karta giriş ve imza yapamaz. Bilinen nedeni: eski bir kurulumun üzerine yapılan güncelleme lisansı taşıyan dosyayı yenilememiş. Programı kaldırıp yeniden kurmak düzeltir; Pusula bunu onayınızla yapar.",
            "HELPER_ON_DEMAND" =>
                "Hazır: Java ve resmî uygulama adresi doğrulandı. Resmî girişi açtığınızda Java uygulamayı indirip başlatır; Java kendi güvenlik onayını gösterebilir.",
            "HELPER_BRIDGE_READY" =>
                "Hazır: yardımcı kurulu ve Chrome'a kayıtlı, Chrome eklentisi ve Java bulundu. Resmî sayfa Chrome'da açılır; imza sırasında yardımcıyı eklenti başlatır.",
            "HELPER_BRIDGE_EXTENSION_MISSING" =>
                "Yardımcı kurulu ve Chrome'a kayıtlı, ancak sağlayıcının Chrome eklentisi Chrome profillerinizde bulunamadı. Resmî sayfa Chrome'da açıldığında eklentiyi kurmanızı ister; kurduktan sonra yeniden kontrol edin.",
            "HELPER_UPDATE_AVAILABLE" =>
                $"Kurulu sürüm {Fact("installed")}; sağlayıcının resmî indirme sayfasında {Fact("latest")} yayımlanmış. Giriş eski sürümle başarısız olabilir; “Güncellemeyi indir” resmî kurulum dosyasını açar.",
            "HELPER_LAUNCHER_MISSING" => Fact("reason") == "JAVA_NOT_FOUND"
                ? "Yardımcı kurulu, ancak çalışması için gereken Java bu bilgisayarda kayıtlı bulunamadı. Java'yı resmî kaynağından kurup yeniden kontrol edin."
                : "Java Web Start bulunamadı veya imzası doğrulanamadı (kod: " + Fact("reason") + "). Yardımcı otomatik başlatılamaz.",
            "HELPER_PROGRAM_UNVERIFIED" =>
                "Program beklenen yerde değil, klasör izinleri güvenli değil veya yayıncı imzası doğrulanamadı (kod: " + Fact("reason") + "). Başlatılmaz.",
            "NOT_OBSERVED_BY_REGISTRY" or "HELPER_NOT_OBSERVED" =>
                "Registry yöntemiyle bulunamadı; bu, kurulu olmadığı anlamına gelmez." + HelperHint(check.Id),
            "DETECTION_NOT_DEFINED" =>
                "Doğrulanmış tespit tanımı yok; resmî kaynak ve laboratuvar ölçümü bekleniyor." + HelperHint(check.Id),
            _ => "Kontrol sonucu yorumlanamadı; hazır sayılmadı."
        };
    }

    /// <summary>
    /// Any PortalState value not named in the arms maps to the "not checked" title.
    /// </summary>
    public static string ResultTitle(PortalState state) => state switch
    {
        PortalState.Ready => "Yerel hazırlık tamam",
        PortalState.Blocked => "Hazırlık engelli",
        PortalState.Attention => "Müdahale gerekiyor",
        PortalState.Selection => "Seçim gerekiyor",
        PortalState.Unknown => "Doğrulanamadı",
        _ => "Kontrol yapılmadı",
    };

    /// <summary>
    /// Decision codes are the portal-level outcome and overlap with CheckDetail's check codes but
    /// carry shorter, action-oriented advice; some codes such as NOT_CHECKED, PROFILE_NOT_VERIFIED,
    /// PREREQUISITE_FAILED and LOCAL_PREREQUISITES_PASSED appear only here. An unlisted code yields
    /// the "checks must be re-evaluated" sentence, never an exception.
    /// </summary>
    public static string DecisionMessage(string code) => code switch
    {
        "NOT_CHECKED" => "Henüz yerel kontrol yapılmadı. “Bilgisayarı kontrol et” ile salt-okunur tarama başlatın.",
        "NO_READER" => "Kart okuyucu bulunamadı. Kart okuyucunuzu veya e-imza cihazınızı takıp yeniden kontrol edin.",
        "NO_CARD" => "Takılı kart bulunamadı. Kişisel e-imza kartınızı veya cihazınızı takıp yeniden kontrol edin.",
        "ID_CARD_NOT_PRESENT" => "Takılı kart bulunamadı. T.C. Kimlik Kartınızı kart okuyucuya takıp yeniden kontrol edin.",
        "ID_CARD_NOT_DETECTED" => "Okuyucudaki kart e-imza kartı görünüyor; T.C. Kimlik Kartınızı takıp yeniden kontrol edin.",
        "HELPER_LICENSE_FILE_EXPIRED" => "Resmî yardımcı uygulama çalışsa bile imza atamaz: klasöründeki süresi dolmuş lisans dosyası, uygulamanın kendi lisansının önüne geçiyor. “Lisans dosyasını göster” ile dosyayı bulup klasörden çıkarın.",
        "HELPER_LICENSE_FILE_NOT_YET_VALID" => "Resmî yardımcı uygulamanın klasöründeki lisans dosyası henüz geçerli değil. Bilgisayar saatini kontrol edin; saat doğruysa dosyayı klasörden çıkarın.",
        "HELPER_LICENSE_FILE_UNREADABLE" => "Resmî yardımcı uygulamanın klasöründe okunamayan bir lisans dosyası var; uygulamanın imza atabildiği doğrulanamadı.",
        "HELPER_LICENSE_EXPIRED" => "Resmî yardımcı uygulamanın lisans süresi dolmuş; imza atamaz. Sağlayıcının güncel sürümünü kurun.",
        "HELPER_LICENSE_NOT_YET_VALID" => "Resmî yardımcı uygulamanın lisansı henüz geçerli değil; bilgisayar saatini kontrol edin.",
        "HELPER_LICENSE_NOT_FOUND" => "Resmî yardımcı uygulama kurulu ama lisansı yok; bu hâliyle imza atamaz. Eski bir kurulumun üzerine yapılan güncelleme lisansı taşıyan dosyayı yenilememiş. “Kaldır ve yeniden kur” ile Pusula, programı Windows'un kendi kaldırma penceresiyle kaldırır ve resmî dosyayla yeniden kurar.",
        "PCSC_UNAVAILABLE" => "Kart okuyucu hizmeti sorgulanamadı. Cihaz takılı değilse bu normal olabilir; takıp yeniden kontrol edin.",
        "CARD_PRESENCE_UNKNOWN" => "Kart varlığı doğrulanamadı. Cihazı çıkarıp takın ve yeniden kontrol edin.",
        "MIDDLEWARE_HINT_ONLY" or "MIDDLEWARE_NOT_OBSERVED" => "Kart ara yazılımının takılı kartla eşleşmesi doğrulanamadı. Yanlış sürücü kurmamak için hazırlık durduruldu.",
        "CARD_FAMILY_UNKNOWN" =>
            "Kart algılandı; ancak kart ailesi doğrulanmış bir sağlayıcı profiliyle eşleşmedi ve karttaki sertifika okunamadı. Tür tahmin edilmedi; hazır gösterilmez. Kart sürücüsü eksik olabilir: AKİS kartı için sürücüyü aşağıdan kurabilirsiniz.",
        "CARD_FAMILY_FROM_ATR" =>
            "Kart, kendi kimliğinden (ATR) tanındı; ancak sürücüsü kurulu değil ya da kart okunamadı. Sürücüyü aşağıdan kurabilirsiniz; sertifika okunana kadar hazır gösterilmez.",
        "CERT_ADAPTER_NOT_IMPLEMENTED" =>
            "Kart algılandı ancak karttaki sertifika bu taramada okunmadı. Tür tahmin edilmedi; hazır gösterilmez.",
        "CERT_NOT_READABLE" => "Kart doğrulanmış sağlayıcıyla görüldü ancak karttaki sertifika okunamadı. PIN istenmedi; resmî sağlayıcı aracıyla kontrol edin.",
        "CERT_POLICY_CONFLICT" or "CERT_POLICY_UNREADABLE" => "Karttaki sertifikanın türü belirlenemedi. Yanlış bir kimlik seçmemek için hazırlık durduruldu.",
        "CERT_KIND_DOCUMENTED" =>
            "Sertifika türü sağlayıcı belgesinde tanımlı; ancak bu sağlayıcı için gerçek kartla laboratuvar doğrulaması henüz yapılmadı. Onaylı sayılmadı.",
        "CERT_QC_INCOMPLETE" => "Sertifikada nitelikli sertifika ibareleri eksik; resmî doğrulayıcılar bu sertifikayı kişisel NES saymaz.",
        "FINANCIAL_SEAL_INCOMPLETE" => "Sertifikada mali mühür ibareleri eksik; GİB'in doğrulayıcısı bu sertifikayı mali mühür saymaz.",
        "QUALIFIED_CERT_REQUIRED" => "Bu işlem için uygun nitelikli sertifika bulunamadı.",
        "E_SEAL_ACCEPTANCE_UNKNOWN" => "Kurum elektronik mührünün bu işlemde kabul edildiği doğrulanmadı. Hazırlık durduruldu; kişisel e-imza veya mali mühür kullanın ya da kurumun resmî kılavuzuna bakın.",
        "HELPER_NOT_OBSERVED" or "HELPER_HINT_ONLY" => "Resmî yardımcı uygulama doğrulanmadı.",
        "HELPER_NOT_RUNNING" => "Resmî yardımcı uygulama kurulu ama çalışmıyor. Bu sayfadan onayınızla başlatılabilir.",
        "HELPER_ON_DEMAND" => "Resmî yardımcı uygulama gerektiğinde başlatılan bir Java uygulaması; resmî sayfayı açarken onayınızla başlatılabilir.",
        "HELPER_LAUNCHER_MISSING" => "Resmî yardımcı uygulamanın çalışması için gereken Java doğrulanamadı.",
        "HELPER_UPDATE_AVAILABLE" => "Resmî yardımcı uygulamanın daha yeni bir sürümü yayımlanmış. Giriş eski sürümle başarısız olabilir; “Güncellemeyi indir” ile resmî kurulum dosyasını açın.",
        "HELPER_BRIDGE_EXTENSION_MISSING" => "Sağlayıcının Chrome eklentisi bulunamadı. Resmî sayfa Chrome'da açıldığında eklentiyi kurmanızı ister.",
        "NO_LOCAL_PREREQUISITES" => "Bu giriş GİB kullanıcı kodu ve şifresiyle yapılır; e-imza veya yerel hazırlık gerekmez. Şifrenizi yalnız resmî sayfada girin.",
        "HELPER_PROGRAM_UNVERIFIED" => "Resmî yardımcı uygulamanın yeri veya yayıncı imzası doğrulanamadı; başlatılmaz.",
        "HELPER_SERVICE_NOT_RUNNING" => "Resmî e-imza programı çalışmıyor ya da kurulu değil. Pusula, programı başlatmaz; kurulu değilse onayınızla kurabilir, kuruluysa Başlat menüsünden açın.",
        "NOT_OBSERVED_BY_REGISTRY" or "INSTALL_HINT_ONLY" => "Uygulamanın kurulumu ve çalışabilirliği doğrulanmadı.",
        "DETECTION_NOT_DEFINED" => "Bu işlem için gereken bileşenin doğrulanmış tespit tanımı henüz yok.",
        "NO_LOCAL_CHECKS_DEFINED" => "Bu işlem için henüz yerel kontrol tanımı yok. Giriş yöntemi resmî sayfada seçilir.",
        "PROFILE_NOT_VERIFIED" => "Tanımlı yerel kontroller geçti; ancak bu işlemin profili henüz resmî kaynak ve canlı kabulle doğrulanmadı (taslak). Hazır gösterilmez.",
        "NO_CARD_EVIDENCE" => "Takılı karta bağlı sertifika kanıtı yok. Kişisel e-imza cihazınızı bağlayıp tekrar kontrol edin.",
        "FINANCIAL_SEAL_NOT_SUPPORTED" => "Takılı cihaz mali mühür. e-Devlet e-imza girişi için kişisel nitelikli elektronik sertifika gerekir.",
        "ELECTRONIC_SEAL_NOT_SUPPORTED" => "Takılı sertifika kurum elektronik mührü (e-mühür). Bu giriş için kişisel nitelikli elektronik sertifika gerekir; e-mühür nitelikli elektronik imza için kullanılamaz.",
        "PERSONAL_NES_REQUIRED" => "Bu giriş için kişisel e-imza gerekir. Mali mühür bu akış için uygun değil.",
        "CARD_TYPE_UNKNOWN" => "Karttaki sertifikanın türü doğrulanamadı. Yanlış bir sürücü veya kimlik seçmemek için hazırlık durduruldu.",
        "CERT_EXPIRED" => "Sertifikanın geçerlilik süresi dolmuş. Yazılım kurulumu bu durumu çözmez.",
        "CERT_NOT_YET_VALID" => "Sertifikanın geçerlilik dönemi başlamamış. Bilgisayar saatini kontrol edin.",
        "CERT_TRUST_FAILED" => "Sertifika güven zinciri veya iptal kontrolü olumsuz. Sağlayıcınıza başvurun.",
        "CERT_TRUST_UNKNOWN" => "Sertifika zinciri veya iptal kontrolü tamamlanamadı. Sertifika geçerli olarak işaretlenmedi.",
        "MULTIPLE_CERTIFICATES" => "Birden fazla kişisel e-imza bulundu. Kullanılacak cihazı açıkça seçin.",
        "SELECTION_NOT_PRESENT" => "Seçili cihaz artık doğrulanamıyor. Yeniden kontrol edin.",
        "STALE_CARD_EVIDENCE" => "Kart bilgisi güncel değil. Yeniden kontrol edin.",
        "AMBIGUOUS_CARD_EVIDENCE" => "Kart kanıtı belirsiz. Yeniden kontrol edin.",
        "HELPER_UNVERIFIED" => "Resmî e-Devlet yardımcı uygulaması doğrulanmadı.",
        "PREREQUISITE_UNKNOWN" => "Gerekli yerel kontrollerin bir bölümü doğrulanamadı.",
        "PREREQUISITE_FAILED" => "Ortak e-imza ara yazılımında bir sorun var. Aynı bileşeni kullanan işlemler birlikte etkileniyor.",
        "LOCAL_PREREQUISITES_PASSED" => "Yerel hazırlık tamam. Kimlik, işlem kodu ve PIN adımlarını resmî ekranda ve yardımcı uygulamada tamamlayın.",
        "LOCAL_ONLY_DEMO" => "Örnek yerel kontroller tamam. Bu durum portal oturumu veya işlem başarısı anlamına gelmez.",
        _ => "Kontroller yeniden değerlendirilmelidir."
    };

    /// <summary>
    /// Several codes with the same practical cause share one heading (for example, all four
    /// license-validity codes map to one title), so the count of distinct titles is smaller than
    /// the count of codes; codes not listed, including NOT_CHECKED and LOCAL_PREREQUISITES_PASSED,
    /// get the generic "check needed" title.
    /// </summary>
    public static string IssueTitle(string code) => code switch
    {
        "NO_READER" => "Kart okuyucu bulunamadı",
        "NO_CARD" or "NO_CARD_EVIDENCE" or "ID_CARD_NOT_PRESENT" => "Takılı kart bulunamadı",
        "ID_CARD_NOT_DETECTED" => "T.C. Kimlik Kartı takılı görünmüyor",
        "HELPER_LICENSE_FILE_EXPIRED" or "HELPER_LICENSE_FILE_NOT_YET_VALID" or "HELPER_LICENSE_EXPIRED" or "HELPER_LICENSE_NOT_YET_VALID" => "Yardımcı uygulamanın lisansı geçersiz",
        "HELPER_LICENSE_NOT_FOUND" => "Yardımcı uygulamanın lisansı yok; yeniden kurulmalı",
        "HELPER_LICENSE_FILE_UNREADABLE" => "Yardımcı uygulamanın lisansı doğrulanamadı",
        "PCSC_UNAVAILABLE" or "CARD_PRESENCE_UNKNOWN" => "Kart okuyucu durumu doğrulanamadı",
        "MIDDLEWARE_HINT_ONLY" or "MIDDLEWARE_NOT_OBSERVED" => "E-imza ara yazılımı doğrulanamadı",
        "CARD_FAMILY_UNKNOWN" or "CERT_ADAPTER_NOT_IMPLEMENTED" or "CERT_NOT_READABLE" => "Karttaki sertifika okunamadı",
        "CARD_FAMILY_FROM_ATR" => "Kart sürücüsü eksik",
        "CERT_POLICY_CONFLICT" or "CERT_POLICY_UNREADABLE" => "Sertifika türü doğrulanamadı",
        "CERT_KIND_DOCUMENTED" => "Sertifika türü laboratuvarda doğrulanmadı",
        "CERT_QC_INCOMPLETE" => "Nitelikli sertifika ibareleri eksik",
        "FINANCIAL_SEAL_INCOMPLETE" => "Mali mühür ibareleri eksik",
        "CERT_NOT_YET_VALID" => "Sertifika henüz geçerli değil",
        "CERT_TRUST_FAILED" => "Sertifika güven veya iptal kontrolü olumsuz",
        "QUALIFIED_CERT_REQUIRED" => "Uygun nitelikli sertifika bulunamadı",
        "E_SEAL_ACCEPTANCE_UNKNOWN" => "e-Mührün bu işlemde kabulü doğrulanmadı",
        "PREREQUISITE_FAILED" => "E-imza ara yazılımı kontrol edilmeli",
        "FINANCIAL_SEAL_NOT_SUPPORTED" or "PERSONAL_NES_REQUIRED" or "ELECTRONIC_SEAL_NOT_SUPPORTED" => "Bu işlemler kişisel e-imza gerektiriyor",
        "MULTIPLE_CERTIFICATES" => "Kullanılacak e-imza seçilmeli",
        "CERT_EXPIRED" => "Sertifika süresi dolmuş",
        "CARD_TYPE_UNKNOWN" => "Sertifika türü doğrulanamadı",
        "CERT_TRUST_UNKNOWN" => "Sertifika geçerlilik kontrolü tamamlanamadı",
        "DETECTION_NOT_DEFINED" or "NO_LOCAL_CHECKS_DEFINED" => "Kontrol tanımı bekleyen işlemler",
        "PROFILE_NOT_VERIFIED" => "İşlem profili henüz doğrulanmadı",
        "HELPER_HINT_ONLY" or "HELPER_NOT_OBSERVED" or "NOT_OBSERVED_BY_REGISTRY" or "HELPER_LAUNCHER_MISSING" or "INSTALL_HINT_ONLY" or "HELPER_PROGRAM_UNVERIFIED" => "Yardımcı uygulamalar doğrulanmadı",
        "HELPER_ON_DEMAND" or "HELPER_NOT_RUNNING" => "Yardımcı uygulama başlatılabilir",
        "HELPER_UPDATE_AVAILABLE" => "Yardımcı uygulamanın yeni sürümü var",
        "HELPER_BRIDGE_EXTENSION_MISSING" => "Chrome eklentisi bulunamadı",
        "HELPER_SERVICE_NOT_RUNNING" => "E-imza programı çalışmıyor",
        _ => "Hazırlık için kontrol gerekli"
    };

    /// <summary>
    /// Each hint starts with a space and unknown ids return an empty string, so CheckDetail can
    /// append it to a finished sentence unconditionally without double spacing or a dangling
    /// separator.
    /// </summary>
    public static string HelperHint(string checkId) => checkId switch
    {
        "helper:edevlet-helper" => " Resmî uygulama: cdn.e-devlet.gov.tr/downloads/e-imza/edevlet-eimza.jnlp (Java Web Start, Java 1.7+). Girişte güvenlik kodunu ve işlem kodunu siz girersiniz.",
        "helper:edevlet-idcard-helper" => " Resmî uygulama: cdn.e-devlet.gov.tr/downloads/e-kimlik/edevlet-ekimlik.jnlp (Java Web Start, Java 1.7+). T.C. kimlik numarasını, güvenlik kodunu ve işlem kodunu resmî ekranda; PIN'i Kimlik Kartı Uygulamasında veya tuşlu okuyucuda siz girersiniz.",
        "helper:gib-signing-helper" => " Resmî kurulum ebelge.gib.gov.tr adresindedir (GİB E-İmza Aracı (Web Socket)); GİB kılavuzuna göre KamuSM sürücüsü 6.4.1+ ve .NET Framework 4.7.2+ gerekir.",
        "helper:kep-ptt-signer" => " Resmî uygulama: ptt.hs01.kep.tr/download/pttkep-eimza.jnlp (Java Web Start, Java 1.7+).",
        "helper:adalet-eimza" => " Resmî sayfa: bedesten.adalet.gov.tr/imza (Adalet Bakanlığı). Kurulum dosyası imzasız dağıtılıyor; proje sahibinin kararıyla (ADR-040) Pusula resmî dosyayı SHA-256 özetine bağlı ve yöneticisiz kurabilir. Kurulumdan sonra Windows açılışında kendiliğinden başlar ve 5975 numaralı yerel bağlantı noktasını dinler. UYAP girişinde PIN'i UYAP sayfasındaki alana siz yazarsınız.",
        "helper:uets-signer" => " Resmî uygulama: api.etebligat.gov.tr/v1/auth/_eimza/uets-eimza.jnlp (Java Web Start, Java 1.7+). T.C. kimlik numarasını resmî sayfaya, işlem numarasını ve PIN'i PTT uygulamasına siz girersiniz.",
        "helper:kep-tnb-signer" => " Resmî kurulum: kep.hs02.kep.tr/TNBTeknolojiImza.exe; ayrıca 'TNB Teknoloji Elektronik İmza' Chrome eklentisi ve Java gerekir.",
        "helper:kep-turkkep-client" => " Resmî indirme: depo.turkkep.com.tr/client (TÜRKKEP Client 2.0.1, SHA-256 değerleri yayımlanıyor).",
        "helper:kep-qnb-signer" => " Resmî indirme: qnbesolutions.com.tr/destek/programlar (Java gerektirmez, Windows 10/11 64-bit) ve Chrome eklentisi.",
        "helper:kep-etugra-signer" => " Resmî indirme: e-tugra.com.tr/signer (Windows 10/11 64-bit).",
        "helper:kep-edm-signer" => " Resmî giriş sayfasındaki EDMkepSetup.msi.",
        _ => ""
    };

    /// <summary>
    /// Names are joined with ", " in list order, and the elevation clause is added if any one
    /// helper requires elevation. Example: helpers A and B where only B requires elevation gives
    /// "A, B ... yeniden başlatılır ve Windows yönetici onayı yeniden istenir."; an empty list
    /// leaves the sentence starting without names.
    /// </summary>
    public static string HelperRecheckNote(IReadOnlyList<HelperProfile> helpers) =>
        string.Join(", ", helpers.Select(h => h.Name)) +
        " sayfa açılmadan hemen önce yeniden denetlenir; kapanmışsa yeniden başlatılır" +
        (helpers.Any(h => h.RequiresElevation) ? " ve Windows yönetici onayı yeniden istenir." : ".");

    /// <summary>
    /// One bullet line per helper. The JavaLaunch kind is tested before RequiresElevation, so a
    /// Java-launched helper that also needs elevation shows only the Java note; helpers that are
    /// neither get a bare name. The closing line about identity, code and PIN is always appended.
    /// </summary>
    public static string HelperConsent(IReadOnlyList<HelperProfile> helpers) =>
        "Resmî sayfadan önce şu yardımcı başlatılacak:\n" +
        string.Join("\n", helpers.Select(h => "• " + h.Name + (h.Kind == HelperKind.JavaLaunch
            ? " — Java, sağlayıcının imzalı uygulamasını indirip kendi güvenlik onayını gösterebilir."
            : h.RequiresElevation ? " — Windows yönetici onayı isteyecek; onay penceresinde yayıncıyı kontrol edin." : ""))) +
        "\nKimlik, ekrandaki kod ve PIN yalnız resmî ekranda ve yardımcı uygulamada girilir; bu uygulama bunları görmez.";

    /// <summary>
    /// The helper id "gib-signing-helper" is checked before the kind, so that helper gets its
    /// setup-and-restart instructions even if its kind is BrowserExtensionBridge; the rescan
    /// instruction is appended in every case.
    /// </summary>
    public static string HelperInstallConsent(HelperProfile helper) =>
        helper.Name + " bu bilgisayarda bulunamadı. Tarayıcınız sağlayıcının resmî kurulum dosyasını indirecek; kurulumu siz çalıştırırsınız." +
        (helper.Id == "gib-signing-helper"
            ? "\n\nGİB kılavuzuna göre: zip dosyasını açıp setup.exe'yi çalıştırın. Önce KamuSM sürücüsü 6.4.1+ ve .NET Framework 4.7.2+ gerekir (eksikse kurulum indirir). Kurulumun sonunda bilgisayar otomatik olarak yeniden başlar; açık işlerinizi önceden kaydedin."
            : helper.Kind == HelperKind.BrowserExtensionBridge ? "\n\nKurulumdan sonra resmî sayfa Chrome'da açıldığında sağlayıcının Chrome eklentisini kurmanızı ister. Yardımcı Java ile çalışır." : "") +
        "\n\nKurulumdan sonra “Bilgisayarı kontrol et” ile yeniden tarayın.";

    /// <summary>
    /// Only the exact value "chrome" gets the warning that signing may need that browser; any other
    /// browser value, including an empty one, gets the plain default-browser sentence.
    /// </summary>
    public static string BrowserFallback(string browser) =>
        browser == "chrome"
            ? "Chrome doğrulanamadı veya açılamadı; sayfa varsayılan tarayıcıda açılıyor. İmza için sayfayı Chrome'da açmanız gerekebilir."
            : "Sayfa varsayılan tarayıcıda açılıyor.";

    /// <summary>
    /// The two trailing clauses are independent: a list containing one elevated helper and one
    /// JavaLaunch helper gets both the administrator-approval note and the Java-security note.
    /// </summary>
    public static string DirectLaunchToast(IReadOnlyList<HelperProfile> helpers) =>
        string.Join(", ", helpers.Select(h => h.Name)) + " başlatılıyor; ardından resmî sayfa açılacak." +
        (helpers.Any(h => h.RequiresElevation) ? " Windows yönetici onayı isteyebilir." : "") +
        (helpers.Any(h => h.Kind == HelperKind.JavaLaunch) ? " Java güvenlik onayı çıkabilir." : "");

    /// <summary>
    /// installed and latest are inserted verbatim and are not compared here; deciding that an
    /// update exists is left to the caller.
    /// </summary>
    public static string HelperUpdateConsent(HelperProfile helper, string installed, string latest) =>
        helper.Name + ": bu bilgisayarda " + installed + " kurulu; sağlayıcının resmî indirme sayfasında " + latest + " yayımlanmış.\n\n" +
        "Tarayıcınız resmî kurulum dosyasını indirecek; kurulumu siz çalıştırırsınız ve kurulum sihirbazının yönergelerini izlersiniz. " +
        "Bu uygulama eski sürümü kaldırmaz ve kurulum dosyası çalıştırmaz.\n\n" +
        "Resmî sayfada görülen sürüm, bu uygulamanın test ettiği önerilen sürüm anlamına gelmez. Kurulumdan sonra “Yeniden kontrol et”e basın.";

    /// <summary>
    /// Leading space lets it be appended after a sentence; without a licenseEnd fact it adds
    /// nothing, and a value not in yyyy-MM-dd form is shown as stored.
    /// </summary>
    public static string LicenseNote(PortalCheck check) =>
        check.Facts.TryGetValue("licenseEnd", out var end) ? " Lisansı " + TurkishDate(end) + " tarihine kadar geçerli." : "";

    /// <summary>
    /// When helper.License is null the conditional access yields null, which string concatenation
    /// treats as empty, so the parentheses appear with nothing between them rather than throwing.
    /// </summary>
    public static string LicenseFixSteps(HelperProfile helper) =>
        helper.Name + " klasöründeki süresi geçerli olmayan lisans dosyası (" + helper.License?.File + ") Dosya Gezgini'nde seçili olarak açılacak.\n\n" +
        "Yapmanız gerekenler:\n" +
        "1. Seçili “lisans.xml” dosyasını Masaüstüne sürükleyin (veya Kes → Masaüstünde Yapıştır). Silmeyin; gerekirse yerine geri koyabilirsiniz.\n" +
        "2. Windows yönetici izni isterse “Devam”a basın.\n" +
        "3. Program açıksa kapatıp yeniden açın, sonra buraya dönüp “Yeniden kontrol et”e basın.\n\n" +
        "Bu uygulama dosyayı kendisi taşımaz veya silmez ve yönetici yetkisiyle çalışmaz. Program dosya olmadan kendi lisansını kullanır.";

    /// <summary>
    /// Only HELPER_LICENSE_FILE_NOT_FOUND gets the "file is no longer there" text; every other code
    /// is echoed into the message so the user can report it.
    /// </summary>
    public static string LicenseRevealFailed(string code) => code == "HELPER_LICENSE_FILE_NOT_FOUND"
        ? "Lisans dosyası artık yerinde değil. “Yeniden kontrol et” ile güncel durumu görün."
        : "Lisans dosyası Dosya Gezgini'nde gösterilemedi (kod: " + code +
          "). Programın kurulu olduğu klasördeki Config klasöründe “lisans.xml” dosyasını kendiniz taşıyabilirsiniz.";

    /// <summary>
    /// Returns an event name paired with the user message: HELPER_STARTED and
    /// HELPER_ALREADY_RUNNING share the "helper.started" event, while a timeout and any unlisted
    /// code share "helper.start_failed", the latter showing the raw code. The 30-second figure
    /// exists only in the message text.
    /// </summary>
    public static (string Event, string Message) HelperStartOutcome(string name, string code) => code switch
    {
        "HELPER_STARTED" => ("helper.started", name + " başlatıldı; yerel bağlantı noktası açık."),
        "HELPER_ALREADY_RUNNING" => ("helper.started", name + " zaten çalışıyor."),
        "HELPER_START_REQUESTED" => ("helper.start_requested", name + " için Java başlatıldı. Java'nın güvenlik onayını ve uygulama penceresini bekleyin."),
        "HELPER_START_CANCELLED" => ("helper.start_cancelled", name + ": Windows onayı verilmedi; başlatılmadı."),
        "HELPER_START_TIMEOUT" => ("helper.start_failed", name + " başlatıldı ama 30 saniyede hazır olmadı. Görev çubuğundaki simgesini kontrol edin."),
        _ => ("helper.start_failed", name + " başlatılamadı (kod: " + code + ").")
    };

    /// <summary>
    /// Key/label pairs that NavigationLabel searches; every key used in NavigationGroups appears
    /// here, which is what keeps NavigationLabel from throwing for grouped items.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Navigation =
    [
        ("home", "Ana sayfa"),
        ("jobs", "e-İmza ve mühür"),
        ("certificates", "Sertifika takibi"),
        ("calculations", "Hesaplamalar"),
        ("templates", "Fatura şablonları"),
        ("apps", "Uygulamalar"),
        ("updates", "Güncellemeler"),
        ("history", "Geçmiş"),
        ("settings", "Ayarlar"),
    ];

    /// <summary>
    /// Splits the nine navigation keys into two groups, each key appearing in exactly one group; a
    /// key added to Navigation but not placed here is in no group.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string[] Keys)> NavigationGroups =
    [
        ("ÇALIŞMA ALANI", ["home", "jobs", "certificates", "calculations", "templates", "apps", "updates"]),
        ("PROGRAM", ["history", "settings"])
    ];

    /// <summary>
    /// Each tab has a key, a label and the category names it covers; the public tab spans four
    /// categories, and no category appears under two tabs.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label, string[] Categories)> JobTabs =
    [
        ("vergi", "Vergi", ["Fatura İşlemleri", "Vergi İşlemleri"]),
        ("kamu", "Kamu", ["Kamu İşlemleri", "Sağlık İşlemleri", "Firma İşlemleri", "Yargı İşlemleri"]),
        ("ozel-entegratorler", "Özel entegratörler", ["KEP İşlemleri"])
    ];

    /// <summary>
    /// All three conditions must hold: the fact exists, parses as an integer, and is at most 30.
    /// Example: "30" gives " — 30 gün kaldı; yenilemeyi planlayın.", "31" or "abc" gives just ".".
    /// The result always supplies the closing punctuation for the CheckDetail validity sentence.
    /// </summary>
    public static string ExpiryNote(PortalCheck check) =>
        check.Facts.TryGetValue("daysLeft", out var d) && int.TryParse(d, out var days) && days <= 30
            ? $" — {days} gün kaldı; yenilemeyi planlayın."
            : ".";

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form under the invariant culture, so the output is
    /// dd.MM.yyyy regardless of machine settings; anything else, including "?" from a missing fact,
    /// is returned unchanged.
    /// </summary>
    public static string TurkishDate(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : iso;

    /// <summary>
    /// Unknown families pass through as-is, so a new provider name still appears in the text, just
    /// without special casing.
    /// </summary>
    public static string ProviderLabel(string family) => family switch
    {
        "akis" => "AKİS",
        "etoken" => "eToken",
        _ => family
    };

    /// <summary>
    /// Turkish casing rules matter for I/ı and İ/i: lowercasing "I" under tr-TR gives "ı" and
    /// title-casing "i" gives "İ", which the invariant culture would not do.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Ticari unvandaki şirket türü ifadeleri, bölünmeyen boşluklu kısaltmalarına çevrilir.
    /// </summary>
    private static readonly (string Full, string Abbr)[] LegalForms =
    [
        ("Sanayi Ve Ticaret", "San.\u00A0ve\u00A0Tic."),
        ("Sanayi Ticaret", "San.\u00A0Tic."),
        ("Limited Şirketi", "Ltd.\u00A0Şti."),
        ("Anonim Şirketi", "A.Ş."),
        ("San. Ve Tic.", "San.\u00A0ve\u00A0Tic."),
        ("San. Tic.", "San.\u00A0Tic."),
        ("Ltd. Şti.", "Ltd.\u00A0Şti."),
    ];

    /// <summary>
    /// Normalizes a certificate holder name for display: Turkish lower-then-title casing,
    /// company-form phrases shortened, conjunction lowercased, and the result capped at 60
    /// characters.
    /// </summary>
    public static string HolderDisplayName(string raw)
    {
        // Lowercasing first means ToTitleCase capitalizes every word, including input that was all
        // uppercase. The added leading and trailing spaces let the space-delimited patterns below
        // also match a phrase at the very start or end of the name.
        var spaced = " " + Turkish.TextInfo.ToTitleCase(raw.Trim().ToLower(Turkish)) + " ";
        // Each pair is a separate Replace pass, so adjacent phrases that share a space both match.
        // Example: " Abc Sanayi Ve Ticaret Limited Şirketi " becomes " Abc San. ve Tic. Ltd. Şti.
        // " with non-breaking spaces inside each abbreviation; already-abbreviated input like
        // "San. Ve Tic." is normalized the same way.
        foreach (var (full, abbr) in LegalForms)
        {
            // Ordinal comparison is safe here because casing was already fixed to the title-cased
            // Turkish form the table uses.
            spaced = spaced.Replace(" " + full + " ", " " + abbr + " ", StringComparison.Ordinal);
        }

        // Inside the abbreviations the spaces are now non-breaking, so this pass only touches
        // free-standing " Ve " conjunctions; Trim then removes the padding added earlier.
        spaced = spaced.Replace(" Ve ", " ve ", StringComparison.Ordinal).Trim();
        // 60 characters is the display limit; names at or under it are returned whole.
        if (spaced.Length <= 60)
        {
            return spaced;
        }

        // LastIndexOf searches backward from index 59 for an ordinary space, so the cut falls on a
        // word boundary and never inside an abbreviation, whose spaces are non-breaking.
        var cut = spaced.LastIndexOf(' ', 59);
        // If the last space is before index 20 the name is hard-cut at 59 characters so the result
        // is not too short. Trailing spaces, commas, dots and dashes are stripped before the
        // ellipsis, so the result is at most 60 characters and an abbreviation's final dot may be
        // removed.
        return (cut >= 20 ? spaced[..cut] : spaced[..59]).TrimEnd(' ', ',', '.', '-') + "…";
    }

    public static string Greeting(string holder) => "Merhaba " + holder;

    /// <summary>
    /// Builds a sentence from the certificate's kind and its DaysLeft.
    /// </summary>
    public static string ValidityLine(InsertedCertificate certificate)
    {
        // Kinds other than Personal and FinancialSeal get the neutral word "Sertifika".
        var kind = certificate.Kind switch
        {
            CertificateKind.Personal => "E-imza",
            CertificateKind.FinancialSeal => "Mali mühür",
            _ => "Sertifika"
        };
        // The sign of DaysLeft picks the wording. Example: -5 gives "5 days have passed since
        // expiry" (the value is negated for display), 0 gives "expires today", 12 gives "12 days
        // left".
        return certificate.DaysLeft switch
        {
            < 0 => $"{kind} sürenizin bitmesinin üzerinden {-certificate.DaysLeft} gün geçti; yenilemeniz gerekiyor.",
            0 => $"{kind} süreniz bugün bitiyor.",
            _ => $"{kind} sürenizin bitmesine {certificate.DaysLeft} gün var."
        };
    }

    /// <summary>
    /// Takes the core enum; KindLabel below takes the kind as a fact string, whose values
    /// ("PersonalNes", "ElectronicSeal", ...) differ from these enum names.
    /// </summary>
    public static string CertificateKindLabel(CertificateKind kind) => kind switch
    {
        CertificateKind.Personal => "Kişisel e-imza (NES)",
        CertificateKind.FinancialSeal => "Mali mühür",
        _ => "Türü doğrulanmadı"
    };

    /// <summary>
    /// Uses the same family keys ("akis", "etoken") as ProviderLabel and CardFamilyLabel; any other
    /// family gets a text saying the card could not be read and a driver may be needed.
    /// </summary>
    public static string CardDriverOfferText(string family) => family switch
    {
        "akis" => "Takılı kart AKİS kartı (kart kimliğinden tanındı). Kartınızı okuyup sizi karşılamak için AKİS kart sürücüsü gerekiyor.",
        "etoken" => "Takılı cihaz SafeNet eToken (kart kimliğinden tanındı). Okumak için eToken sürücüsü gerekiyor.",
        _ => "Takılı kart okunamadı; kart sürücüsü gerekiyor olabilir. Kartınız eToken ise sürücüyü işin sayfasından kurun."
    };

    /// <summary>
    /// Worded to fit inside the CheckDetail ATR sentence, so an unknown family reads as "a known
    /// card" instead of leaving a gap.
    /// </summary>
    public static string CardFamilyLabel(string family) => family switch
    {
        "akis" => "AKİS kartı",
        "etoken" => "SafeNet eToken",
        _ => "bilinen bir kart"
    };

    /// <summary>
    /// Used with the kind and documentedKind facts in CheckDetail; any unlisted value, including
    /// "?" for a missing fact, renders as "belirsiz".
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "PersonalNes" => "kişisel e-imza (NES)",
        "FinancialSeal" => "mali mühür",
        "ElectronicSeal" => "kurum elektronik mührü (e-mühür)",
        "Other" => "diğer sertifika",
        _ => "belirsiz"
    };

    /// <summary>
    /// Two exact codes plus four prefix families, all compared ordinally and case-sensitively.
    /// Example: "MODULE_LOAD_FAILED" and "CATALOG_X" match, "module_x" does not; the PROVIDER_
    /// prefix also covers codes that CheckDetail handles earlier with their own text.
    /// </summary>
    public static bool IsProviderFailure(string code) =>
        code == "NATIVE_ARCH_MISMATCH" || code == "TOKEN_NOT_RECOGNIZED" ||
        code.StartsWith("MODULE_", StringComparison.Ordinal) ||
        code.StartsWith("WORKER_", StringComparison.Ordinal) ||
        code.StartsWith("PROVIDER_", StringComparison.Ordinal) ||
        code.StartsWith("CATALOG_", StringComparison.Ordinal);

    /// <summary>
    /// Unlisted scan error codes get the generic "scan could not finish" text, which points the
    /// user to the report action.
    /// </summary>
    public static string ScanError(string code) => code switch
    {
        "SCAN_TIMEOUT" => "Tarama zaman aşımına uğradı. Kontroller doğrulanmadı; yeniden deneyin.",
        "SCAN_CANCELLED" => "Tarama iptal edildi. Önceki sonuçlar korunmadı; yeniden kontrol edin.",
        "WINDOWS_REQUIRED" => "Gerçek tarama yalnız Windows'ta çalışır.",
        _ => "Tarama tamamlanamadı; kontroller doğrulanmadı. Yeniden deneyin; sorun sürerse “Sorun bildir” ile bize iletin."
    };

    /// <summary>
    /// The code is shown raw next to the time, whose formatting is delegated to DisplayTime.Format.
    /// </summary>
    public static string ScanErrorDetails(string code, DateTimeOffset at) =>
        "Hata kodu: " + code + " · " + DisplayTime.Format(at);
}
