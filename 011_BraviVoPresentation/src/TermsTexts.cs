/*
 * Holds the terms-of-use text in two variants: a base set under Version and an apps set under
 * AppsVersion. A bool flag passed to VersionFor, VersionLineFor, SectionsFor and PlainText chooses
 * between them. Sections rebuilds the base section list on every read and appends
 * OldProductsClause to section 11 when AppTexts.SupportEndNoticeEnabled is set. AppsSections reads
 * Sections once and derives the apps variant by each heading's number: it patches sections 1, 2,
 * 11, 12 and 13 and inserts AppsArticle right after section 9. PlainText flattens either variant
 * into newline-separated text without bold markers, and Accepts checks a stored version string
 * against both variants.
 */
namespace BraviVo.Presentation;

public static class TermsTexts
{
    /// <summary>
    /// Version number of the base text. VersionLine, VersionFor and Accepts all read it, so
    /// changing it also changes which stored acceptance values Accepts recognises.
    /// </summary>
    public const string Version = "1.1";
    /// <summary>
    /// Becomes the first line of PlainText output for both variants.
    /// </summary>
    public const string Title = "Agrus Pusula kullanım koşulları";

    /// <summary>Metnin onaylandığı gün; yazımda literal gün/ay/yıl kullanılır.</summary>
    public const string ApprovedDate = "28.10.2026";

    public const string AcceptLabel = "Agrus Pusula kullanım koşullarını okudum, kabul ediyorum.";
    public const string AcceptButton = "Kabul et";
    public const string ExitButton = "Çık";
    public const string CloseButton = "Kapat";
    public const string Link = "Kullanım koşulları";
    public const string WindowAutomationName = "Kullanım koşulları metni";

    /// <summary>
    /// Rebuilt on each read from the two constants, giving "Sürüm 1.1 · " followed by ApprovedDate.
    /// VersionLineFor returns it for the base variant.
    /// </summary>
    public static string VersionLine => $"Sürüm {Version} · {ApprovedDate}";

    /// <summary>
    /// Because it is static readonly rather than const, callers read its value from this type at
    /// run time instead of having it copied into them at compile time.
    /// </summary>
    public static readonly bool TermsApproved = true;

    /// <summary>
    /// These three members pick the apps variant when the flag is true and the base one otherwise.
    /// Passing the same flag to all of them keeps the version, the version line and the sections
    /// consistent.
    /// </summary>
    public static string VersionFor(bool apps) => apps ? AppsVersion : Version;
    public static string VersionLineFor(bool apps) => apps ? $"Sürüm {AppsVersion} · {AppsDate}" : VersionLine;
    /// <summary>
    /// Either branch hands back a freshly built List from a property getter, so each call costs a
    /// full rebuild and returns an instance no other caller holds.
    /// </summary>
    public static IReadOnlyList<TermsSection> SectionsFor(bool apps) => apps ? AppsSections : Sections;
    /// <summary>
    /// Compares ordinally and exactly against both version strings. "1.1" and "1.2" give true,
    /// while "1.0", "1.1 " or null give false; string == does not throw on null.
    /// </summary>
    public static bool Accepts(string accepted) => accepted == Version || accepted == AppsVersion;

    /// <summary>
    /// Version and date of the apps variant. C# constants may be declared after the members that
    /// use them, so their place below VersionFor has no effect.
    /// </summary>
    public const string AppsVersion = "1.2";
    public const string AppsDate = "04.11.2026";

    /// <summary>
    /// AppsSections joins this onto the end of section 1's last paragraph with a single space, so
    /// it reads as part of that paragraph rather than as a new one.
    /// </summary>
    private const string AppsScope =
        "BraviVo uygulamalarına ilişkin hükümler (madde 9/A), Uygulamalar özelliği kullanıma açıldığında " +
        "geçerli olur.";

    /// <summary>
    /// Inserted as the second paragraph of section 2, right after the first definition bullet. It
    /// carries the same bullet and bold markup as the entries around it.
    /// </summary>
    private const string AppsTerm =
        "• **BraviVo uygulaması:** BraviVo'in yayımladığı ve Agrus Pusula'nın içinde, kendi sekmesinde " +
        "açılan program (ör. Çetele, Beyanname Takibi). Ekranda bunlara “uygulama” denir. Bu koşullarda " +
        "“Uygulama” ya da “uygulama” sözü tek başına yalnız Agrus Pusula'yı anlatır; BraviVo'in öteki " +
        "programları her yerde “BraviVo uygulaması” diye anılır.";

