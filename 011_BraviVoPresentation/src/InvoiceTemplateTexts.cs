/*
 * Supplies the Turkish text that the invoice template designer shows, as compile-time constants
 * grouped by screen area. A few pure static helpers turn template enums, a zoom factor, a check
 * report or version numbers into display strings. Nothing here holds state, so every member gives
 * the same text for the same input. The enum helpers end in a discard arm, so a value they do not
 * list still gets a label instead of throwing. UploadSteps keeps its instructions in the order an
 * operator carries them out, ending with the advice to test first.
 */
using System.Collections.Generic;
using System.Globalization;
using BraviVo.Core.InvoiceTemplates;

namespace BraviVo.Presentation;

/// <summary>
/// The invoice template designer's strings. <see cref="UploadSteps"/> holds the steps the operator follows to upload a saved template to their integrator.
/// </summary>
public static class InvoiceTemplateTexts
{
    // Navigation and page.
    public const string NavLabel = "Fatura şablonları";

    /// <summary>
    /// This has the same wording as NavLabel but is its own constant, so the page heading and the
    /// navigation entry can change independently. These are const fields, so other assemblies that
    /// use them copy the value in at compile time and need rebuilding to pick up a change.
    /// </summary>
    public const string PageTitle = "Fatura şablonları";

    public const string PageSubtitle = "Logonuzu, kaşe / imzanızı ve banka bilginizi ekleyin, rengi seçin, kaydedin. Fatura, e-Arşiv internet satışı ve e-İrsaliye şablonları üretilir.";

    public const string LocalOnly = "Yerel işlem; fatura ve şablon internete gönderilmez";

    // Choosing and identifying the template.
    public const string TemplateLabel = "Şablon";

    public const string SavedTemplates = "Kayıtlı şablon";

    public const string NewTemplate = "Yeni şablon";

    public const string NameLabel = "Şablon adı";

    public const string NameHelp = "Firmanın adı; dosya adlarında kullanılır.";

    // Logo.
    public const string LogoTitle = "Logo";

    public const string LogoChoose = "Logo seç";

    public const string LogoChange = "Değiştir";

    public const string LogoRemove = "Kaldır";

    /// <summary>
    /// The format and 512 KB limits are only wording here. They are repeated in LogoInvalid and in
    /// the stamp texts, so a change to the limit has to be made in all of them by hand.
    /// </summary>
    public const string LogoNone = "Logo yok. PNG ya da JPEG, en çok 512 KB.";

    public const string LogoPickTitle = "Logo seç";

    /// <summary>The file dialog's filter: a name and every pattern it covers.</summary>
    public const string LogoFilter = "Görsel (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";

    public const string LogoInvalid = "Logo PNG ya da JPEG olmalı ve en çok 512 KB olabilir.";

    // Colour.
    public const string ColorTitle = "Ana renk";

    public const string ColorCustom = "Renk kodu";

    // Bank accounts.
    public const string BanksTitle = "Banka hesapları";

    public const string BankAdd = "Hesap ekle";

    public const string BankName = "Banka";

    public const string BankBranch = "Şube";

    public const string BankHolder = "Hesap sahibi";

    public const string BankIban = "IBAN";

    public const string BankCurrency = "Para birimi";

    public const string BankRemove = "Hesabı sil";

    public const string BankUp = "Yukarı taşı";

    public const string BankDown = "Aşağı taşı";

    public const string BanksNone = "Banka hesabı yok. e-İrsaliyede banka gösterilmez.";

    // Notes.
    public const string NoteTitle = "Not";

    public const string NoteHelp = "Her belgenin notlar bölümünde görünür (en çok 500 karakter).";

    // Advanced: font, font size, line spacing and page fit.
    public const string Advanced = "Gelişmiş";

    public const string AdvancedHint = "Notlar · yazı · sayfa";

    public const string FontTitle = "Yazı tipi";

    public const string FontNote = "Yazı tipi faturayı açan bilgisayarda yoksa benzeri kullanılır.";

    public const string FontSizeTitle = "Yazı boyutu";

    public const string LineSpacingTitle = "Satır aralığı";

    public const string PageFitTitle = "Sayfaya sığdır";

    /// <summary>
    /// The 90 and 80 percent figures and the Küçük cap are only described in this text. Editing it
    /// changes nothing that is drawn, so the wording has to be kept in step with the page-fit
    /// behaviour by hand.
    /// </summary>
    public const string PageFitNote = "Uzun faturalar birden çok sayfaya bölünür. Hafif içeriği %90, Sıkı %80 boyutunda çizer; Sıkı'da yazı boyutu en çok Küçük olur.";

