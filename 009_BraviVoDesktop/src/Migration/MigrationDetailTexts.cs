/*
 * Holds fixed Turkish user-facing text for the migration details view: the label of the button
 * that opens it, and a read-only, ordered list of heading and body pairs. The pairs explain what
 * the move changed, how data was copied and re-encrypted, what happens to the old program and its
 * data backup, where updates now come from, and what stayed the same in the privacy notices. The
 * list is built once when the class is first used and is shared by every reader.
 */
namespace BraviVo.Desktop.Migration;

/// <summary>
/// Taşıma ayrıntıları penceresinin düğme metni ile başlık ve paragraf metinleri.
/// </summary>
public static class MigrationDetailTexts
{
    /// <summary>
    /// Taşıma ayrıntılarını açan düğmenin metni.
    /// </summary>
    public const string ButtonText = "Taşıma nasıl yapıldı?";

    /// <summary>
    /// Each entry is a (Heading, Body) pair, kept in display order. The bullet entries have an
    /// empty Heading and follow the data heading, whose own Body is empty. Any code that renders
    /// this list must therefore handle either part being empty.
    /// </summary>
    public static readonly IReadOnlyList<(string Heading, string Body)> Paragraphs =
    [
        ("Ne değişti:",
            "Uygulamanın adı, kurulum klasörü, veri klasörü, güncelleme adresi ve Başlat " +
            "menüsü kısayolları yeni ada geçti. Uygulamanın yaptığı iş ve ayarlarınız değişmedi."),
        ("Verileriniz:",
            ""),
        ("",
            "• Eski veri klasöründeki (%LOCALAPPDATA%\\BraviVo\\Asistan) bütün veriler " +
            "(sertifika defteri, tercihler, geçmiş, fatura şablonları ve bunların kayıtları) " +
            "yeni klasöre (%LOCALAPPDATA%\\BraviVo\\Pusula) kopyalandı."),
        ("",
            "• Windows veri koruma özelliğiyle şifrelenmiş alanlar (ör. sertifika defteri) eski " +
            "anahtarla çözülüp yeni anahtarla yeniden şifrelendi. Bu işlem yalnız bu bilgisayarda " +
            "yapıldı; veri başka yere gönderilmedi."),
        ("",
            "• Taşıma bittiğinde kayıt sayıları ve içerik özetleri karşılaştırıldı. Doğrulanamazsa eski uygulama " +
            "olduğu gibi kalır ve hiçbir şey silinmez; sorun bildirimi önerilir."),
        ("Eski uygulama:",
            "Taşıma doğrulanınca eski uygulama (e-Dönüşüm Asistanı) kendi kaldırıcısıyla kaldırılır; Windows " +
            "açılış kaydı ve kısayolları yenisine çevrilir. GİB aracı, kart sürücüleri, Java ve ArkSigner gibi resmî " +
            "programlara dokunulmaz."),
        ("Eski verinin yedeği:",
            "Eski veri klasörü Asistan.goc-<tarih> adıyla 30 gün saklanır, sonra SelsaNo tarafından silinir. " +
            "Bu 30 gün boyunca iki kopya vardır: bu iki kopya da aynı Windows kullanıcınıza bağlı korumayla " +
            "şifrelidir. Sertifika takibini kapatır ya da defteri silerseniz yedekteki kopya da silinir. Yedeği daha " +
            "erken silecek ayrı bir düğme yoktur."),
        ("Güncelleme adresi:",
            "Güncelleme artık yazilim.example/indir/pusula adresinden gelir. Eski adres bir süre yalnız geçiş " +
            "sürümünü sunar ve sonra kapanır."),
        ("Aydınlatma metinleri:",
            "Sertifika takibi, Güncelleme denetimi ve Sorun bildirimi metinlerinde yalnız uygulamanın adı, klasör yolu " +
            "ve adres değişti; içerikleri aynıdır ve verdiğiniz izinler yeniden sorulmaz.")
    ];
}