    /// <summary>
    /// Replaces the first paragraph of section 11 in the apps variant. It starts with the same "1."
    /// so the "2." paragraph after it still follows on.
    /// </summary>
    private const string AppsUpdates =
        "1. Uygulama, yeni sürümleri BraviVo'in imzalı sürüm bilgisinden öğrenir; indirilen paket imzalı ve " +
        "doğrulanmıştır. Otomatik denetim yalnız verdiğiniz izinle çalışır (Güncelleme denetimi aydınlatma " +
        "metni). Bir BraviVo uygulaması kuruluyken BraviVo'in imzalı uygulama listesi, Node bileşeniyle " +
        "çalışan bir BraviVo uygulaması kuruluyken bu bileşenin imzalı sürüm bilgisi ise bu izinden " +
        "bağımsız olarak açılışta ve günde bir kez okunur (Güncelleme denetimi aydınlatma metni).";

    /// <summary>
    /// Becomes the only paragraph of section 12 in the apps variant, replacing the base paragraph
    /// entirely.
    /// </summary>
    private const string AppsPersonalData =
        "Kişisel verilerin işlenmesi ayrı aydınlatma metinlerinde anlatılır: Sertifika takibi, Güncelleme " +
        "denetimi, Sorun bildirimi, Eşitleme, (girişli kipte) Agrus bağlantısı ve her BraviVo uygulamasının " +
        "kendi aydınlatma metni (ör. Çetele aydınlatma metni). BraviVo'in kendi aydınlatma metni " +
        "ornek.example/kvkk-aydinlatma.html sayfasındadır. Bu koşullar aydınlatma metinlerinin yerine geçmez; " +
        "onlara aykırı bir hüküm taşımaz.";

    /// <summary>
    /// Appended after the two numbered paragraphs that section 13 already has, which is why it
    /// starts at "3.".
    /// </summary>
    private const string AppsComponents =
        "3. Uygulamayla ya da onun indirdiği bileşenlerle (veritabanı, Python ve Node bileşenleri) gelen açık " +
        "kaynak yazılımlar kendi lisanslarına tabidir; bu koşullar, o lisansların size tanıdığı hakları " +
        "kısıtlamaz. Microsoft bileşenleri (Python'un Windows derlemesindeki .exe, .dll ve .pyd dosyalarına " +
        "gömülü Microsoft kodu ve Microsoft Visual C++ çalışma kitaplığı) Microsoft'un yeniden dağıtım " +
        "koşullarına tabidir. Bu bileşenler bakımından da madde 4 fıkra 2'deki yasaklar, kanunun açıkça izin " +
        "verdiği durumlar saklı kalmak üzere uygulanır; bileşenlerdeki Microsoft telif, marka ve patent " +
        "bildirimleri değiştirilemez. LGPL lisanslı bileşenler (psycopg) bakımından ise madde 4 fıkra 2'deki " +
        "değiştirme ve tersine mühendislik yasağı uygulanmaz: bu bileşenleri değiştirebilir, değiştirilmiş " +
        "hâllerini Python bileşenine yeniden bağlayarak (eski hâllerinin yerine koyarak) kullanabilir ve bu " +
        "değişiklikler ile hatalarının ayıklanması için gereken ölçüde, psycopg'yi kullanan Python bileşeni " +
        "dahil tersine mühendislik yapabilirsiniz. Microsoft koduna ilişkin koşullar, LGPL lisanslı bileşenlerin " +
        "size tanıdığı hakları, Microsoft bildirimlerinin değiştirilmemesi dışında kısıtlamaz. Lisans " +
        "adları ve psycopg'nin kaynak kodu adresi Ayarlar › Hakkında › Lisanslar'da listelenir; lisans metinleri " +
        "ilgili bileşenin klasöründe durur.";