    // The fixed bottom strip and the stamp.
    public const string LockedStrip = "En alttaki BraviVo kartı sabittir; kaldırılamaz, düzenlenemez. Kart değiştirilirse şablon belgeyi göstermez.";

    public const string StampTitle = "Kaşe / imza (yalnız e-Arşiv)";

    public const string StampChoose = "Görsel seç";

    public const string StampChange = "Değiştir";

    public const string StampRemove = "Kaldır";

    public const string StampNone = "Yalnız e-Arşiv faturada görünür. PNG ya da JPEG, en çok 512 KB.";

    public const string StampPickTitle = "Kaşe / imza görseli seç";

    public const string StampInvalid = "Kaşe / imza görseli PNG ya da JPEG olmalı ve en çok 512 KB olabilir.";

    public const string NotesPositionTitle = "Notlar konumu";

    // Outcomes.
    public const string OpenInfoTitle = "Görünüm güncellendi";

    public const string PreviewBadge = "Uydurma örnek belge";

    public const string PreviewUnavailable = "Belgenin görünümü gösterilemiyor: bu bilgisayarda Microsoft Edge WebView2 çalışma zamanı bulunamadı. Şablon yine kaydedilebilir.";

    public const string Save = "Kaydet (.xslt)";

    public const string Saving = "Kaydediliyor…";

    public const string AlsoZip = "Ayrıca tek .zip";

    public const string SaveBlocked = "Önce hataları düzeltin";

    public const string DrawerTitle = "Kontroller";

    public const string DrawerClose = "Kontrolleri kapat";

    public const string SavedTitle = "Şablon kaydedildi";

    public const string OpenFolder = "Klasörü aç";

    public const string Revert = "Önceki sürüme dön";

    public const string UploadTitle = "Entegratörünüze yüklemek için";

    public const string Ok = "Tamam";

    /// <summary>
    /// The trailing code TEMPLATE_SAVE_FAILED is part of the visible message and stays the same
    /// even if the Turkish wording is rewritten. Keep the code unchanged when editing the text.
    /// </summary>
    public const string SaveFailed = "Şablon kaydedilemedi. Belgeler klasörüne yazılamıyor olabilir. (Kod: TEMPLATE_SAVE_FAILED)";

    public const string ZoomOut = "Uzaklaştır";

    public const string ZoomIn = "Yakınlaştır";

    public const string ZoomFit = "Sığdır";

    public const string ZoomFitHelp = "Sayfanın genişliğini önizlemeye sığdırır";

    public const string ZoomPage = "Tüm sayfa";

    public const string ZoomPageHelp = "A4 sayfanın tamamını gösterir";

    public const string Print = "Yazdır";

    public const string PrintHelp = "Önizlemedeki belgeyi bu bilgisayarın yazıcısıyla yazdırır (karekod önizlemede çizilmez).";

    // Showing the operator's own document (UBL-TR XML) through the template being designed.
    public const string UserXml = "Kendi XML'inle önizle";

    public const string UserXmlHelp = "Kendi UBL-TR faturanızı ya da irsaliyenizi bu şablonla görün. Dosya yalnız bu bilgisayarda okunur, hiçbir yere gönderilmez ve saklanmaz.";

    public const string UserXmlPickTitle = "UBL-TR XML seç";

    /// <summary>
    /// This uses the file dialog's label-pipe-patterns form, and only *.xml files are listed.
    /// </summary>
    public const string UserXmlFilter = "UBL-TR XML (*.xml)|*.xml";

    /// <summary>Badge for an operator document, naming the file and which template is being shown.</summary>
    public static string UserXmlBadge(string fileName, DocumentKind kind) => "Kendi belgeniz · " + fileName + " · " + DocumentTab(kind);

    public const string UserXmlTitle = "Kendi XML'iniz";

    public const string UserXmlBack = "Örnek belgeye dön";

    /// <summary>Formats the zoom as a percentage with no decimal separator surprises (a Turkish machine still shows "%100").</summary>
    public static string ZoomPercent(double zoom) => "%" + Math.Round(zoom * 100).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The three named kinds get their own tab names. The discard arm gives e-İrsaliye to every
    /// other value, including an undefined cast or a kind added later, so a new kind shows as
    /// e-İrsaliye until it gets its own arm. UserXmlBadge uses this method, so the badge and the
    /// tab always agree.
    /// </summary>
    public static string DocumentTab(DocumentKind kind) => kind switch
    {
        DocumentKind.EFatura => "e-Fatura",
        DocumentKind.EArsiv => "e-Arşiv",
        DocumentKind.EArsivInternet => "e-Arşiv (internet)",
        _ => "e-İrsaliye"
    };

