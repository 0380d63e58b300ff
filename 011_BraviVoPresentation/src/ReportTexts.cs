/*
 * Holds the Turkish wording of the problem-report window: labels, hints, status lines and the
 * privacy notice. The two notice releases are built at compile time from shared constant parts and
 * differ only in the data section. Notice and ScreenshotNoteFor take the same synchronization
 * flag, so the notice and the screenshot note always describe the same release. Prepared and
 * ChannelFailed build the message shown after the report file exists, worded for the chosen
 * channel.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// The short text the buttons and lines of the problem report say, and that the privacy text says.
/// </summary>
public static class ReportTexts
{
    public const string Title = "Sorun bildir";
    public const string Lead =
        "Bildirim, sorunu BraviVo destek ekibine anlatır. Dosya bu bilgisayarda hazırlanır; siz göndermedikçe hiçbir yere gitmez.";
    public const string DescriptionLabel = "Ne oldu? Ne yapmaya çalışıyordunuz?";
    public const string DescriptionName = "Sorunun açıklaması";
    public const string DescriptionRequired = "Ne olduğunu kısaca yazın; bildirim açıklamayla birlikte gönderilir.";
    /// <summary>
    /// The hint warns before typing; MaskNote below tells what the description mask still covers if
    /// such values are typed anyway.
    /// </summary>
    public const string DescriptionHint = "Şifre, PIN ya da T.C. kimlik numarası yazmayın.";

    public const string MaskNote =
        "Kimlik, vergi, IBAN, kart ve telefon numaraları, e-posta adresleri ve şifre ya da PIN değerleri gönderilmeden \u201C••••\u201D olur; klasör yolundaki kullanıcı adınız \u201C•••\u201D olur.";
    public const string PrivacyLine = "Gönderdiğiniz bilgiler yalnız sorununuzu çözmek için kullanılır.";
    public const string PrivacyLink = "Sorun bildirimi aydınlatma metni";
    public const string PrivacyTitle = "Sorun bildirimi · aydınlatma metni";

    /// <summary>
    /// This label repeats the first line of PrivacyNotice, which is written out rather than built
    /// from this constant, so a new version must be changed in both places.
    /// </summary>
    public const string PrivacyVersion = "Sürüm 1.0 · 30.09.2026";

    /// <summary>
    /// Likewise repeated as the first line of PrivacyNoticeSync; keep the two in step.
    /// </summary>
    public const string PrivacyVersionSync = "Sürüm 1.1 · 04.11.2026";

    // Donmuş metin parçaları, derleyici birleştirsin diye sabit.
    private const string NoticeWhat =
        "Ne yapılır: Sorun bildir penceresinde yazdığınız açıklama, isterseniz Calvavia Pusula penceresinin ekran görüntüsü " +
        "ve son 24 saatin tanılama kaydı bu bilgisayarda tek bir dosyada toplanır. Dosyayı BraviVo destek ekibine e-postayla " +
        "ya da WhatsApp'la siz gönderirsiniz; Calvavia Pusula hiçbir şeyi kendiliğinden göndermez.";
    /// <summary>
    /// The data section of the release without synchronization. Its screenshot sentence names only
    /// the card holder's name as hidden, and it has no warning that other page content can show.
    /// </summary>
    private const string NoticeData =
        "Hangi veriler işlenir: açıklamanız (T.C. kimlik, vergi, IBAN, kart ve telefon numaraları, e-posta adresleri ve şifre ya da " +
        "PIN değerleri gönderilmeden “••••” olur), Calvavia Pusula'nın ve Windows'un sürümü, bildirim kodu, bulunan sorunun kodu, " +
        "bileşen sürümleri ve kontrol kodları. Ekran görüntüsünde kart sahibinin adı gizlenir; tanılama kaydında PIN, T.C. kimlik, " +
        "sertifika sahibi ve kullanıcı klasörü yazılmaz ya da gizlenir. Gönderdiğinizde e-posta adresiniz ya da telefon numaranız " +
        "da destek ekibine ulaşır.";
    /// <summary>
    /// Purpose, retention, controller and rights, shared unchanged by both releases. Paragraphs
    /// inside it are split by "\n\n", the same separator used between the parts when the notices
    /// are joined.
    /// </summary>
    private const string NoticeRest =
        "Amaç: yalnız bildirdiğiniz sorunu çözmek ve size dönmek.\n\n" +
        "Saklama: Dosya bu bilgisayarda Calvavia Pusula'nın yerel klasöründeki “Sorun bildirimleri” klasöründe durur ve " +
        "14 gün sonra silinir. Destek ekibine ulaşan bildirim sorun çözülene kadar saklanır.\n\n" +
        "Kim işler: Veri sorumlusu BraviVo'tir (destek.example). E-posta ya da WhatsApp'la gönderdiğinizde ileti seçtiğiniz " +
        "hizmetin sunucularından geçer.\n\n" +
        "Haklarınız: KVKK md. 11 kapsamındaki haklarınız ve başvuru yolları destek.example/kvkk-aydinlatma.html sayfasındadır; " +
        "bilgi@destek.example adresine yazabilirsiniz.";
    /// <summary>
    /// The data section of the synchronization release. It lists the certificate-book fields hidden
    /// in the screenshot and warns that the rest of the open page, such as sync file and folder
    /// paths, may appear.
    /// </summary>
    private const string NoticeDataSync =
        "Hangi veriler işlenir: açıklamanız (T.C. kimlik, vergi, IBAN, kart ve telefon numaraları, e-posta adresleri ve şifre ya da " +
        "PIN değerleri gönderilmeden “••••” olur), Calvavia Pusula'nın ve Windows'un sürümü, bildirim kodu, bulunan sorunun kodu, " +
        "bileşen sürümleri ve kontrol kodları. Ekran görüntüsünde kart sahibinin adı ile sertifika defterindeki firma ve kişi " +
        "adları, VKN, T.C. kimlik no, e-posta ve telefon gizlenir; o an açık olan sayfadaki öteki bilgiler (ör. Eşitleme " +
        "sayfasındaki dosya ve klasör yolları ile dosya adları) gizlenmeden görüntüde yer alabilir. Tanılama kaydında PIN, T.C. " +
        "kimlik, sertifika sahibi ve kullanıcı klasörü yazılmaz ya da gizlenir. Gönderdiğinizde e-posta adresiniz ya da telefon " +
        "numaranız da destek ekibine ulaşır.";

    /// <summary>The release text with the synchronization section.</summary>
    public const string PrivacyNoticeSync =
        "Sürüm 1.1 · 04.11.2026\n\n" +
        NoticeWhat + "\n\n" +
        NoticeDataSync + "\n\n" +
        NoticeRest;

    /// <summary>The release text without the synchronization section.</summary>
    public const string PrivacyNotice =
        "Sürüm 1.0 · 30.09.2026\n\n" +
        NoticeWhat + "\n\n" +
        NoticeData + "\n\n" +
        NoticeRest;

    /// <summary>The privacy text for whether synchronization is open.</summary>
    public static string Notice(bool syncOpen) => syncOpen ? PrivacyNoticeSync : PrivacyNotice;

    public const string ScreenshotLabel = "Uygulamanın ekran görüntüsü";
    public const string ScreenshotNote =
        "Yalnız Pusula penceresi; masaüstü ve başka pencereler girmez. Kart sahibinin adı ile sertifika defterindeki firma ve kişi adları, VKN, T.C. kimlik no, e-posta ve telefon gizlenir.";
    public const string ScreenshotNoteSync =
        "Yalnız Pusula penceresi; masaüstü ve başka pencereler girmez. Kart sahibinin adı ile sertifika defterindeki firma ve kişi " +
        "adları, VKN, T.C. kimlik no, e-posta ve telefon gizlenir; açık sayfadaki öteki bilgiler (ör. Eşitleme'deki klasör ve dosya " +
        "adları) görünür.";
    /// <summary>
    /// Takes the same flag as Notice, so the note under the screenshot box matches the notice the
    /// person can open.
    /// </summary>
    public static string ScreenshotNoteFor(bool syncOpen) => syncOpen ? ScreenshotNoteSync : ScreenshotNote;
    /// <summary>
    /// The 24 hours here and in NoticeWhat are written out by hand. They must match
    /// ProblemReport.LogWindow if that window changes.
    /// </summary>
    public const string LogLabel = "Tanılama kaydı (son 24 saat)";
    public const string LogNote = "Teknik adımlar ve kodlar; PIN, T.C. kimlik, sertifika sahibi ve kullanıcı yolları yazılmaz ya da gizlenir.";
    public const string ShowLog = "Kaydı göster";
    /// <summary>
    /// True of every report, since BuildZip adds the summary entry whatever the screenshot and log
    /// choices are.
    /// </summary>
    public const string SummaryNote = "Teknik özet (sürüm, bileşenler, kontrol kodları) her bildirimde bulunur; kişisel veri içermez.";
    public const string SendEmail = "E-posta ile gönder";
    public const string SendWhatsApp = "WhatsApp ile gönder";

    /// <summary>
    /// Ends with a space so a problem sentence can be appended directly.
    /// </summary>
    public const string FoundPrefix = "Pusula bir sorun buldu: ";
    public const string CardNotRead = "Takılı kart okunamadı; e-imza ya da mali mühür tanınmadı.";
    public const string KindUnverified = "Karttaki sertifikanın türü doğrulanamadı.";
    public const string ScanFailed = "Bilgisayar kontrol edilemedi.";
    /// <summary>
    /// The error code sits in the text itself so the person can quote it to support.
    /// </summary>
    public const string SaveFailed = "Bildirim dosyası hazırlanamadı. Hiçbir şey gönderilmedi. (Kod: REPORT_SAVE_FAILED)";

    /// <summary>
    /// With copied true, the email text reads "...klasörde seçili ve panoya kopyalandı: e-postaya
    /// ekleyin..." and the WhatsApp text also gains "ya da Ctrl+V ile yapıştırın". With copied
    /// false, both clauses are empty.
    /// </summary>
    public static string Prepared(ReportChannel channel, string fileName, bool copied)
    {
        // Only the WhatsApp branch uses the paste clause; the email text gets just the clipboard
        // mention from selected.
        var paste = copied ? " ya da Ctrl+V ile yapıştırın" : "";
        var selected = copied ? " ve panoya kopyalandı" : "";
        return channel == ReportChannel.Email
            ? $"E-posta programınız açıldı. Bildirim dosyası ({fileName}) klasörde seçili{selected}: " +
              "e-postaya ekleyin ya da sürükleyin, sonra gönderin."
            : $"WhatsApp sohbeti açıldı. Bildirim dosyası ({fileName}) klasörde seçili{selected}: " +
              $"sohbete sürükleyin{paste}, sonra gönderin.";
    }

    /// <summary>
    /// Keeps the file-name wording of Prepared and names the support address or number from
    /// SupportContact, so the person can still send the selected file by hand.
    /// </summary>
    public static string ChannelFailed(ReportChannel channel, string fileName)
        => channel == ReportChannel.Email
            ? $"E-posta programı açılamadı. Bildirim dosyası ({fileName}) klasörde seçili; {SupportContact.Email} adresine kendiniz gönderebilirsiniz."
            : $"WhatsApp açılamadı. Bildirim dosyası ({fileName}) klasörde seçili; {SupportContact.WhatsAppDisplay} numarasına kendiniz gönderebilirsiniz.";
}