    /// <summary>
    /// Builds a new list of seventeen sections on each read, so the support-end flag is checked
    /// every time and no two callers share a list. Each read of AppsSections triggers one such
    /// rebuild.
    /// </summary>
    public static IReadOnlyList<TermsSection> Sections
    {
        get
        {
            // Paragraph strings carry light markup that every reader has to handle: "**" wraps
            // bold text and "•" starts a definition bullet. Numbered paragraphs carry their own
            // "1.", "2." prefixes; no code numbers them.
            var sections = new List<TermsSection>
            {
                new TermsSection("1. Taraflar ve kapsam",
                [
                    "Agrus Pusula (önceki adıyla e-Dönüşüm Asistanı), Windows bilgisayarlar için bir masaüstü uygulamasıdır. Uygulamayı BraviVo Muhasebe Bilgi Sistemleri Sanayi Ticaret Limited Şirketi (kısaca BraviVo) yayımlar:",
                    "**Unvan:** BraviVo Muhasebe Bilgi Sistemleri Sanayi Ticaret Limited Şirketi (kısaca BraviVo)",
                    "**Adres:** Örnek Mah. Deneme Cad. No: 1 Örnekkent",
                    "**Vergi dairesi ve numarası:** Örnekkent Vergi Dairesi, 0000000000",
                    "**E-posta:** iletisim@ornek.example",
                    "**KEP:** iletisim@kep.example",
                    "**Telefon:** 0 (555) 000 00 00",
                    "**Web sitesi:** ornek.example",
                    "Bu koşullar, Agrus Pusula'yı kuran ve kullanan herkese uygulanır. Uygulamayı kullanarak bu koşulları kabul etmiş olursunuz. Bu metinde \"siz\", uygulamayı kullanan kişiyi (ve onu kullandıran büro ya da işletmeyi) anlatır.",
                    "**Bu sürümün kapsamı.** Agrus Pusula 1.1'de girişsiz kip ve Eşitleme vardır. Girişli kip ve Agrus bağlantısı (madde 3 fıkra 2 ve 3, madde 6 fıkra 3, madde 10) ile GİB indirme (madde 8) bu sürümde yoktur; bu hükümler ilgili özellik kullanıma açıldığında geçerli olur. Eşitleme (madde 7) Agrus Pusula 1.1'den itibaren geçerlidir.",
                ]),
                new TermsSection("2. Tanımlar",
                [
                    "• **Uygulama:** Agrus Pusula masaüstü uygulaması ve onunla gelen bileşenler.",
                    "• **Girişsiz kip:** Agrus'a giriş yapmadan kullandığınız hâl.",
                    "• **Girişli kip:** Agrus hesabınızla giriş yaptığınız hâl.",
                    "• **Agrus:** BraviVo'in mali müşavirlik bürolarına sunduğu web platformu (agrus.ornek.example).",
                    "• **Büro:** Agrus'u kullanan mali müşavirlik bürosu.",
                    "• **Mükellef:** büronun hizmet verdiği işletme ya da kişi.",
                    "• **Resmî sistemler:** Gelir İdaresi Başkanlığı (GİB), e-Devlet, KEP ve diğer kamu kurumlarının sistemleri.",
                ]),
                new TermsSection("3. İki kip: girişsiz ve girişli",
                [
                    "1. **Girişsiz kip ücretsizdir.** Hesap gerektirmez. Bugünkü özellikler (e-imza hazırlığı, sertifika takibi, hesaplamalar, fatura şablonları ve diğerleri) bu kipte kullanılır ve Agrus'a hiçbir şey göndermez.",
                    "2. **Girişli kip Agrus aboneliğiyle çalışır.** Agrus'a bağlanan özellikler (Agrus aynası, Agrus'a dosya atma, hesaplama sonuçlarının Agrus'a yazılması, GİB indirme, işlem geçmişi, destek kaydı) için büronun geçerli bir Agrus aboneliği ve hesabınızın büro yöneticisi tarafından açılmış olması gerekir. Abonelik koşulları Agrus Kullanım Şartları'nda ve büronun BraviVo ile yaptığı sözleşmede yazılıdır.",
                    "3. Girişli kipte hem bu koşullar hem Agrus Kullanım Şartları geçerlidir. İkisi arasında çelişki olursa; Agrus hizmetinin sunulması, abonelik ve ücret konularında Agrus Kullanım Şartları, uygulamanın bilgisayarınızda yerel olarak kullanımı konusunda bu koşullar esas alınır.",
                ]),
                new TermsSection("4. Kullanım hakkı ve yasaklar",
                [
                    "1. BraviVo size Agrus Pusula'yı kendi işinizde kullanmanız için kişisel, devredilemez, münhasır olmayan bir kullanım hakkı verir. Hak, bu koşullara uyduğunuz sürece geçerlidir.",
                    "2. Programı izinsiz çoğaltmak, satmak, kiralamak, devretmek, değiştirerek dağıtmak ya da tersine mühendislikle çözmek yasaktır; kanunun açıkça izin verdiği durumlar saklıdır.",
                    "3. Uygulamayı ve Agrus bağlantısını yalnız hukuka uygun amaçla ve yetkili olduğunuz kayıtlar için kullanırsınız. Güvenlik önlemlerini aşmaya çalışmak, otomatik araçlarla Agrus'a olağan kullanımı aşan yük bindirmek ve başka birinin hesabını kullanmak yasaktır.",
                    "4. Kurulum dosyalarını ve güncellemeleri yalnız ornek.example/indir adresinden indirin. Başka bir yerden alınan ya da değiştirilmiş kopyaların güvenliğinden sorumlu değiliz.",
                ]),
                new TermsSection("5. Resmî işlemler",
                [
                    "1. Agrus Pusula resmî işlemleri sizin yerinize yapmaz. Uygulama, bilgisayarınızı e-imza ve resmî sistemlerle çalışacak biçimde **hazırlar** ve bazı işlemlerde yardımcı olur. Beyanname, fatura, e-defter, başvuru, imzalama ve benzeri işlemler resmî sistemlerde yapılır ve sorumluluğu size aittir.",
                    "2. Agrus Pusula kamu kurumlarının resmî uygulaması değildir; kurumlarla ortaklık ya da temsil ilişkisi yoktur. Kamu kurumu ve hizmet adları yalnız hizmeti tanımlamak için kullanılır.",
                    "3. Uygulama sizden e-imza **PIN'ini**, **işlem kodunuzu** ya da **özel anahtarınızı** istemez ve saklamaz. Bunları isteyen bir ekran gördüğünüzde işlemi durdurup bize bildirin.",
                    "4. Uygulamanın kart ve sertifika okuması, kartınızın ve sertifikanızın geçerliliğini garanti etmez. Sertifikanın sağlayıcısı ve geçerlilik süresi sağlayıcının kayıtlarına bağlıdır.",
                ]),
                new TermsSection("6. Hesaplamalar bilgi amaçlıdır",
                [
                    "1. Uygulamadaki hesaplamalar (vergi, gecikme zammı, ücret ve benzeri) bilgi amaçlıdır. Resmî bir makbuz, beyanname, bildirim ya da mali müşavirlik, hukuki ve vergisel danışmanlık yerine geçmez.",
                    "2. Oranlar, tutarlar ve kurallar mevzuata göre değişebilir. Sonucu resmî kaynaklarla karşılaştırmak ve kullanmadan önce denetlemek sizin sorumluluğunuzdadır.",
                    "3. Girişli kipte hesaplama sonuçları Agrus'a da yazılır (Agrus bağlantısı aydınlatma metnine bakın). Bu, sonucun doğruluğunu garanti etmez.",
                ]),
                new TermsSection("7. Eşitleme",
                [
                    "Bu madde Agrus Pusula 1.1'den itibaren geçerlidir; Agrus Pusula 1.0.0'da Eşitleme yoktur.",
                    "1. Eşitleme, seçtiğiniz klasörleri seçtiğiniz yere kopyalar. **Yedek yerine geçmez.** Verilerinizin yedeğinden siz sorumlusunuz.",
                    "2. İki yönlü eşitlemede bir yerde yapılan silme ya da değişiklik öbür yere yansıyabilir; Yansıt kipinde hedefte, kaynakta bulunmayan dosyalar silinir. Silinen ya da üzerine yazılan dosyalar, ayarladığınız süre boyunca (varsayılan 30 gün) hedefteki sürüm klasörüne gider. Bu koruma sınırlıdır: süre dolunca, klasör boşaltılınca ya da hedef cihazın kendi davranışı nedeniyle dosya geri getirilemeyebilir.",
                    "3. Hedef olarak Google Drive, OneDrive gibi bir bulut hizmetinin klasörünü seçerseniz dosyalar o hizmetin yurt dışındaki sunucularına yüklenebilir. Bu, kişisel veri içeren dosyalarda **yurt dışına aktarımdır.** Görev kurarken gösterilen KVKK uyarısını okuyup onaylarsınız; aktarımın hukuka uygunluğundan veri sorumlusu olarak siz sorumlusunuz.",
                    "4. Kopyalanan dosyaların içeriği BraviVo'e gönderilmez.",
                ]),
                new TermsSection("8. GİB indirme",
                [
                    "Bu madde, GİB indirme özelliği kullanıma açıldığında geçerlidir; Agrus Pusula 1.0.0'da GİB indirme yoktur.",
                    "1. GİB indirme özelliği, büronun kendi GİB hesabıyla beyanname ve tahakkuk belgelerini Agrus'a indirmeye yardım eder. İndirilen belge GİB'in o anda sunduğuna bağlıdır. GİB sistemindeki kesinti, değişiklik, erişim engeli ya da belge yokluğundan BraviVo sorumlu değildir.",
                    "2. Yalnız kendi hesabınızla ve yetkili olduğunuz mükellefler için kullanırsınız. GİB'in kullanım koşullarına uymak sizin sorumluluğunuzdadır.",
                    "3. GİB oturumunda gereken SMS doğrulama kodunu siz girersiniz. GİB kullanıcı kodu ve parolası Agrus'ta şifreli saklanır (Agrus bağlantısı aydınlatma metnine bakın).",
                    "4. İndirilen belge ile GİB'deki kayıt farklıysa GİB'deki kayıt esastır. İndirmenin tam ve güncel olduğunu denetlemek sizin sorumluluğunuzdadır.",
                    "5. Özelliğin hangi bürolara ve ne zaman açılacağını BraviVo belirler.",
                ]),
                new TermsSection("9. Fatura şablonları",
                [
                    "1. Uygulamayla tasarladığınız e-Fatura, e-Arşiv ve e-İrsaliye görünüm şablonlarının amaca uygunluğunu, seçtiğiniz entegratörde ve GİB'in belge görüntüleyicisinde denemek ve doğrulamak **sizin sorumluluğunuzdadır.** Şablon bir resmî belge değildir; belgenin kendisi XML'dir.",
                    "2. Şablonların altında \"Bu fatura Agrus Pusula ile tasarlandı.\" ibaresini ve ornek.example bağlantısını taşıyan sabit bir BraviVo kartı bulunur. Kart şablonun bir parçasıdır.",
                ]),
                new TermsSection("10. Agrus bağlantısı ve hizmet sürekliliği",
                [
                    "Bu madde, Agrus bağlantısı (girişli kip) kullanıma açıldığında geçerlidir; Agrus Pusula 1.0.0'da Agrus bağlantısı yoktur.",
                    "1. Girişli kip Agrus'un çalışmasına, internet bağlantınıza ve büronuzun aboneliğine bağlıdır. Agrus'un kesintisiz ya da hatasız çalışacağını garanti etmeyiz. Bakım, güncelleme, yedekten geri yükleme ve elimizde olmayan sebeplerle Agrus zaman zaman kullanılamayabilir.",
                    "2. Agrus bağlantısı kesilirse girişsiz kipteki özellikler çalışmaya devam eder. Agrus aynasındaki evrak kopyası, Agrus'a 7 gün bağlanılmazsa kilitlenir (aydınlatma metni \"Agrus aynası\" bölümüne bakın).",
                    "3. Büro yöneticisi bir bilgisayarı ya da hesabı iptal edebilir. İptal, çevrimdışı bir bilgisayardaki dosyaların silindiği anlamına gelmez.",
                    "4. Girişli kip için belirli bir erişilebilirlik oranı, kesinti ya da onarım süresi taahhüt etmeyiz. Planlı bakımları, mümkün olduğunda önceden duyurmaya çalışırız.",
                ]),
                new TermsSection("11. Güncellemeler ve desteğin sona ermesi",
                [
                    "1. Uygulama, yeni sürümleri BraviVo'in imzalı sürüm bilgisinden öğrenir; indirilen paket imzalı ve doğrulanmıştır. Otomatik denetim yalnız verdiğiniz izinle çalışır (Güncelleme denetimi aydınlatma metni).",
                    "2. Yeni sürümler kademeli dağıtılır: önce sınırlı bir gruba, sonra herkese. Ayın 20. ile 26. günleri arasında (beyanname haftası) kritik güvenlik güncellemeleri dışında otomatik kurulum yapılmaz.",
                ]),
                new TermsSection("12. Kişisel veriler",
                [
                    "Kişisel verilerin işlenmesi ayrı aydınlatma metinlerinde anlatılır: Sertifika takibi, Güncelleme denetimi, Sorun bildirimi, Eşitleme ve (girişli kipte) Agrus bağlantısı. BraviVo'in kendi aydınlatma metni ornek.example/kvkk-aydinlatma.html sayfasındadır. Bu koşullar aydınlatma metinlerinin yerine geçmez; onlara aykırı bir hüküm taşımaz.",
                ]),
                new TermsSection("13. Fikri mülkiyet ve üçüncü taraf bileşenler",
                [
                    "1. Uygulamanın yazılımı, tasarımı, adı ve logosu BraviVo'e aittir. Sizin girdiğiniz kayıtlar size (ya da büronuza) aittir.",
                    "2. Uygulama üçüncü taraf bileşenler kullanır; lisansları Ayarlar › Hakkında altında listelenir. Resmî programlar, kart sürücüleri, Java ve uzaktan destek aracı gibi paketleri uygulama yalnız kurulumda yardım amacıyla gösterir veya kurar; bunların lisans sözleşmesi sağlayıcılarına aittir ve ayrıca onlarca kabul edilir.",
                ]),
                new TermsSection("14. Sorumluluğun sınırı",
                [
                    "1. Agrus Pusula \"olduğu gibi\" sunulur. Kesintisiz ya da hatasız çalışacağını, belirli bir amaca uygun olacağını ya da resmî sistemlerle her zaman uyumlu kalacağını garanti etmeyiz.",
                    "2. Uygulamanın kullanımından doğan zararlar için sorumluluğumuz, kanunun izin verdiği ölçüde, doğrudan zararlarla sınırlıdır. Girişli kipte sorumluluğumuz ayrıca, zararın doğduğu tarihten önceki 12 ay içinde Agrus aboneliği için gerçekten ödediğiniz bedellerin toplamıyla sınırlıdır. Abonelik bedeli ödenmemişse (ör. ücretsiz kullanım ya da deneme döneminde) girişli kipte de girişsiz kip hükmü uygulanır. Girişsiz kip ücretsizdir; bu kipte kastımız ya da ağır kusurumuz dışında sorumluluk kabul etmeyiz.",
                    "3. Dolaylı zararlardan, kâr kaybından, yedeği alınmamış verinin kaybından (verilerinizi yedeklemek sizin sorumluluğunuzdadır, madde 7) ve resmî makamlarca size ya da mükelleflerinize uygulanan vergi cezası, usulsüzlük cezası ve gecikme zammı gibi kalemlerden, kastımız ya da ağır kusurumuz bulunmadıkça sorumlu değiliz.",
                    "4. Bu maddedeki sınırlar, kastımız ya da ağır kusurumuzla doğan zararlarda uygulanmaz. Tüketici sayılan kullanıcılar bakımından 6502 sayılı Tüketicinin Korunması Hakkında Kanun'un emredici hükümleri saklıdır; bu maddedeki sınırlar o hükümlere aykırı olduğu ölçüde uygulanmaz.",
                    "5. Bu madde yalnız BraviVo'in sorumluluğunu sınırlar; resmî işlemlerin, beyannamelerin ve belgelerin sorumluluğu size (ya da büronuza) aittir (madde 5, 6, 8, 9).",
                ]),
                new TermsSection("15. Değişiklikler ve yeniden kabul",
                [
                    "1. Bu koşullar gerektiğinde güncellenir. Güncel metin uygulamada Ayarlar › Hakkında altındadır; sürüm numarası ve tarihi yazılıdır.",
                    "2. Esaslı bir değişiklikte uygulama yeni metni gösterir ve devam etmeniz için yeniden kabul ister. Esaslı değişiklik; ücret ya da abonelik koşullarını, sorumluluğun sınırını, uygulanacak hukuku ve yetkili mahkemeyi, kişisel verilerin Agrus'a gönderilmesine ilişkin sözleşme hükümlerini değiştiren veya uygulamanın kapsamını sizin aleyhinize önemli ölçüde daraltan değişikliktir. Yazım düzeltmeleri, iletişim bilgisi değişiklikleri, mevzuata uyum için zorunlu düzeltmeler ve sizin aleyhinize olmayan değişiklikler esaslı sayılmaz. Yeni koşulları kabul etmezseniz Agrus'a bağlı (girişli) özellikleri kullanamazsınız; girişsiz kipteki özellikler, kabul ettiğiniz son koşullarla çalışmaya devam eder. Verileriniz kendiliğinden silinmez.",
                    "3. Betadan çıkış sürümü olan 1.0.0'da, mevcut kullanıcılardan bu koşullar uygulama içinde bir kez kabul ettirilir. Koşulları kabul etmezseniz uygulamayı kullanmaya devam edemezsiniz; uygulamayı kaldırabilirsiniz. Bilgisayarınızdaki verileriniz kendiliğinden silinmez.",
                ]),
                new TermsSection("16. Uygulanacak hukuk ve yetki",
                [
                    "Bu koşullara Türkiye Cumhuriyeti hukuku uygulanır. Uyuşmazlıklarda Karabük mahkemeleri ve icra daireleri yetkilidir. Tüketici sayılan kullanıcıların, 6502 sayılı Tüketicinin Korunması Hakkında Kanun'a göre tüketici hakem heyetlerine ve tüketici mahkemelerine başvuru hakları saklıdır; bu kullanıcılar bakımından yetki ve görev, anılan Kanun'un emredici hükümlerine göre belirlenir.",
                ]),
                new TermsSection("17. İletişim",
                [
                    "Sorularınız için iletisim@ornek.example adresine yazabilir ya da 0 (555) 000 00 00 numaralı telefonu arayabilirsiniz. Destek iletisine şifre, PIN ya da T.C. kimlik numarası yazmayın.",
                ]),
            };

            // The flag is read on every access, so changing it affects the next list built, not
            // lists already handed out.
            if (AppTexts.SupportEndNoticeEnabled)
            {
                // Finds the section by its heading prefix using ordinal comparison, which is
                // independent of culture. The heading must keep its "11." prefix; otherwise
                // FindIndex returns -1 and the indexer on the next line throws.
                var index = sections.FindIndex(s => s.Heading.StartsWith("11.", StringComparison.Ordinal));
                // The with expression copies the section with a new paragraph list: the old
                // paragraphs followed by OldProductsClause. That copy replaces the original entry
                // at the same index.
                sections[index] = sections[index] with { Paragraphs = [.. sections[index].Paragraphs, OldProductsClause] };
            }
            return sections;
        }
    }

