/*
 * Gives each diagnostic code a stable string identifier and a Turkish explanation for the user
 * interface. Callers pass codes around as plain strings, such as the Kod of EsitlemeHatasi. The
 * constants are keys into the private Texts dictionary. Hepsi exposes that key set, and Aciklama
 * turns any code, known or not, into display text. Adding a code needs both a constant and a Texts
 * entry, or Aciklama shows the generic fallback for it.
 */
namespace BraviVo.Esitleme;

/// <summary>
/// Arayüz için insan dilinde açıklamalı tanılama kodları.
/// </summary>
public static class EsitKodlari
{
    /// <summary>
    /// Codes in this first group have texts about the chosen folders, task name, folder pairs,
    /// schedule, retention period and template. The values are const, so callers compiled against
    /// this class embed them and must be rebuilt if a value changes.
    /// </summary>
    public const string KaynakYok = "ESIT_KAYNAK_YOK";
    public const string HedefYok = "ESIT_HEDEF_YOK";
    public const string YolGecersiz = "ESIT_YOL_GECERSIZ";
    public const string YolUzun = "ESIT_YOL_UZUN";
    public const string KorunanKlasor = "ESIT_KORUNAN_KLASOR";
    public const string KlasorIcIce = "ESIT_KLASOR_ICICE";
    public const string AyniKlasor = "ESIT_AYNI_KLASOR";
    public const string SurucuKoku = "ESIT_SURUCU_KOKU";
    public const string GorevAdiGecersiz = "ESIT_GOREV_ADI_GECERSIZ";
    public const string CiftYok = "ESIT_CIFT_YOK";
    public const string HedefCakismasi = "ESIT_HEDEF_CAKISMASI";
    public const string Dongu = "ESIT_DONGU";
    public const string ZamanlamaGecersiz = "ESIT_ZAMANLAMA_GECERSIZ";
    public const string SurumSuresiGecersiz = "ESIT_SURUM_SURESI_GECERSIZ";
    public const string SablonKipUyumsuz = "ESIT_SABLON_KIP_UYUMSUZ";

    /// <summary>
    /// Codes from here on have texts about single files and runs: skipped items, open or changed
    /// files, conflicts, missing baselines, verification results, network, queueing, disk space,
    /// cancellation and unexpected failures.
    /// </summary>
    public const string BaglantiAtlandi = "ESIT_BAGLANTI_ATLANDI";
    public const string SifreliAtlandi = "ESIT_SIFRELI_ATLANDI";
    public const string BuluttaAtlandi = "ESIT_BULUTTA_ATLANDI";
    public const string BuluttaSorulacak = "ESIT_BULUTTA_SORULACAK";
    public const string GecersizAd = "ESIT_GECERSIZ_AD";
    public const string AdCakismasi = "ESIT_AD_CAKISMASI";
    public const string AdSuphesi = "ESIT_AD_SUPHELI";
    public const string ErisimYok = "ESIT_ERISIM_YOK";
    public const string DosyaAcik = "ESIT_DOSYA_ACIK";
    public const string YeniDegisti = "ESIT_YENI_DEGISTI";
    public const string HedefteDegismis = "ESIT_HEDEFTE_DEGISMIS";
    public const string BaskaYerdeAcik = "ESIT_BASKA_YERDE_ACIK";
    public const string KlasorOkunamadi = "ESIT_KLASOR_OKUNAMADI";
    public const string IkiTarafaDegismis = "ESIT_IKI_TARAFA_DEGISMIS";
    public const string IlkCalisma = "ESIT_ILK_CALISMA";
    /// <summary>
    /// Its text says a difference of exactly one hour was treated as the same.
    /// </summary>
    public const string SaatFarki = "ESIT_SAAT_FARKI";
    /// <summary>
    /// These three codes have texts for three conflict outcomes: both copies kept; the newer copy
    /// won and the old one was kept; a change on one side and a delete on the other resolved by
    /// restoring the file.
    /// </summary>
    public const string Cakisma = "ESIT_CAKISMA";
    public const string CakismaYeniKazandi = "ESIT_CAKISMA_YENI_KAZANDI";
    public const string CakismaDegisimSilme = "ESIT_CAKISMA_DEGISIM_SILME";
    public const string HedefteFazlalik = "ESIT_HEDEFTE_FAZLALIK";
    public const string TabanYok = "ESIT_TABAN_YOK";
    public const string VeritabaniHaric = "ESIT_VERITABANI_HARIC";
    public const string DegisimYuksek = "ESIT_DEGISIM_YUKSEK";
    public const string KaynakBos = "ESIT_KAYNAK_BOS";
    public const string HedefBos = "ESIT_HEDEF_BOS";
    public const string KapaninceEsitlenecek = "ESIT_KAPANINCA_ESITLENECEK";
    public const string SurumIsaretsiz = "ESIT_SURUM_ISARETSIZ";
    public const string SurumAdUymuyor = "ESIT_SURUM_AD_UYMUYOR";
    public const string DogrulamaFarkli = "ESIT_DOGRULAMA_FARKLI";
    public const string DogrulamaHedefYok = "ESIT_DOGRULAMA_HEDEF_YOK";
    public const string DogrulamaBoyut = "ESIT_DOGRULAMA_BOYUT";
    public const string DogrulamaOkunamadi = "ESIT_DOGRULAMA_OKUNAMADI";
    public const string AgYok = "ESIT_AG_YOK";
    public const string KuyrukZamanAsimi = "ESIT_KUYRUK_ZAMAN_ASIMI";
    public const string OnayGerekli = "ESIT_ONAY_GEREKLI";
    public const string DiskDolu = "ESIT_DISK_DOLU";
    public const string Iptal = "ESIT_IPTAL";
    public const string ArgumanGecersiz = "ESIT_ARGUMAN_GECERSIZ";
    public const string GorevCalisiyor = "ESIT_GOREV_CALISIYOR";
    public const string GorevYok = "ESIT_GOREV_YOK";
    public const string Beklenmedik = "ESIT_BEKLENMEDIK";
    public const string CokBuyuk = "ESIT_COK_BUYUK";

