/*
 * Holds the fixed Turkish wording for the sync privacy notice and for the warning shown before
 * copying into a cloud-synced folder: window titles, button labels, the checkbox sentence, the
 * notice sections and the warning paragraphs. Everything is a constant or static read-only data
 * except ConsentParagraphs, which slots a service name into the warning. NoticeVersion is
 * interpolated into the first notice section, which has an empty heading, so raising the constant
 * also changes the version shown there. Placeholders lists the bracketed gaps still open; with its
 * one entry HasPlaceholders is true, and the same bracketed gap appears in that first section.
 */
using System.Collections.Generic;

namespace BraviVo.Presentation;

/// <summary>Eşitleme aydınlatma metni ve yurt dışı aktarım uyarısı metinleri (D-2). Köşeli parantezli yerler doldurulmadan metin yayımlanmaz (<see cref="HasPlaceholders"/>).</summary>
public static class SyncLegalTexts
{
    /// <summary>Metnin sürümü; değiştiğinde verilmiş onay bir kez yeniden sorulur.</summary>
    public const string NoticeVersion = "1.0";

    // Aydınlatma metni penceresi.
    public const string NoticeTitle = "Eşitleme · aydınlatma metni";
    /// <summary>
    /// Label for the button that closes the notice window; it sits beside NoticeTitle, which
    /// carries the middle-dot separator that NoticeWindowName leaves out.
    /// </summary>
    public const string NoticeClose = "Kapat";
    /// <summary>
    /// Window name for the notice, kept separate from the visible title: it reads as a plain phrase
    /// without the dot, so the title text can change on its own.
    /// </summary>
    public const string NoticeWindowName = "Eşitleme aydınlatma metni";

    /// <summary>
    /// Draft banner saying the bracketed spots must be filled in by a lawyer before this section is
    /// published; it states in words the same rule that HasPlaceholders checks in code by counting
    /// the Placeholders entries.
    /// </summary>
    public const string DraftMark =
        "TASLAK · Köşeli parantezli yerler hukukçu tarafından doldurulmadan bu bölüm yayımlanmaz.";

    /// <summary>
    /// Warning for the opt-in "open elsewhere" option: with it on, file name, Windows user name,
    /// computer name and time are written to the shared folder, where anyone with access to that
    /// folder can read them. Its last two sentences match the in-use record bullet in the Notice
    /// section on processed data word for word, so a wording change made in one place should be
    /// carried to the other to keep the two texts consistent.
    /// </summary>
    public const string OpenElsewhereWarning =
        "Bu seçenek açıkken ortak klasöre dosya adı, Windows kullanıcı adı, bilgisayar adı ve saat yazılır; " +
        "o klasöre erişen diğer kişiler (ve onların Agrus Pusula'sı) bu bilgileri görebilir. Seçeneği açmadan " +
        "önce çalışanlarınızı bu kayıt hakkında bilgilendirmek, veri sorumlusu olarak sizin yükümlülüğünüzdedir; " +
        "Agrus Pusula çalışanlarınıza ayrıca bildirim göstermez.";

