/*
 * Holds the fixed Turkish wording for the support panel and builds the status messages shown after
 * a contact action. Each message method picks its wording from whether the contact detail was
 * copied to the clipboard. Failure texts end with a short code in parentheses.
 */
namespace BraviVo.Presentation;

/// <summary>Destek bölümünün Türkçe metinleri ve üretilen durum mesajları.</summary>
public static class SupportTexts
{
    public const string CardTitle = "BraviVo destek";
    public const string Title = "Destek";
    public const string PanelTip = "E-posta, telefon, WhatsApp, çalışma saatleri ve uzak destek";
    public const string HoursLabel = "Çalışma saatleri";
    public const string RemoteLabel = "Uzak destek";
    public const string RemoteName = "Uzak destek (AnyDesk)";
    public const string RemoteNote = "Mali müşavirlik ofisinizin destek ekibinin bilgisayarınıza bağlanması için AnyDesk'i açar.";
    public const string ClosePanel = "Destek panelini kapat";
    public const string ReportTip = "Sorunu ekran görüntüsü ve tanılama kaydıyla BraviVo'e bildirin";
    public const string EmailLabel = "E-posta";
    public const string PhoneLabel = "Telefon";
    public const string WhatsAppLabel = "WhatsApp";
    /// <summary>
    /// Shown after the messaging app launches; the user still has to send the prepared message.
    /// </summary>
    public const string WhatsAppOpened = "WhatsApp açılıyor. Hazır mesajı okuyup siz gönderin.";
    public const string GuideLabel = "Kullanım kılavuzu";
    public const string GuideTip = "Pusula'nın bu sürümünün kılavuzunu, ekran görüntüleriyle, tarayıcınızda açar (F1)";
    public const string GuideTitle = "Kullanım kılavuzu";
    public const string GuideOpening = "Kullanım kılavuzu tarayıcınızda açılıyor.";
    public const string WebGuideOpening = "Kullanım kılavuzu yardim.example'de, tarayıcınızda açılıyor.";
    /// <summary>
    /// Carries the GUIDE_OPEN_FAILED code, which differs from the LAUNCH_FAILED code used by the
    /// contact failures.
    /// </summary>
    public const string GuideFailed = "Kılavuz açılamadı. Varsayılan tarayıcı ayarını kontrol edin. (Kod: GUIDE_OPEN_FAILED)";
    public static string EmailName => "E-posta: destek@yardim.example";
    public static string PhoneName => "Telefon: 0 (555) 000 00 00";
    public static string WhatsAppName => "WhatsApp: 0 (555) 000 00 00";
    public static string EmailTip => "destek@yardim.example adresine yazın. E-posta programınız açılır; adres panoya da kopyalanır.";
    public static string PhoneTip => "0 (555) 000 00 00 · Hafta içi 09.00–18.00. Numarayı panoya kopyalar.";
    public static string WhatsAppTip => "0 (555) 000 00 00 numarasına WhatsApp'tan yazın. WhatsApp açılır; mesajı siz gönderirsiniz.";

    /// <summary>
    /// copied picks the variant that says the address was also placed on the clipboard.
    /// </summary>
    public static string EmailOpened(bool copied) => copied
        ? "E-posta programınız açılıyor. Adres panoya da kopyalandı: destek@yardim.example"
        : "E-posta programınız açılıyor. Adres: destek@yardim.example";

    /// <summary>
    /// The parentheses make the LAUNCH_FAILED suffix apply to both variants, not just the second
    /// one.
    /// </summary>
    public static string EmailFailed(bool copied) => (copied
        ? "E-posta programı açılamadı. Adres panoya kopyalandı; kullandığınız e-posta hesabından yazabilirsiniz: destek@yardim.example"
        : "E-posta programı açılamadı. Kullandığınız e-posta hesabından şu adrese yazın: destek@yardim.example")
        + " (Kod: LAUNCH_FAILED)";

    /// <summary>
    /// When nothing was copied, the number is shown as the support line instead.
    /// </summary>
    public static string PhoneShown(bool copied) => copied
        ? "Numara panoya kopyalandı: 0 (555) 000 00 00 · Hafta içi 09.00–18.00"
        : "Destek hattı: 0 (555) 000 00 00 · Hafta içi 09.00–18.00";

    /// <summary>
    /// Unlike the email texts, this one has no copied variant and always suggests writing from a
    /// phone.
    /// </summary>
    public static string WhatsAppFailed => "WhatsApp açılamadı. Varsayılan tarayıcı ayarını kontrol edin ya da telefonunuzdan 0 (555) 000 00 00 numarasına yazın. (Kod: LAUNCH_FAILED)";
}