    /// <summary>
    /// Keys are the code strings compared ordinally, so lookups are case-sensitive and
    /// culture-independent. The indexer initializer overwrites instead of throwing on a repeated
    /// key, so two constants sharing one string value would silently keep only the later text. The
    /// values must stay distinct. Nothing here modifies the dictionary after construction, so
    /// concurrent readers see a consistent table.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        [KaynakYok] = "Kaynak klasöre ulaşılamıyor.",
        [HedefYok] = "Hedef klasöre ulaşılamıyor.",
        [YolGecersiz] = "Klasör yolu geçerli değil.",
        [YolUzun] = "Yol çok uzun.",
        [KorunanKlasor] = "Bu klasör korunan bir sistem ya da Pusula klasörüdür.",
        [KlasorIcIce] = "Kaynak ve hedef klasör birbirinin içinde olamaz.",
        [AyniKlasor] = "Kaynak ve hedef aynı klasör olamaz.",
        [SurucuKoku] = "Sürücünün ya da paylaşımın tamamı seçildi.",
        [GorevAdiGecersiz] = "Görev adı geçerli değil.",
        [CiftYok] = "Görevde en az bir klasör çifti olmalı.",
        [HedefCakismasi] = "İki klasör çifti aynı hedefe yazıyor.",
        [Dongu] = "Klasör çiftleri birbirini döngüye sokuyor.",
        [ZamanlamaGecersiz] = "Zamanlama geçerli değil.",
        [SurumSuresiGecersiz] = "Eski hâlleri saklama süresi en az 1 gün olmalı.",
        [SablonKipUyumsuz] = "\"Yedek al\" şablonu yalnız Güncelle kipiyle kullanılır.",
        [BaglantiAtlandi] = "Bağlantı klasörü ya da dosyası izlenmedi.",
        [SifreliAtlandi] = "Şifreli (EFS) dosya atlandı.",
        [BuluttaAtlandi] = "Yalnızca bulutta duran dosya atlandı.",
        [BuluttaSorulacak] = "Yalnızca bulutta duran dosya için sorulacak.",
        [GecersizAd] = "Geçersiz dosya adı atlandı.",
        [AdCakismasi] = "Yalnız büyük/küçük harfle ayrışan ad atlandı.",
        [AdSuphesi] = "Yalnız i/ı/I/İ farkıyla ayrışan adlar atlandı.",
        [ErisimYok] = "Erişim yok.",
        [DosyaAcik] = "Dosya açık; sonraki çalışmada denenecek.",
        [YeniDegisti] = "Dosya az önce değişti; sonraki çalışmada denenecek.",
        [HedefteDegismis] = "Hedefte değişmiş; dokunulmadı.",
        [BaskaYerdeAcik] = "Dosya başka bir yerde açık.",
        [KlasorOkunamadi] = "Klasör okunamadı; içindeki dosyalara dokunulmadı.",
        [IkiTarafaDegismis] = "İki tarafta da değişmiş; kaynak kazandı, eski hâli saklandı.",
        [IlkCalisma] = "İlk çalışma; kaynak kazandı, eski hâli saklandı.",
        [SaatFarki] = "Saat farkı (1 saat) nedeniyle aynı sayıldı.",
        [Cakisma] = "Çakışma var, iki kopya da saklandı.",
        [CakismaYeniKazandi] = "Çakışma var, yeni olan kazandı, eski hâli saklandı.",
        [CakismaDegisimSilme] = "Bir yanda değişip öbür yanda silinen dosya geri yüklendi.",
        [HedefteFazlalik] = "Hedefte kaynakta olmayan dosya var; Güncelle kipi silmez.",
        [TabanYok] = "Önceki çalışma kaydı yok ya da bozuk; hiçbir silme yayılmadı.",
        [VeritabaniHaric] = "Veritabanı dosyaları varsayılan olarak dışarıda tutuldu.",
        [DegisimYuksek] = "Dosyaların olağan dışı büyük bir bölümü değişti.",
        [KaynakBos] = "Kaynak klasör boş görünüyor.",
        [HedefBos] = "Hedef klasör boş görünüyor.",
        [KapaninceEsitlenecek] = "Dosya kapanınca eşitlenecek.",
        [SurumIsaretsiz] = "Sürüm klasörü işaretsiz; temizlenmedi.",
        [SurumAdUymuyor] = "Sürüm klasöründeki bu ad tarih kalıbına uymuyor; dokunulmadı.",
        [DogrulamaFarkli] = "Kopya kaynakla aynı değil.",
        [DogrulamaHedefYok] = "Kopya hedefte yok.",
        [DogrulamaBoyut] = "Kopyanın boyutu farklı.",
        [DogrulamaOkunamadi] = "Doğrulama için okunamadı.",
        [AgYok] = "Ağ bağlantısı yok.",
        [KuyrukZamanAsimi] = "Başka bir eşitleme çalıştığı için sırada bekledi.",
        [OnayGerekli] = "Devam etmek için onay gerekir.",
        [DiskDolu] = "Hedefte yeterli boş yer yok.",
        [Iptal] = "Çalışma durduruldu.",
        [ArgumanGecersiz] = "Çalıştırma isteği geçerli değil.",
        [GorevCalisiyor] = "Bu görev zaten çalışıyor.",
        [GorevYok] = "Görev bulunamadı.",
        [Beklenmedik] = "Beklenmedik bir hata oldu; çalışma durdu.",
        [CokBuyuk] = "Klasörde çok fazla dosya var; görevi bölün.",
    };

    /// <summary>
    /// This is a live view of the dictionary keys, so a constant without a Texts entry does not
    /// appear here. The Dictionary contract does not fix the enumeration order.
    /// </summary>
    public static IReadOnlyCollection<string> Hepsi => Texts.Keys;

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key. For example,
    /// Aciklama("ESIT_AG_YOK") returns "Ağ bağlantısı yok.", while Aciklama("esit_ag_yok") and
    /// Aciklama(null) both return "Bilinmeyen durum.", since ordinal matching does not fold case.
    /// </summary>
    public static string Aciklama(string? kod) =>
        kod is not null && Texts.TryGetValue(kod, out var aciklama) ? aciklama : "Bilinmeyen durum.";
}