    // Yurt dışı aktarım uyarısı (D-2).
    public const string ConsentTitle = "Bu klasör yurt dışına veri aktarımı olabilir";
    /// <summary>
    /// Fallback phrase used when no service name is known; it already carries the Turkish "with"
    /// ending, so it drops straight into the slot where a known name gets " ile" appended, and the
    /// first warning sentence reads correctly either way.
    /// </summary>
    public const string UnknownService = "bir bulut hizmetiyle";
    /// <summary>
    /// Checkbox sentence the user ticks to confirm having read the warning and accepting that files
    /// in this folder may be sent abroad and that the responsibility is theirs.
    /// </summary>
    public const string ConsentCheck =
        "Uyarıyı okudum. Bu klasördeki dosyaların yurt dışına aktarılabileceğini ve sorumluluğun bende olduğunu biliyorum.";
    /// <summary>
    /// Button label in the consent window; its wording is the term NoticeTitle uses for the privacy
    /// notice.
    /// </summary>
    public const string ConsentNoticeButton = "Aydınlatma metni";
    /// <summary>
    /// Cancel label; by the ShowConsent contract of the sync interface, only an approval returns
    /// true, so backing out here leaves the caller with false.
    /// </summary>
    public const string ConsentCancel = "Vazgeç";
    /// <summary>
    /// Continue label, the button that goes with the checkbox sentence in ConsentCheck; the third
    /// warning paragraph says the approval is stored on this computer with date and time.
    /// </summary>
    public const string ConsentContinue = "Devam";
    /// <summary>
    /// Window name for the warning, a short noun phrase, unlike ConsentTitle, which is a full
    /// sentence telling the user that the folder may mean a transfer abroad.
    /// </summary>
    public const string ConsentWindowName = "Yurt dışı aktarım uyarısı";

    /// <summary>Metinde doldurulmamış köşeli parantezli yer kaldı mı.</summary>
    public static bool HasPlaceholders => Placeholders.Count > 0;

    /// <summary>Yurt dışı aktarım uyarısının sayfası (D-2).</summary>
    public static IReadOnlyList<string> ConsentParagraphs(string? service)
    {
        // Picks the phrase for the first sentence: null, empty or whitespace-only service names
        // fall back to UnknownService, and any other value is used as given, plus " ile". Example:
        // a service named S gives "S ile", and null gives "bir bulut hizmetiyle"; whitespace
        // around a real name is not trimmed.
        var name = string.IsNullOrWhiteSpace(service) ? UnknownService : $"{service} ile";
        // Builds a new three-paragraph list on every call: first the detected service and its
        // servers abroad, then the owner's legal duties and the limits of this consent, then that
        // the program neither connects to the service nor uploads, and that the approval is logged
        // locally with date and time. Only the first paragraph depends on the service argument.
        return
        [
            $"Seçtiğiniz hedef klasör {name} eşitleniyor görünüyor. Bu hizmetin sunucuları yurt dışındadır. Bu görevle kopyalanan dosyalar, bu hizmetin uygulaması tarafından yurt dışındaki sunuculara yüklenecek.",
            "Dosyalar müşterilerinize, çalışanlarınıza ya da başkalarına ait kişisel veri (ör. T.C. kimlik no, ücret, bordro, beyanname) içeriyorsa, bu 6698 sayılı KVKK'nın 9. maddesi kapsamında **yurt dışına kişisel veri aktarımı** sayılır. Aktarımın hukuka uygun olmasını sağlamak veri sorumlusu olarak sizin sorumluluğunuzdadır. Bu aktarım için dayanak olarak, ilgili kişilerin (müşterileriniz, çalışanlarınız ya da dosyalardaki diğer kişiler) olası riskler hakkında bilgilendirilerek verdiği, 6698 sayılı Kanun'un 9. maddesi kapsamındaki açık rıza gösterilebilir. Bu rızayı almak ve gerektiğinde kanıtlamak sizin yükümlülüğünüzdedir; bu pencerede verdiğiniz onay ilgili kişilerin rızası yerine geçmez, yalnız bu uyarıyı gördüğünüzü belgeler. Verilerin hangi ülkede, hangi koşullarla saklanacağı bulut hizmetinin kendi sözleşmesine bağlıdır; Agrus Pusula bu konuda bilgi ya da güvence sunmaz. Görev zamanlı ya da düzenli çalışıyorsa açık rıza tek başına yeterli dayanak olmayabilir; aktarım için 6698 sayılı Kanun'un 9. maddesindeki öteki yolları (yeterlilik kararı, uygun güvenceler) değerlendirmek veri sorumlusu olarak sizin yükümlülüğünüzdedir.",
            "Agrus Pusula bu hizmete bağlanmaz, hesabınıza erişmez ve yüklemeyi kendisi yapmaz. Onayınız, bu uyarıyı gördüğünüzü ve devam ettiğinizi belgelemek için tarih ve saatiyle bu bilgisayarda kaydedilir.",
        ];
    }