    /// <summary>
    /// Numbered "3." because it follows section 11's two numbered paragraphs. In the apps variant
    /// it stays last, since AppsUpdates replaces only the first paragraph.
    /// </summary>
    private const string OldProductsClause =
        "3. **Eski masaüstü ürünler:** Z Raporu, Damga Vergisi Defteri, Karar Defteri ve Mali Muhasebe " +
        "masaüstü sürümlerinin desteği ve güncellemesi sona erecektir; bitiş tarihi ayrıca duyurulacaktır. " +
        "Mevcut kurulumlar bilgisayarınızda kalır ve verileriniz silinmez; yeni kurulum yapılamaz. Bitiş " +
        "tarihinden sonra eski sürüm güncellenmez. Güncelleme almayan yazılımda yeni güvenlik açıklarının " +
        "kapanmayacağını bilir, verilerinizi yedeklersiniz.";

    /// <summary>
    /// Reads Sections once per access, so whatever that getter adds, such as the section 11 clause,
    /// carries into this variant. The result has one more section than the base list, with 9/A
    /// between 9 and 10.
    /// </summary>
    private static IReadOnlyList<TermsSection> AppsSections
    {
        get
        {
            // A fresh list per read, filled in the same order as Sections.
            var sections = new List<TermsSection>();
            foreach (var section in Sections)
            {
                // Takes the text before the first dot of the heading: "11. Güncellemeler ve
                // desteğin sona ermesi" gives "11" and "9. Fatura şablonları" gives "9". Every
                // heading in Sections has a dot; a heading without one would make IndexOf return
                // -1 and the range would throw.
                var number = section.Heading[..section.Heading.IndexOf('.', StringComparison.Ordinal)];
                // Sections whose number has no case here pass through unchanged. Section 1 has ten
                // paragraphs: Take keeps the first nine, and the tenth is rebuilt with a space and
                // AppsScope after it, so the count stays ten.
                var replacement = number switch
                {
                    "1" => section with
                    {
                        Paragraphs =
                        [
                            .. section.Paragraphs.Take(section.Paragraphs.Count - 1),
                            section.Paragraphs[^1] + " " + AppsScope,
                        ],
                    },
                    // "Uygulama" adının yalnız Agrus Pusula'da kalmasının gerekçesi tanım maddesine yazılır.
                    "2" => section with { Paragraphs = [section.Paragraphs[0], AppsTerm, .. section.Paragraphs.Skip(1)] },
                    "11" => section with { Paragraphs = [AppsUpdates, .. section.Paragraphs.Skip(1)] },
                    "12" => section with { Paragraphs = [AppsPersonalData] },
                    "13" => section with { Paragraphs = [.. section.Paragraphs, AppsComponents] },
                    _ => section,
                };
                // Each section is added in its original order, so the base numbering is unchanged
                // and only the extra article is new.
                sections.Add(replacement);
                // Yeni madde (9/A) ilgili bölümün hemen ardından gelir; numaralar değişmediği için çapraz
                // metin atıfları ("madde 12'de", "madde 10'da") doğru yere denk gelir.
                if (number == "9")
                {
                    // The same AppsArticle instance goes into every list this getter builds; it is
                    // not rebuilt per read.
                    sections.Add(AppsArticle);
                }
            }
            return sections;
        }
    }