    /// <summary>
    /// Only BankaUstu gets its own text; every other position is shown as the slot below the
    /// "Yazı ile" box.
    /// </summary>
    public static string NotesPositionName(NotesPosition position) =>
        position == NotesPosition.BankaUstu
            ? "Toplamların altında, banka tablosunun üstünde"
            : "“Yazı ile” kutusunun altında";

    /// <summary>The display name of a font choice.</summary>
    public static string FontName(TemplateFont font) => font switch
    {
        TemplateFont.Sans => "Arial (yalın)",
        TemplateFont.Serif => "Georgia (tırnaklı)",
        TemplateFont.Tahoma => "Tahoma",
        TemplateFont.Arial => "Arial",
        TemplateFont.Calibri => "Calibri",
        TemplateFont.SegoeUI => "Segoe UI",
        TemplateFont.Verdana => "Verdana",
        TemplateFont.TrebuchetMS => "Trebuchet MS",
        TemplateFont.Georgia => "Georgia",
        TemplateFont.TimesNewRoman => "Times New Roman",
        TemplateFont.Cambria => "Cambria",
        TemplateFont.Garamond => "Garamond",
        TemplateFont.CourierNew => "Courier New (eş aralıklı)",
        TemplateFont.Consolas => "Consolas (eş aralıklı)",
        _ => "Varsayılan (Segoe UI)"
    };

    /// <summary>
    /// Normal comes from the discard arm, so it covers every value other than the three listed.
    /// LineSpacingName below follows the same pattern.
    /// </summary>
    public static string FontSizeName(TemplateFontSize size) => size switch
    {
        TemplateFontSize.Kucuk => "Küçük",
        TemplateFontSize.Buyuk => "Büyük",
        TemplateFontSize.CokBuyuk => "Çok büyük",
        _ => "Normal"
    };

    public static string LineSpacingName(TemplateLineSpacing spacing) => spacing switch
    {
        TemplateLineSpacing.Sik => "Sık",
        TemplateLineSpacing.Genis => "Geniş",
        _ => "Normal"
    };

    /// <summary>
    /// The fallback is Kapalı, the off setting, so an unlisted fit value is shown as off rather
    /// than as one of the two scaling levels.
    /// </summary>
    public static string PageFitName(TemplatePageFit fit) => fit switch
    {
        TemplatePageFit.Hafif => "Hafif",
        TemplatePageFit.Siki => "Sıkı",
        _ => "Kapalı"
    };

    /// <summary>The check summary as a short badge.</summary>
    public static string Badge(CheckReport? report, bool busy)
    {
        // A missing report and a running check both show the checking text, so old counts are not
        // shown while a check is busy.
        if (report is null || busy)
        {
            return "Kontrol ediliyor…";
        }
        // Each non-zero count adds one part, in the fixed order passed, warnings, errors, and zero
        // counts are left out. For example, 5 passed, 0 warnings and 2 errors give "5 kontrol
        // geçti · 2 hata".
        List<string> parts = [];
        if (report.Passed > 0)
        {
            parts.Add($"{report.Passed} kontrol geçti");
        }
        if (report.Warnings > 0)
        {
            parts.Add($"{report.Warnings} uyarı");
        }
        if (report.Errors > 0)
        {
            parts.Add($"{report.Errors} hata");
        }
        // When all three counts are zero the list is empty, and the badge is an empty string.
        return string.Join(" · ", parts);
    }

    public static string SavedVersion(int version) => $"Sürüm {version}";

    /// <summary>
    /// The message says that the older definition was saved under a new number. For example,
    /// Reverted(3, 5) says that version 3's definition was saved as version 5.
    /// </summary>
    public static string Reverted(int from, int to) => $"Sürüm {from}'in tanımı sürüm {to} olarak kaydedildi.";

    public static string SavedToast(int version) => $"Fatura şablonu kaydedildi (sürüm {version}).";

    /// <summary>The steps for uploading a saved template to the operator's integrator.</summary>
    public static readonly IReadOnlyList<string> UploadSteps =
    [
        "Entegratörünüzün portalına girin (Pusula giriş yapmaz, şifre sormaz).",
        "“Fatura tasarımı / XSLT şablonu” bölümünü açın (menünün adı entegratöre göre değişir).",
        "Belge türünü seçip ilgili dosyayı yükleyin: Fatura şablonunu hem e-Fatura hem e-Arşiv Fatura alanına (entegratörde iki ayrı alan varsa ikisine de aynı dosyayı), internet satışı için e-Arşiv Fatura (internet satışı) şablonunu, e-İrsaliye için e-İrsaliye şablonunu.",
        "Önce bir test faturasıyla deneyin; kesilmiş bir faturanın görünümü sonradan değişmez."
    ];
}