    /// <summary>Metinde henüz doldurulmamış köşeli parantezli yerler.</summary>
    public static readonly IReadOnlyList<string> Placeholders =
    [
        "D-1: [yayın tarihi] (yayın günü doldurulur; hukukçu ek paketi 3, K8)",
    ];

    /// <summary>Eşitleme aydınlatma metninin bölümleri.</summary>
    public static IReadOnlyList<TermsSection> Notice { get; } =
    [
        new("", [$"**Sürüm {NoticeVersion} · [yayın tarihi].** Bu metin Eşitleme sayfasının tanıtım ekranında ve Ayarlar › Gizlilik ve güvenlik › Aydınlatma metinleri altındaki \"Eşitleme\" düğmesiyle gösterilir. Metin değişince sürüm numarası artar ve verilmiş onay bir kez yeniden sorulur."]),
        new("Ne yapılır",
        [
            "Eşitleme bölümünü kullanırsanız Agrus Pusula, sizin seçtiğiniz klasörlerdeki dosyaları sizin seçtiğiniz yere (bu bilgisayardaki başka bir klasöre, yerel ağdaki bir NAS'a, başka bir sürücüye ya da bilgisayarınızda eşitlenen bir bulut klasörüne) kopyalar; isterseniz iki yönlü eşitler. Karşılaştırma için dosyanın adı, boyutu, değişim tarihi ve istenirse içeriğin özeti (SHA-256) bu bilgisayarda hesaplanır. Agrus Pusula dosyaların içeriğini okumaz, anlamlandırmaz ve BraviVo'e göndermez; dosyalar yalnız kopyalama için aktarılır.",
        ]),
        new("Hangi veriler işlenir",
        [
            "• **Görev tanımları:** görevin adı, klasör yolları, kip, süzgeçler, zamanlama. Klasör yolları ve görev adları kişisel veri içerebilir (ör. müşteri adı taşıyan bir klasör).",
            "• **Son eşitleme kaydı:** iki yönlü eşitlemede silinen dosyayı yeni dosyadan ayırmak ve öteki kiplerde hedefte elle yapılan bir değişikliğin üzerine yazmamak için dosyaların yolları, boyutları ve değişim tarihleri. Bu kayıtta içerik özeti tutulmaz. Bu kayıt bu bilgisayardaki Agrus Pusula klasöründe durur.",
            "• **Eşitleme geçmişi:** çalışma sonuçları (kopyalanan, silinen, atlanan dosya sayıları) ve rapor ayrıntısındaki dosya adları. Tanılama kaydına dosya yolu, dosya adı ve kullanıcı adı yazılmaz; yalnız sayılar ve hata kodları yazılır.",
            "• **\"Kullanımda\" kaydı** (isteğe bağlı \"Başka yerde açık uyarısı\" açıksa): bir dosyayı kimin, hangi bilgisayarda açtığını göstermek için ortak klasöre yazılan kısa kayıt. Kayıtta dosya adı, Windows kullanıcı adı, bilgisayar adı ve saat bulunur; dosyanın içeriği bulunmaz. Kayıt dosya kapanınca silinir; Agrus Pusula beklenmeden kapanırsa 10 dakika sonra geçersiz sayılır. Kayıt sizin seçtiğiniz ortak klasörde durduğu için o klasöre erişen diğer kişiler (ve onların Agrus Pusula'sı) bu bilgileri görebilir. Bu seçenek kapalı başlar; siz açmadıkça bu kayıt yazılmaz. Bu kayıtta çalışanlarınızın Windows kullanıcı adları ve bilgisayar adları yer alır; bunlar kişisel veri olabilir. Kayıt yalnız bir dosyanın başka bir yerde açık olduğunu göstermek içindir ve BraviVo'e gönderilmez. Seçeneği açmadan önce çalışanlarınızı bu kayıt hakkında bilgilendirmek, veri sorumlusu olarak sizin yükümlülüğünüzdedir; Agrus Pusula çalışanlarınıza ayrıca bildirim göstermez.",
            "• **Yurt dışı aktarım onayı kaydı:** hedef bir bulut klasörüyse, görevi kurarken verdiğiniz onayın tarihi, saati, algılanan hizmetin adı, onayladığınız metnin sürümü ve hedef klasörün yolu. Bu kayıt yalnız bu bilgisayarda durur.",
        ]),
        new("Amaç",
        [
            "seçtiğiniz klasörlerin seçtiğiniz yerde güncel bir kopyasını tutmak ve silinen ya da üzerine yazılan dosyaların eski hallerini belirli süre geri getirilebilir bırakmak. Açık dosyanın üzerine yazmamak, hedefte elle yapılan bir değişikliğin üzerine yazmamak ve başka yerde açık dosyayı size göstermek de bu amacın parçasıdır. Yurt dışı aktarım onayı kaydının amacı, uyarıyı gördüğünüzü ve devam ettiğinizi belgelemektir.",
        ]),
        new("Nasıl gösterilir",
        [
            "Dosya adları ve yollar yalnız bu bilgisayarın ekranında, Eşitleme sayfalarında ve Geçmiş'teki eşitleme kayıtlarında görünür. Agrus Pusula sorun bildiriminin tanılama kaydına ve destek paketine dosya adı ya da yol eklemez. Ancak Eşitleme sayfası açıkken sorun bildirimine ekran görüntüsü eklerseniz, görüntüde dosya ve klasör yolları ile dosya adları görünebilir; bildirimi gönderdiğinizde bunlar BraviVo destek ekibine ulaşır (Sorun bildirimi aydınlatma metni). Eşitleme geçmişindeki raporlarda dosya adları ve yollar örtülmeden, olduğu gibi görünür ve saklanır; siz silene ya da görevi kaldırana kadar bu bilgisayarda kalır.",
        ]),
        new("Aktarım",
        [
            "BraviVo'e hiçbir veri gönderilmez: dosyalar, dosya adları, yollar, özetler ve kayıtlar BraviVo'e, Agrus'a, destek paketine ve tanılama kaydına gitmez; tek istisna, sorun bildirimine kendiniz eklediğiniz ve kendiniz gönderdiğiniz ekran görüntüsüdür (Nasıl gösterilir). Eşitleme için Agrus Pusula ek bir internet bağlantısı kurmaz; bağlantı yalnız ayrı metinlerde anlatılan güncelleme denetimi (ve girişli kipte Agrus bağlantısı) içindir. Veriler yalnız şu yerlerde bulunur: (1) bu bilgisayarda (görev tanımları, eşitleme kaydı, geçmiş); (2) sizin seçtiğiniz hedefte (başka bir klasör, NAS, başka bir sürücü, bulut klasörü).",
        ]),
        new("Drive ya da OneDrive gibi bir bulut klasörü hedefse (yurt dışına aktarım)",
        [
            "Hedef olarak Google Drive, OneDrive ya da benzeri bir hizmetin bilgisayarınızda eşitlenen klasörünü seçerseniz, o klasöre kopyalanan dosyaları o hizmetin kendi uygulaması kendi sunucularına yükler; bu sunucular yurt dışında bulunur. Müşterilerinize, çalışanlarınıza ya da başkalarına ait kişisel veri içeren dosyaların böyle bir klasöre konması 6698 sayılı Kanun'un 9. maddesi kapsamında **yurt dışına kişisel veri aktarımı sayılır**. Bu yüzden böyle bir hedefle görev kurarken Agrus Pusula size bir KVKK uyarısı gösterir (D-2) ve devam etmeniz için onayınızı ister. Onayınız tarih ve saatiyle, görevin adı ve hedef klasörün yoluyla bu bilgisayarda kaydedilir. Agrus Pusula bu bulut hizmetleriyle bağlantı kurmaz, hesabınıza erişmez, parolanızı ya da erişim belirtecinizi görmez; yükleme o hizmetin ve sizin sorumluluğunuzdadır. Aktarımın hukuka uygunluğunu sağlamak veri sorumlusu olarak sizin yükümlülüğünüzdedir. Bulut klasörünün algılanması: Agrus Pusula, hedef klasörün bir bulut hizmetiyle eşitlenip eşitlenmediğini bu bilgisayarda, yalnız okuyarak ve üç yolla anlamaya çalışır: (1) klasör, bir bulut istemcisinin Windows'a bildirdiği eşitleme klasörünün içindeyse; (2) klasör, OneDrive, Dropbox, Google Drive, iCloud ya da Box'ın bilinen klasörlerinden birinin içindeyse; (3) hedef sürücünün adı “Google Drive” ise. Bu kontrol, görevi her çalıştırmadan önce yinelenir; yeni bir bulut hizmeti algılanırsa görev, onayınız yenilenene kadar çalışmaz. Görevi kurarken “Bu klasör bir bulut hizmetiyle eşitleniyor” kutusunu siz de işaretleyebilirsiniz. **Agrus Pusula, klasörün bir bulut hizmetiyle eşitlenip eşitlenmediğini her zaman anlayamaz.** Yukarıdaki yollarla tanınmayan bir bulut istemcisi, sonradan başka bir yere taşınan bir klasör ya da sunucu tarafında bulutla eşitlenen bir ağ paylaşımı algılanamayabilir; algılanamayan klasörde, siz kutuyu işaretlemedikçe uyarı gösterilmez. Hedef klasörün bulut hizmetiyle eşitlenip eşitlenmediğini bilmek ve gerekirse kutuyu işaretlemek sizin sorumluluğunuzdadır.",
        ]),
        new("Saklama",
        [
            "Görev tanımları, eşitleme kaydı ve geçmiş, siz silene ya da eşitleme görevini kaldırana kadar bu bilgisayarda, Windows kullanıcınıza özel klasörde (%LOCALAPPDATA%\\BraviVo\\Pusula\\) durur. Silinen ya da üzerine yazılan dosyaların eski halleri, görevde seçtiğiniz süre boyunca (en az 1 gün; varsayılan ve “Yedek al” şablonunda 30 gün) hedefteki sürüm klasöründe tutulur; süre sonunda silinir. Bu bir yedek arşivi değildir. Yurt dışı aktarım onayı kaydı, ilgili görev kaldırılana kadar tutulur ve görevle birlikte silinir. Hedefe kopyalanmış dosyalar görevi kaldırmanızla silinmez; onların akıbetine siz karar verirsiniz. Agrus Pusula'yı kaldırırken \"Verileriniz de silinsin mi?\" sorusuna \"Evet\" derseniz Agrus Pusula'nın bu bilgisayardaki klasörü bütünüyle silinir; hedeflere kopyalanmış dosyalar silinmez.",
        ]),
        new("Kim işler",
        [
            "Veri sorumlusu Agrus Pusula'yı kullanan mali müşavirlik ofisidir. BraviVo bu verilere erişmez. Bulut klasörü hedefse o hizmetin sağlayıcısı kendi koşullarıyla ayrıca veri işleyen ya da veri sorumlusu olabilir.",
        ]),
        new("Haklarınız",
        [
            "KVKK md. 11 kapsamındaki başvurular ofise yapılır. BraviVo'in kendi aydınlatma metni ornek-yazilim.example/kvkk-aydinlatma.html sayfasındadır; kvkk@ornek-yazilim.example adresine yazabilirsiniz.",
        ]),
    ];
}