    /// <summary>
    /// Defaults to the base variant when no argument is given.
    /// </summary>
    public static string PlainText(bool apps = false)
    {
        // For apps = true the text starts with Title, a newline and "Sürüm 1.2 · " followed by
        // AppsDate; for false it uses VersionLine.
        var sb = new System.Text.StringBuilder(Title).Append('\n').Append(VersionLineFor(apps));
        // Uses the same flag as the version line, so the heading and body always come from one
        // variant.
        foreach (var section in SectionsFor(apps))
        {
            // A blank line separates each section from the text before it, and each paragraph then
            // goes on its own line under the heading.
            sb.Append("\n\n").Append(section.Heading);
            foreach (var paragraph in section.Paragraphs)
            {
                // Removes every "**", both opening and closing, so "**Unvan:** BraviVo…" becomes
                // "Unvan: BraviVo…". Bullets, quotes and single asterisks stay as they are.
                sb.Append('\n').Append(paragraph.Replace("**", "", StringComparison.Ordinal));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Static readonly initializers run when the type is initialised, before any member body runs,
    /// so AppsSections can use this field even though it is declared further down. Its opening
    /// paragraph has no number and the numbered ones follow the "1." style of the other articles.
    /// </summary>
    private static readonly TermsSection AppsArticle = new(
        "9/A. BraviVo uygulamaları",
        [
            "Bu madde, Uygulamalar özelliği kullanıma açıldığında geçerlidir.",
            "1. BraviVo uygulamaları Agrus Pusula'nın içinde, Windows'un yalıttığı bir ortamda çalışır; " +
            "Agrus Pusula olmadan çalışmaz. BraviVo uygulamalarını yalnız BraviVo yayımlar. Agrus " +
            "Pusula yalnız BraviVo yayın imzasıyla doğrulanan BraviVo uygulaması paketlerini kurar ve " +
            "günceller.",
            "2. Kurulumda onay penceresi BraviVo uygulamasının istediği izinleri gösterir. Zorunlu izinler " +
            "olmadan BraviVo uygulaması kurulmaz; isteğe bağlı izinleri vermeyebilirsiniz. Yeni izin istemeyen " +
            "güncellemeler sorulmadan kurulur; yeni izin isteyen güncelleme onayınız olmadan kurulmaz. Madde 11 " +
            "fıkra 2'deki beyanname haftası kuralı BraviVo uygulamalarının güncellemelerine de uygulanır.",
            "3. BraviVo, güvenlik ya da hata nedeniyle bir BraviVo uygulamasını yayından kaldırabilir ya da " +
            "belirli sürümlerini kapatabilir. Kapatılan sürüm bilgisayarınızda başlatılmaz; verilerinize dokunulmaz.",
            "4. BraviVo uygulamasına girdiğiniz kayıtlar size, büronuza ya da işletmenize aittir ve bu " +
            "bilgisayarda durur. BraviVo uygulamasını kaldırdığınızda verileriniz bu bilgisayarda kalır; " +
            "“Verilerimi sil” ile silinir ve bu silme geri alınamaz. Verilerinizin yedeğinden siz sorumlusunuz.",
            "5. Her BraviVo uygulamasının kişisel verileri nasıl işlediği kendi aydınlatma metninde anlatılır " +
            "(madde 12).",
            "6. Madde 4, 5, 6, 13 ve 14 BraviVo uygulamalarına da uygulanır; BraviVo uygulamaları " +
            "“olduğu gibi” sunulur.",
        ]);
}
