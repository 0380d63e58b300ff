/*
 * Holds the Turkish wording for the certificate register: labels, dialog and banner texts, consent
 * and privacy notices, import and backup messages, history and log lines, and the reminder text
 * sent to a customer. Most members are constants. The methods turn enum values, counts and
 * register records into sentences, and many build on each other: KindLabel and Date feed the
 * renewal, notice and history texts, Addressee feeds Salutation and AddresseeHint, and Salutation
 * opens CustomerMessage. The class keeps no mutable state, and its lists are read-only and built
 * once. Date writes day.month.year with the invariant culture, and upper- and lower-casing here
 * use Turkish rules.
 */
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

// The certificate register's texts. The rule for every word a customer reads: warm and calm, short
// sentences, no jargon; say what happens next; never blame. No emoji.
public static class CertificateTexts
{
    public const string NavLabel = "Sertifika takibi";
    public const string Title = "Sertifika takibi";
    /// <summary>
    /// Subtitle puts RecordWord after the number. Turkish keeps a noun singular after a numeral, so
    /// this one word fits every count.
    /// </summary>
    public const string RecordWord = "kayıt";

    // The statement's version and date.
    public const string NoticeVersion = "1.4";
    public const string NoticeDate = "28.10.2026";

    public const string IntroTitle =
        "Müşterilerinizin sertifika sürelerini tek listede izleyin";

    public const string IntroLead =
        "Nitelikli e-imza (NES), mali mühür ve KEP hesaplarının bitiş tarihlerini bu bilgisayarda bir deftere "
        + "yazar; süresi yaklaşanları saatin yanında hatırlatır ve yenileme adımlarını izlemenizi sağlar. Bu "
        + "özellik isteğe bağlıdır; açana kadar hiçbir kayıt tutulmaz.";

    /// <summary>
    /// Bullet points that say what the register stores, where it stays and how to turn it off. A
    /// collection expression builds the list once, and the IReadOnlyList type gives callers no Add
    /// or Remove.
    /// </summary>
    public static readonly IReadOnlyList<string> IntroPoints =
    [
        "Deftere yazılanlar: firma adı ve vergi numarası, NES'te kart sahibinin adı ve T.C. kimlik numarası, müşterinin e-posta adresi ve telefonu (isteğe bağlı), tür, sağlayıcı, bitiş tarihi, sorumlu kişi, not ve yenileme adımı.",
        "Kayıtlar yalnız bu bilgisayarda, Calvavia Pusula'nın kendi veritabanında durur; hiçbir yere gönderilmez, Calvavia'a ya da internete gitmez.",
        "Kart takılınca kart PIN sorulmadan okunur ve deftere eklenir (Ayarlar'dan kapatılabilir; “Geri al” ile geri alınır). Mali mühürde firmanın vergi numarası, NES'te kart sahibinin adı ve T.C. kimlik numarası bu bilgisayardaki defterde saklanır (T.C. kimlik numarası listede ve Excel'de gizli); seri numarası saklanmaz.",
        "PIN sorulmaz, karta imza için bağlanılmaz; Pusula müşterilere ileti göndermez: hazır metni panoya kopyalar ya da sizin WhatsApp'ınızda veya e-posta programınızda açar, gönderen sizsiniz.",
        "İstediğiniz zaman Ayarlar › Gizlilik ve güvenlik'ten kapatabilirsiniz; kapatınca bütün kayıtlar bu bilgisayardan silinir.",
    ];

    /// <summary>
    /// The checkbox sentence covers both halves of the consent: having read the notice, and keeping
    /// the register on this computer.
    /// </summary>
    public const string ConsentCheckbox =
        "Aydınlatma metnini okudum; sertifika defterinin bu bilgisayarda tutulmasını istiyorum.";

    public const string ConsentButton = "Sertifika takibini aç";
    public const string NoticeLink = "Aydınlatma metni";
    public const string NoticeTitle = "Sertifika takibi aydınlatma metni";

    // Shown when the notice changed: the register now lives in a separate database component.
    public const string ConsentChanged =
        "Aydınlatma metni değişti (sürüm 1.4): defter artık ayrı bir veritabanı bileşeninde durur; silmenin "
        + "kapsamı ve 1.0.0'dan kalan eski veri dosyasının saklanması yeniden yazıldı. Sertifika takibini "
        + "sürdürmek için metni okuyup yeniden onaylayın; defteriniz silinmedi.";

    public const string ConsentGranted = "Sertifika takibi açıldı. Kayıtlar yalnız bu bilgisayarda tutulur.";
    public const string SettingsTitle = "Sertifika takibi";

    public const string SettingsNote =
        "Müşterilerinizin NES, mali mühür ve KEP bitiş tarihlerini bu bilgisayarda tutar ve hatırlatır. "
        + "Kapatınca bütün kayıtlar silinir.";

    public const string WithdrawTitle = "Sertifika takibi kapatılsın mı?";
    public const string WithdrawConfirm = "Kapat ve sil";
    public const string ThresholdsTitle = "Sertifika takibi eşikleri";
    public const string UrgentLabel = "Acil (gün)";
    public const string ApproachingLabel = "Yaklaşıyor (gün)";
    public const string NoticeDaysLabel = "Uyarı günleri";

    /// <summary>
    /// The note tells the user that both limits include the boundary day. With Acil at 7 and
    /// Yaklaşıyor at 30, a record with 7 days left reads urgent and one with 8 to 30 days reads
    /// approaching. The listed notice days are the only days that trigger the single reminder.
    /// </summary>
    public const string ThresholdsNote =
        "Kalan gün “Acil” sayısına eşit ya da azsa kayıt acil, “Yaklaşıyor” sayısına eşit ya da azsa "
        + "yaklaşıyor görünür. Uyarı günlerinden birine gelen kayıt için saatin yanında bir kez hatırlatma "
        + "çıkar (virgülle yazın, ör. 60, 30, 15, 7, 1).";

    /// <summary>
    /// The limits named here are only words: 1 to 365 days, urgent no higher than approaching, at
    /// most eight notice days. Nothing in this class checks them.
    /// </summary>
    public const string ThresholdsInvalid =
        "Eşikler kaydedilmedi: günler 1 ile 365 arasında olmalı, acil sayısı yaklaşıyor sayısından büyük "
        + "olmamalı, en çok 8 uyarı günü yazılabilir.";

    // Human lines for kind and source: what the table and the dialogs show.
    public static string KindLabel(RegisterKind kind) => kind switch
    {
        RegisterKind.Nes => "NES",
        RegisterKind.MaliMuhur => "Mali mühür",
        RegisterKind.Kep => "KEP",
        _ => "",
    };

    /// <summary>
    /// KindLabel, KindName and KindInSentence give three forms of one kind. The first is the short
    /// table form, the second the full name with the abbreviation in brackets, and the third a
    /// lower-case form for use inside a sentence, as NewCardText uses it. Each returns an empty
    /// string for an undefined enum value instead of throwing, so a sentence built from it still
    /// reads, just without the kind.
    /// </summary>
    public static string KindName(RegisterKind kind) => kind switch
    {
        RegisterKind.Nes => "Nitelikli e-imza (NES)",
        RegisterKind.MaliMuhur => "Mali mühür",
        RegisterKind.Kep => "KEP hesabı",
        _ => "",
    };

    public static string KindInSentence(RegisterKind kind) => kind switch
    {
        RegisterKind.Nes => "nitelikli e-imza (NES)",
        RegisterKind.MaliMuhur => "mali mühür",
        RegisterKind.Kep => "KEP",
        _ => "",
    };

    /// <summary>
    /// The source labels start with a capital for column use. HistoryAdded lower-cases them with
    /// Turkish casing, so Karttan becomes karttan inside its brackets. An unknown source yields an
    /// empty string and so empty brackets.
    /// </summary>
    public static string SourceLabel(RegisterSource source) => source switch
    {
        RegisterSource.Card => "Karttan",
        RegisterSource.Manual => "Elle",
        RegisterSource.Excel => "Excel'den",
        _ => "",
    };

    public const string AddButton = "Kayıt ekle";
    public const string ImportButton = "Excel'den al";
    public const string ExportButton = "Excel'e aktar";
    public const string SearchLabel = "Kayıtlarda ara";
    public const string SearchPlaceholder = "Firma, VKN, sağlayıcı, sorumlu ya da not";
    public const string KindFilterLabel = "Tür süzgeci";
    public const string OwnerFilterLabel = "Sorumlu süzgeci";
    public const string AllKinds = "Bütün türler";
    public const string AllOwners = "Bütün sorumlular";
    public const string NoOwner = "Sorumlusu yok";
    public const string ShowRenewed = "Yenilenmiş eski kayıtları göster";

    public const string EmptyTitle = "Henüz kayıt yok";
    /// <summary>
    /// The empty-state text names the three ways records arrive: typed by hand, imported from a
    /// spreadsheet, or read from an inserted card.
    /// </summary>
    public const string EmptyText =
        "İlk kaydı elle ekleyin, Excel'den alın ya da müşterinin kartını takıp bilgisayarı kontrol edin.";

    /// <summary>
    /// Columns joins the six visible column names with middle dots in a single string. The Column
    /// constants below hold the same words one by one, plus ColumnAction for the actions column.
    /// </summary>
    public const string Columns = "Firma · Tür · Sağlayıcı · Bitiş · Kalan · Durum";
    public const string ColumnFirm = "Firma";
    public const string ColumnKind = "Tür";
    public const string ColumnProvider = "Sağlayıcı";
    public const string ColumnUntil = "Bitiş";
    public const string ColumnLeft = "Kalan";
    public const string ColumnStatus = "Durum";
    public const string ColumnAction = "İşlem";
    public const string Edit = "Düzenle";
    public const string Delete = "Sil";
    public const string Renewal = "Yenileme";

    /// <summary>
    /// StoreNote and DemoNote both describe a register that does not outlive the program: one when
    /// the local store cannot be used, the other when the records are made up.
    /// </summary>
    public const string StoreNote =
        "Yerel kayıt kullanılamıyor; sertifika defteri yalnız bu oturumda tutulur ve program kapanınca silinir.";

    public const string DemoNote = "Demo: kayıtlar kurgusaldır ve program kapanınca silinir.";

    public const string PersonalDataNote =
        "Bu dosya kişisel veri içerir; paylaşırken dikkat edin.";

    public const string StepsTitle = "Yenileme adımları";
    public const string InformCustomer = "Müşteriyi bilgilendir";
    public const string CopyMessage = "Metni kopyala";

    /// <summary>
    /// Copied and CopyFailed are the two outcomes of CopyMessage. On success the text repeats that
    /// nothing is sent and the user pastes it. On failure the user is asked to select and copy by
    /// hand.
    /// </summary>
    public const string Copied =
        "Metin panoya kopyalandı. Pusula ileti göndermez; metni kendi e-postanıza ya da mesajınıza yapıştırın.";

    public const string CopyFailed = "Pano şu anda kullanılamıyor; metni seçip kendiniz kopyalayın.";
    public const string MarkStep = "Bu adımı tamamla";
    public const string UndoStep = "Adımı geri al";
    public const string BackToList = "Listeye dön";
    public const string ReplacedNote = "Bu kayıt yenilendi; yeni kartın kaydı listede.";

    // Sending the customer message: the two buttons, their accessible names, the feedback lines and the
    // privacy line under them.
    public const string ShareWhatsApp = "WhatsApp ile paylaş";
    public const string ShareEmail = "E-posta ile gönder";
    public const string ShareWhatsAppName = "Müşteri metnini WhatsApp'ta aç";
    public const string ShareEmailName = "Müşteri metnini e-posta programında aç";

    /// <summary>
    /// Each share channel has an opened line and a failed line. Both failed lines point back to the
    /// copy button and quote CopyMessage word for word, so these strings change together.
    /// </summary>
    public const string ShareWhatsAppOpened =
        "WhatsApp açılıyor. Pusula ileti göndermez; metni gözden geçirip kendiniz gönderin.";

    public const string ShareEmailOpened =
        "E-posta programınız açılıyor. Pusula ileti göndermez; metni gözden geçirip kendiniz gönderin.";

    public const string ShareWhatsAppFailed =
        "WhatsApp açılamadı. “Metni kopyala” ile metni alıp kendiniz yapıştırabilirsiniz.";

    public const string ShareEmailFailed =
        "E-posta programı açılamadı. “Metni kopyala” ile metni alıp kendiniz yapıştırabilirsiniz.";

    public const string ShareNote =
        "Pusula ileti göndermez: metni kopyalayabilir ya da kendi WhatsApp'ınızda veya e-posta programınızda "
        + "açıp gözden geçirerek gönderebilirsiniz.";

    // The customer's own contact: optional, used only by the two share buttons.
    public const string EmailLabel = "E-posta (müşteri)";
    public const string PhoneLabel = "Telefon (müşteri)";

    /// <summary>
    /// ContactHelp names the two share buttons by their exact visible labels, ShareWhatsApp and
    /// ShareEmail, in curly quotes, so a change to a button label calls for a change here.
    /// </summary>
    public const string ContactHelp =
        "İsteğe bağlı. Yalnız bu bilgisayardaki defterde saklanır; yalnız “WhatsApp ile paylaş” ve "
        + "“E-posta ile gönder” bunları kullanır.";

    // A card's own e-mail is written to an empty field.
    public const string ContactCardHelp =
        "Kart takılınca sertifikadaki e-posta adresi, alan boşsa kendiliğinden yazılır; telefon yalnız elle "
        + "girilir.";

    public const string NewTitle = "Yeni kayıt";
    public const string EditTitle = "Kaydı düzenle";
    /// <summary>
    /// RequiredNote explains the asterisk carried by FirmLabel, KindLabelText and UntilLabel.
    /// ImportFieldLabel reuses the last two.
    /// </summary>
    public const string RequiredNote = "* işaretli alanlar zorunludur.";
    public const string FirmLabel = "Firma adı *";
    public const string VknLabel = "VKN / T.C. kimlik no (firma)";
    public const string TcknLabel = "T.C. kimlik no (NES)";
    public const string Show = "Göster";
    public const string Hide = "Gizle";
    public const string KindLabelText = "Tür *";
    public const string ProviderLabel = "Sağlayıcı";
    public const string ProviderHelp = "Listeden seçin ya da adını yazın.";
    public const string UntilLabel = "Bitiş tarihi *";
    public const string UntilHelp = "GG.AA.YYYY";
    public const string OwnerLabel = "Sorumlu";
    public const string NoteLabel = "Not";
    public const string Save = "Kaydet";
    public const string Cancel = "Vazgeç";
    public const string FirmRequired = "Firma adını yazın.";
    /// <summary>
    /// FirmTooLong states a 160-character limit that nothing in this class enforces. UntilInvalid
    /// asks for the GG.AA.YYYY form shown by UntilHelp, while ParseDate also accepts slashes and
    /// single-digit day and month.
    /// </summary>
    public const string FirmTooLong = "Firma adı en çok 160 karakter olabilir.";
    public const string UntilInvalid = "Bitiş tarihini GG.AA.YYYY biçiminde yazın.";
    public const string VknCheckTitle = "Yine de kaydedilsin mi?";
    public const string VknCheckConfirm = "Yine de kaydet";
    public const string Saved = "Kaydedildi";
    /// <summary>
    /// Failure texts end with a fixed code in brackets, as ImportError and RestoreError do, so the
    /// same code appears whatever sentence surrounds it.
    /// </summary>
    public const string SaveFailed = "Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)";
    public const string DeleteTitle = "Kayıt silinsin mi?";
    public const string DeleteConfirm = "Sil";
    public const string Deleted = "Kayıt silindi.";

    /// <summary>
    /// DeleteMessage joins the firm and the kind text the caller passes, and adds the older-forms
    /// clause only for a positive count. An olderForms of 0 gives one sentence about the record
    /// alone. An olderForms of 2 inserts " ve 2 eski hâli" before the closing warning. A negative
    /// count is treated like zero.
    /// </summary>
    public static string DeleteMessage(string firm, string kind, int olderForms)
        => firm + " · " + kind + " kaydı"
           + (olderForms > 0 ? $" ve {olderForms} eski hâli" : "")
           + " silinecek. Bu işlem geri alınamaz.";

    public const string RenewalTitle = "Bu kart defterdeki bir kaydın yenilenmiş hali gibi görünüyor";
    public const string RenewalUpdate = "Kaydı güncelle";
    public const string RenewalAddNew = "Yeni kayıt olarak ekle";
    public const string RenewalSkip = "Ekleme";

    /// <summary>
    /// RenewalText sets the older record's firm, kind and end date beside the inserted card's end
    /// date. Both dates go through Date, so the two day.month.year values line up for comparison
    /// under RenewalTitle and its three choices.
    /// </summary>
    public static string RenewalText(RegisterRecord older, DateOnly newUntil)
        => $"Takılı {KindLabel(older.Kind)} kartı, {older.FirmName} kaydıyla aynı kişiye ve sağlayıcıya ait; "
           + $"eski kaydın bitişi {Date(older.ValidUntil)}, bu kartınki {Date(newUntil)}.";

    public const string NewCardTitle = "Deftere ekle?";
    public const string NewCardFirmLabel = "Firma adı";
    public const string NewCardAdd = "Deftere ekle";
    public const string CardAdded = "Kart sertifika defterine eklendi.";
    public const string CardRenewed = "Kayıt yenilenen kartla güncellendi.";

    /// <summary>
    /// NewCardText leaves out each optional part when its value is null. With provider and
    /// holderHint both null it gives only the kind sentence, the end date and the request for a
    /// firm name. A holderHint of X adds " (X)" right after "sertifikası var".
    /// </summary>
    public static string NewCardText(RegisterKind kind, string? provider, DateOnly until, string? holderHint)
        => "Takılı kartta " + KindInSentence(kind) + " sertifikası var" + (holderHint is null ? "" : " (" + holderHint + ")")
           + (provider is null ? "" : ", sağlayıcı " + provider) + ", bitiş " + Date(until)
           + ". Sertifika defterine eklemek için firma adını yazın.";

    // Auto-add on card insert, with its undo.
    public const string AutoAddTitle = "Takılan kartları deftere otomatik ekle";

    /// <summary>
    /// AutoAddNote quotes Undo's label and NewCardTitle's question word for word, so those strings
    /// change together.
    /// </summary>
    public const string AutoAddNote =
        "NES ya da mali mühür takılınca Pusula kartı PIN sormadan okur; defterde yoksa ekler, yenilenmiş "
        + "kartta eski kaydı günceller. “Geri al” ile geri alabilirsiniz. Kapalıyken her kart için “Deftere "
        + "ekle?” sorulur.";

    public const string Undo = "Geri al";
    public const string Undone = "Otomatik ekleme geri alındı; defter önceki hâline döndü.";
    public const string TrayUndoHint = "· Geri almak için Sertifika takibi'ni açın.";

    /// <summary>
    /// These history builders, like HistoryAutoAdded and HistoryAutoRenewed below, take only the
    /// kind and never the record. No firm name, holder name or identity number can reach the
    /// history through them.
    /// </summary>
    public static string HistoryNumbersFilled(RegisterKind kind)
        => "Sertifika defterindeki bir " + KindLabel(kind) + " kaydının kimlik numarası takılan karttan tamamlandı.";

    /// <summary>
    /// AutoAddNotice writes a named sentence for a single item and a count summary for more than
    /// one.
    /// </summary>
    public static string AutoAddNotice(IReadOnlyList<AutoAddNoticeItem> items)
    {
        // With one item, the record's name, kind and end date are spelled out, and Renewed picks
        // between the added wording and the updated wording.
        if (items.Count == 1)
        {
            var item = items[0];
            return !item.Renewed
                ? $"{item.Name} {KindLabel(item.Kind)} deftere eklendi (bitiş {Date(item.Until)})."
                : $"{item.Name} {KindLabel(item.Kind)} kaydı yenilenen kartla güncellendi (bitiş {Date(item.Until)}).";
        }

        // With several items, Renewed values are counted on each side, and a part is added only
        // for a non-zero count. Two added and one renewed give "2 sertifika deftere eklendi, 1
        // kayıt yenilenen kartla güncellendi.". Three added and none renewed give only the first
        // part, followed by the period.
        var added = items.Count(i => !i.Renewed);
        var renewed = items.Count(i => i.Renewed);
        var parts = new List<string>();
        if (added > 0) parts.Add($"{added} sertifika deftere eklendi");
        if (renewed > 0) parts.Add($"{renewed} kayıt yenilenen kartla güncellendi");
        return string.Join(", ", parts) + ".";
    }

    // The log line for cards added or renewed automatically.
    public static string AutoAddLog(IReadOnlyList<AutoAddNoticeItem> items)
        => $"Sertifika defterine otomatik: {items.Count(i => !i.Renewed)} eklendi, {items.Count(i => i.Renewed)} güncellendi.";

    public static string HistoryAutoAdded(RegisterKind kind) =>
        "Takılan kart sertifika defterine otomatik eklendi (" + KindLabel(kind) + ").";

    public static string HistoryAutoRenewed(RegisterKind kind) =>
        "Takılan kartla sertifika defterindeki bir " + KindLabel(kind) + " kaydı otomatik güncellendi.";

    public static string HistoryAutoUndone(int count) => $"Otomatik ekleme geri alındı ({count} kayıt).";

    /// <summary>
    /// The mapping step reuses the edit form's KindLabelText, UntilLabel, OwnerLabel and NoteLabel,
    /// so it shows the same words and asterisks. Firm, Kind and ValidUntil carry the asterisk,
    /// matching the three columns ImportMappingMissing asks for. Vkn, Email and Phone have their
    /// own shorter texts here, and an unknown field gives an empty string.
    /// </summary>
    public static string ImportFieldLabel(ImportField field) => field switch
    {
        ImportField.Firm => "Firma *",
        ImportField.Vkn => "VKN / T.C. kimlik no",
        ImportField.Kind => KindLabelText,
        ImportField.Provider => "Sağlayıcı",
        ImportField.ValidUntil => UntilLabel,
        ImportField.Owner => OwnerLabel,
        ImportField.Note => NoteLabel,
        ImportField.Email => "E-posta",
        ImportField.Phone => "Telefon",
        _ => "",
    };

    public const string ImportTitle = "Excel'den al";
    public const string ImportFileLead = "Excel (.xlsx) ya da CSV dosyası seçin. İlk satır sütun başlıkları olmalı.";
    public const string ImportChooseFile = "Dosya seç";
    public const string ImportSampleFile = "Şablon dosya";
    public const string ImportSampleName = "Sertifika takibi şablonu";
    /// <summary>
    /// The rule text treats firm, kind and end date together as the duplicate key. An earlier match
    /// in the register or higher up in the same file causes the row to be skipped. The matching
    /// itself is not done in this class.
    /// </summary>
    public const string ImportDuplicateRule =
        "Aynı firma, tür ve bitiş tarihiyle defterde ya da dosyada önceden geçen satır atlanır; var olan "
        + "kayıt değiştirilmez.";

    public const string ImportMappingLead = "Sütunlar başlıklardan tahmin edildi; gerekirse değiştirin. * işaretli alanlar zorunludur.";
    public const string ImportNoColumn = "(yok)";

    public const string ImportMappingMissing = "Firma, tür ve bitiş tarihi sütunlarını seçin.";
    public const string ImportCheck = "Kontrol et";
    public const string ImportRun = "Aktar";
    public const string ImportBack = "Geri";
    /// <summary>
    /// The check-step lead says nothing is saved yet, that rows with warnings are imported and that
    /// rows with errors are not. RowStateLabel, RowStatus and CheckSummary put the same three
    /// states into words.
    /// </summary>
    public const string ImportCheckLead = "Bu adımda hiçbir şey kaydedilmedi. Hatalı satırlar aktarılmaz, uyarılı satırlar aktarılır.";
    public const string ImportErrorReport = "Hata raporunu indir";
    public const string ImportErrorReportName = "Sertifika takibi aktarma hataları";
    public const string ImportDone = "Listeye dön";

    /// <summary>Three numbers: what went in, what was skipped, what was rejected.</summary>
    public static string ImportResult(int added, int skipped, int error)
        => $"{added} kayıt eklendi, {skipped} satır atlandı, {error} hatalı satır aktarılmadı.";

    /// <summary>
    /// Each known import code maps to a sentence that ends with the same code. The 5 MB and
    /// 5,000-row figures exist only in these sentences. Any other code, including a new one, falls
    /// back to a general sentence that still carries the code it was given.
    /// </summary>
    public static string ImportError(string code) => code switch
    {
        "IMPORT_FILE_TOO_LARGE" =>
            "Dosya 5 MB'tan büyük. Yalnız sertifika sütunlarını içeren daha küçük bir dosya seçin. (Kod: IMPORT_FILE_TOO_LARGE)",
        "IMPORT_XLS_UNSUPPORTED" =>
            "Eski .xls biçimi okunamıyor. Dosyayı Excel'de “Excel Çalışma Kitabı (.xlsx)” olarak kaydedip "
            + "yeniden seçin. (Kod: IMPORT_XLS_UNSUPPORTED)",
        "IMPORT_FORMAT_UNSUPPORTED" =>
            "Bu dosya türü okunamıyor. .xlsx ya da .csv dosyası seçin. (Kod: IMPORT_FORMAT_UNSUPPORTED)",
        "IMPORT_TOO_MANY_ROWS" =>
            "Dosyada 5.000'den çok satır var. Dosyayı bölüp ayrı ayrı alın. (Kod: IMPORT_TOO_MANY_ROWS)",
        "IMPORT_EMPTY" =>
            "Dosyada satır bulunamadı. İlk satırda sütun başlıkları, altında kayıtlar olmalı. (Kod: IMPORT_EMPTY)",
        "IMPORT_READ_FAILED" => "Dosya açılamadı. Excel'de açıksa kapatıp yeniden deneyin. (Kod: IMPORT_READ_FAILED)",
        _ => "Dosya okunamadı. Excel'de açıp .xlsx olarak yeniden kaydedin. (Kod: " + code + ")",
    };

    /// <summary>
    /// Every state other than Ok, Warning and Error reads as Atlandı (skipped), because the default
    /// arm catches it.
    /// </summary>
    public static string RowStateLabel(ImportRowState state) => state switch
    {
        ImportRowState.Ok => "Sorun yok",
        ImportRowState.Warning => "Uyarılı",
        ImportRowState.Error => "Hatalı",
        _ => "Atlandı",
    };

    /// <summary>
    /// RowStatus pairs each row state with a tone, the label from RowStateLabel and an icon string.
    /// Errors get Danger with "x", warnings get Warning with "!", and anything else gets Neutral
    /// with "i". Label and tone therefore fall back in the same way.
    /// </summary>
    public static StatusInfo RowStatus(ImportRowState state) => state switch
    {
        ImportRowState.Ok => new StatusInfo(StatusTone.Success, RowStateLabel(state), "onay"),
        ImportRowState.Warning => new StatusInfo(StatusTone.Warning, RowStateLabel(state), "!"),
        ImportRowState.Error => new StatusInfo(StatusTone.Danger, RowStateLabel(state), "x"),
        _ => new StatusInfo(StatusTone.Neutral, RowStateLabel(state), "i"),
    };

    /// <summary>
    /// CheckSummary prints the check step's four counts in a fixed order: sound, with warnings,
    /// with errors, to be skipped.
    /// </summary>
    public static string CheckSummary(int ok, int warning, int error, int skipped)
        => $"{ok} satır sorunsuz, {warning} uyarılı, {error} hatalı, {skipped} atlanacak.";

    // History lines.
    public static string HistoryAdded(RegisterKind kind, RegisterSource source) =>
        $"Sertifika defterine {KindLabel(kind)} kaydı eklendi ({SourceLabel(source).ToLower(CultureInfo.GetCultureInfo("tr-TR"))}).";

    public static string HistoryUpdated(RegisterKind kind) =>
        "Sertifika defterindeki bir " + KindLabel(kind) + " kaydı değiştirildi.";

    public static string HistoryRenewed(RegisterKind kind) =>
        "Sertifika defterindeki bir " + KindLabel(kind) + " kaydı yenilenen kartla güncellendi.";

    public static string HistoryDeleted(RegisterKind kind, int rows) =>
        $"Sertifika defterinden {rows} kayıt silindi ({KindLabel(kind)}).";

    /// <summary>
    /// Import, export, reminder and backup history lines record only counts. None of them takes a
    /// name or a number from a record.
    /// </summary>
    public static string HistoryImported(int added, int skipped, int errors) =>
        $"Excel'den sertifika defterine {added} kayıt alındı; {skipped} atlandı, {errors} hatalı.";

    public static string HistoryExported(int rows) => $"Sertifika defteri Excel'e aktarıldı ({rows} kayıt).";

    public static string HistoryNotified(int count) => $"Sertifika takibi: {count} kayıt için hatırlatma gösterildi.";

    public static string HistoryBackupSaved(int rows) => $"Sertifika defterinin şifreli yedeği alındı ({rows} kayıt).";

    public static string HistoryBackupRestored(int rows) =>
        $"Sertifika defteri şifreli yedekten geri yüklendi ({rows} kayıt).";

    // Backup and restore, with one sentence per restore outcome.
    public const string BackupButton = "Defteri yedekle";
    public const string RestoreButton = "Yedekten geri yükle";

    public const string BackupNote =
        "Şifreli yedek: defteri başka bir bilgisayara taşımak ya da Windows yeniden kurulunca geri almak için.";

    public const string BackupTitle = "Defteri yedekle";
    public const string RestoreTitle = "Yedekten geri yükle";

    /// <summary>
    /// The 10-character minimum appears only in this sentence. The text also warns that the
    /// password is kept nowhere, so a forgotten password leaves the backup unreadable.
    /// </summary>
    public const string BackupPasswordMessage =
        "Yedek dosyası bu şifreyle şifrelenir. Şifre hiçbir yerde saklanmaz; unutulursa yedek açılamaz. En az "
        + "10 karakter yazın ve şifreyi güvenli bir yerde tutun.";

    public const string RestorePasswordMessage = "Yedeği alırken yazdığınız şifreyi girin.";
    public const string BackupSaved = "Şifreli yedek kaydedildi. Dosyayı ve şifresini ayrı yerlerde saklayın.";

    /// <summary>
    /// Shows how many records are replaced and how many arrive. The backup's creation time goes
    /// through RegisterRules.TurkeyDate and is formatted as day.month.year. The dots in that format
    /// string are literal, so the shape matches Date.
    /// </summary>
    public static string RestoreConfirmMessage(
        int current, int incoming, DateTimeOffset createdAt)
        => $"Defterdeki {current} kaydın yerine yedekteki {incoming} kayıt gelecek (yedek: "
           + $"{RegisterRules.TurkeyDate(createdAt):dd.MM.yyyy}). Şimdiki kayıtlar silinir; bu işlem geri "
           + "alınamaz.";

    public const string RestoreConfirm = "Geri yükle";
    public static string RestoreDone(int rows) => $"Yedekten {rows} kayıt geri yüklendi.";

    /// <summary>
    /// RestoreError works like ImportError. Four known codes get their own sentence. Any other code
    /// gets a general one that says the register stayed as it was and still carries the code.
    /// </summary>
    public static string RestoreError(string code) => code switch
    {
        "BACKUP_PASSWORD_OR_FILE" =>
            "Şifre yanlış ya da dosya değiştirilmiş. Şifreyi yeniden yazıp deneyin. (Kod: BACKUP_PASSWORD_OR_FILE)",
        "BACKUP_NOT_A_BACKUP" =>
            "Bu dosya bir sertifika defteri yedeği değil. “Defteri yedekle” ile alınan .modyedek dosyasını seçin. "
            + "(Kod: BACKUP_NOT_A_BACKUP)",
        "BACKUP_VERSION_UNSUPPORTED" =>
            "Bu yedek, Pusula'nın daha yeni bir sürümüyle alınmış. Önce Pusula'yı güncelleyin. "
            + "(Kod: BACKUP_VERSION_UNSUPPORTED)",
        "BACKUP_RESTORE_FAILED" =>
            "Yedek geri yüklenemedi; defter olduğu gibi kaldı. (Kod: BACKUP_RESTORE_FAILED)",
        _ =>
            "Yedekteki kayıtlar okunamadı; defter olduğu gibi kaldı. (Kod: " + code + ")",
    };

    // A personal register: the owning office is the data controller and the app sends nothing.
    public static string Notice => """
        Sürüm 1.4 · 28.10.2026

        Veri sorumlusu: Calvavia Pusula'yı kullanan mali müşavirlik ofisi. BraviVo bu verilere erişmez; veriler BraviVo'e ya da başka bir yere gönderilmez.

        İşlenen veriler: müşteri firmanın adı ve vergi numarası (şahıs firmasında T.C. kimlik numarası), sertifikanın türü (NES, mali mühür, KEP), sağlayıcısı ve bitiş tarihi, ofiste sorumlu kişinin adı, not, yenileme adımı; isteğe bağlı olarak müşterinin e-posta adresi ve telefonu. Kart takıldığında (otomatik ekleme açıksa kendiliğinden) mali mühürde sertifikadaki firma adı ve vergi numarası; NES'te kart sahibinin adı, soyadı ve T.C. kimlik numarası; sertifikanın seri numarasının ve kimlik numarasının bu bilgisayara özgü anahtarla alınmış tek yönlü özetleri (aynı kartı tanımak için); sertifikada e-posta adresi varsa ve kayıtta adres yoksa o adres. Telefon yalnız elle girilir. Seri numarası saklanmaz. T.C. kimlik numarası listede ve Excel dosyasında gizli (*******1234) gösterilir; tamamı yalnız kayıt ayrıntısında “Göster” ile görünür. Listede iletişim bilgisi yalnız “kayıtlı” diye belirtilir; tamamı kayıt ayrıntısında ve Excel dosyasında görünür. Kimlik numaraları, iletişim bilgileri ve kart sahibinin adı yalnız bu bilgisayardaki defterde ve ekranda durur; tanılama kaydına, geçmişe, destek paketine, bildirimlere ve ağa çıkmaz.

        Amaç: süresi dolacak sertifikaları zamanında hatırlatmak ve yenileme işini izlemek (meşru menfaat ve sözleşmenin ifası; açık rızanız bu özelliği açmak için ayrıca alınır).

        Saklama: kayıtlar siz silene ya da özelliği kapatana kadar bu bilgisayarda, Windows kullanıcınıza özel klasörde (%LOCALAPPDATA%\BraviVo\Pusula) çalışan veritabanı bileşeninde durur; veritabanı yalnız bu Windows hesabınızda çalışır ve ağa bağlanmaz. Firma adı, vergi ve T.C. kimlik numarası, kart sahibinin adı, müşterinin e-posta adresi ve telefonu ile özetlerin anahtarı Windows'un veri koruma özelliğiyle (DPAPI) bu Windows kullanıcısına bağlı olarak şifrelenmiş saklanır; dosyalar başka bir bilgisayara ya da kullanıcıya kopyalansa bile bu alanlar okunamaz. Ayarlar › Gizlilik ve güvenlik'ten özelliği kapattığınızda bütün kayıtlar, hatırlatma izleri ve özet anahtarı silinir ve veritabanının tabloları yeniden yazılır. Veritabanının işlem günlüğünde silinen kaydın şifrelenmemiş alanları (not, sorumlu kişi, tarihler) günlük dosyası yeniden kullanılana kadar kalabilir; şifreli alanlar günlükte de okunamaz. Bunun da kalmasını istemezseniz Ayarlar › Gizlilik ve güvenlik › Veritabanı bileşeni'nden “Bileşeni ve verilerimi sil”i kullanabilirsiniz. Calvavia Pusula 1.0.0'dan güncellediyseniz, eski veri dosyası (bravivo.db) ve taşımadan önce alınan yedeği, taşıma tamamlandıktan 30 gün sonra Calvavia Pusula tarafından silinir. Calvavia Pusula'yı kaldırırken “Verileriniz de silinsin mi?” sorusuna “Evet” derseniz bu klasör (veritabanı bileşeni ve verileriniz) bütünüyle silinir; “Hayır” (varsayılan) derseniz yalnız veritabanı bileşeninin program dosyaları silinir, verileriniz kalır.

        Yedek: “Defteri yedekle” defteri sizin belirlediğiniz bir şifreyle şifrelenmiş tek bir dosyaya (.modyedek) sizin seçtiğiniz yere kaydeder. Şifre hiçbir yerde saklanmaz; Calvavia Pusula yedeği hiçbir yere göndermez. Yedek dosyasının nerede ve ne kadar süre saklanacağına, kime verileceğine siz karar verirsiniz; yedekteki veriler için de veri sorumlusu ofistir. “Yedekten geri yükle” defterdeki kayıtların yerine yedektekileri koyar.

        Veritabanı bileşeni: sertifika defteri, ayrı bir veritabanı bileşeni gerektirir. Bileşen Pusula ile birlikte kurulmaz; defteri açtığınızda ya da 1.0.0'daki defterinizi taşımak için bir kez sorulur ve yalnız “İndir ve kur”a bastığınızda BraviVo'in sitesinden (bravivo.example) indirilir (yaklaşık 25 MB). Bu bağlantıda yalnız bilgisayarınızın IP adresi, bağlantı zamanı, istenen dosya adı ile uygulamanın adı ve sürümü iletilir (ayrıntı: Güncelleme denetimi aydınlatma metni); defter kayıtlarınız indirme sırasında hiçbir yere gönderilmez. İnternet bağlantısı yoksa bileşen kurulamaz ve sertifika defteri açılmaz. Bileşenin imzası ve özeti denetlenir.

        Aktarım: Calvavia Pusula hiçbir yere göndermez. Excel'e aktarma ve müşteriye gönderilecek metni kopyalama yalnız sizin seçtiğiniz yere yapılır. “WhatsApp ile paylaş” ve “E-posta ile gönder” metni (kayıttaki telefon ya da e-posta adresi alıcı olarak) sizin WhatsApp'ınızda ya da e-posta programınızda açar; iletiyi gözden geçirip gönderen sizsiniz ve gönderim o hizmetlerin kendi koşullarına tabidir. Metinde VKN ve T.C. kimlik numarası bulunmaz.

        Haklarınız: KVKK 11. madde kapsamındaki başvurularınızı ofisinize yapabilirsiniz.
        """;

    /// <summary>
    /// An empty register gets "Sertifika defteri boş." instead of "0 kayıt". Any other count says
    /// how many records go. Both forms end with the same cannot-be-undone sentence.
    /// </summary>
    public static string WithdrawMessage(int count) =>
        (count == 0 ? "Sertifika defteri boş." : $"Sertifika defterindeki {count} kayıt bu bilgisayardan silinecek.")
        + " Bu işlem geri alınamaz.";

    /// <summary>
    /// The subtitle starts with the count and RecordWord. It then shows either the last check
    /// formatted by DisplayTime.Format or a not-yet-checked text when lastCheck is null. Twelve
    /// records and no check read "12 kayıt · Henüz kontrol edilmedi".
    /// </summary>
    public static string Subtitle(int count, DateTimeOffset? lastCheck) =>
        $"{count} {RecordWord} · " + (lastCheck is { } last ? "Son kontrol: " + DisplayTime.Format(last) : "Henüz kontrol edilmedi");

    // Calm day counts: today, days left, days overdue, never "0 days left" or "-3 days".
    public static string DaysLeftText(int days)
    {
        // A negative count means the date has passed and is shown as a positive number: -3 becomes
        // "3 gün geçti".
        if (days < 0) return $"{-days} gün geçti";
        // Zero means the record ends today, which replaces a bare "0 gün".
        if (days == 0) return "Bugün bitiyor";
        return $"{days} gün";
    }

    /// <summary>
    /// Expired and urgent share the Danger tone and differ only by icon. Any status outside the
    /// three named ones counts as valid, with the Success tone.
    /// </summary>
    public static StatusInfo Status(RegisterStatus status, RegisterThresholds thresholds) => status switch
    {
        RegisterStatus.Doldu => new StatusInfo(StatusTone.Danger, StatusLabel(status, thresholds), "x"),
        RegisterStatus.Acil => new StatusInfo(StatusTone.Danger, StatusLabel(status, thresholds), "!"),
        RegisterStatus.Yaklasiyor => new StatusInfo(StatusTone.Warning, StatusLabel(status, thresholds), "!"),
        _ => new StatusInfo(StatusTone.Success, StatusLabel(status, thresholds), "onay"),
    };

    /// <summary>
    /// The urgent and approaching labels show the configured threshold, not the days left. With
    /// UrgentDays at 7, an urgent record reads "7 gün içinde" whether 2 or 7 days remain.
    /// DaysLeftText carries the exact count.
    /// </summary>
    public static string StatusLabel(RegisterStatus status, RegisterThresholds thresholds) => status switch
    {
        RegisterStatus.Doldu => "Süresi doldu",
        RegisterStatus.Acil => $"{thresholds.UrgentDays} gün içinde",
        RegisterStatus.Yaklasiyor => $"{thresholds.ApproachingDays} gün içinde",
        _ => "Geçerli",
    };

    public const string HistoryWithdrawn = "Sertifika takibi kapatıldı; sertifika defteri silindi.";

    /// <summary>
    /// This can be a const because concatenating constants is evaluated at compile time.
    /// ConsentChanged and the first line of Notice write the version into their own text, so those
    /// strings need changing along with NoticeVersion.
    /// </summary>
    public const string HistoryConsent =
        "Sertifika takibi açıldı (aydınlatma metni sürüm " + NoticeVersion + ").";

    public const string HistoryThresholds = "Sertifika takibi eşikleri değiştirildi.";

    // Shared card wording; the holder's name is masked (first letter per word, "•••").
    public const string Unassigned = "Firma atanmadı";
    public const string UnassignedFilter = "Firma atanmadı";
    public const string HolderLabel = "Kişinin adı (NES)";
    public const string HolderHelp = "Karttan alındı; bu bilgisayardaki defterde saklanır, hiçbir yere gönderilmez.";
    public const string FirmHelpUnassigned = "Firma henüz atanmadı; firmanın adını yazın ya da boş bırakın.";

    /// <summary>
    /// MaskHolder keeps each word's first letter, upper-cased with Turkish rules, followed by three
    /// bullets, and drops the rest of the word.
    /// </summary>
    public static string? MaskHolder(string? name)
    {
        // Null, empty or whitespace-only names return null rather than an empty mask.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Removing empty entries makes repeated spaces harmless. At most four words are kept, so a
        // five-word name shows four masked parts. Under Turkish casing a word starting with i
        // gives İ•••, not I•••.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4)
            .Select(w => char.ToUpper(w[0], CultureInfo.GetCultureInfo("tr-TR")) + "•••");
        return string.Join(' ', words);
    }

    public const string BalloonTitle = "Sertifika takibi";

    public const string ExportContent = "Sertifika takibi";
    public const string ExportSheet = "Sertifikalar";

    /// <summary>
    /// The holder's name is used only when no firm is assigned and a holder name exists. Every
    /// other record uses FirmName, including a record with an assigned firm and a holder.
    /// </summary>
    public static string? NoticeName(RegisterRecord record)
        => !record.IsFirmAssigned && record.HolderName is not null
            ? record.HolderName
            : record.FirmName;

    /// <summary>
    /// A get-only property initialised once. The web line keeps only the Host of the Uri, so the
    /// bare host name appears without scheme or path. CustomerMessage appends these lines in this
    /// order.
    /// </summary>
    public static IReadOnlyList<string> ContactLines { get; } =
    [
        "Telefon / WhatsApp: 0 (212) 555 01 23 (Hafta içi 09.00–18.00)",
        "E-posta: pusula@bravivo.example",
        "Web: " + new Uri("https://bravivo.example/kilavuz/pusula/").Host,
    ];

    /// <summary>
    /// Builds, in order: the greeting, a kind-specific paragraph with the due sentence and the list
    /// of what the customer must provide, an optional provider line, the contact lines and a fixed
    /// closing. It reads only kind, provider code, end date and the addressee's name, so no tax or
    /// identity number enters the text.
    /// </summary>
    public static string CustomerMessage(RegisterRecord record, DateOnly today)
    {
        // Despite its name, kind holds the provider's display name from
        // RegisterProviders.DisplayName. A null result leaves out the provider line further down.
        var kind = RegisterProviders.DisplayName(record.Kind, record.ProviderCode);
        // Only a negative day count takes the past tense. The end day itself (0 days left) and any
        // later count read as still ending, "... tarihinde sona eriyor".
        var due = RegisterRules.DaysLeft(record.ValidUntil, today) < 0
            ? Date(record.ValidUntil) + " tarihinde sona erdi"
            : Date(record.ValidUntil) + " tarihinde sona eriyor";
        var message = new System.Text.StringBuilder();

        // Paragraphs are separated by two newline characters. The text uses the newline character
        // throughout, not the platform line ending.
        message.Append(Salutation(record)).Append("\n\n");
        // A kind outside the three cases adds no paragraph, so the message goes straight from the
        // greeting to the provider and contact part.
        switch (record.Kind)
        {
            case RegisterKind.Nes:
                message.Append("Nitelikli elektronik sertifikanızın (e-imza) süresi ").Append(due).Append(". ");
                message.Append("Beyanname, e-Devlet ve resmî işlemlerde kesinti yaşamamanız için yenilemeyi BraviVo aracılığıyla yapabilirsiniz.\n\n");
                message.Append("Yenileme için bizim sizden istediklerimiz:\n");
                message.Append("- T.C. kimlik kartınız (kimlik doğrulaması için)\n");
                message.Append("- Güncel cep telefonu numaranız ve e-posta adresiniz\n");
                message.Append("- Kartınız ve kart okuyucunuz (yalnız sertifika yenileniyorsa)\n");
                break;
            case RegisterKind.MaliMuhur:
                message.Append("Firmanızın mali mühür sertifikasının süresi ").Append(due).Append(". ");
                message.Append("e-Fatura, e-Arşiv ve e-Defter işlemlerinin aksamaması için yenilemeyi BraviVo aracılığıyla yapabilirsiniz.\n\n");
                message.Append("Yenileme için bizim sizden istediklerimiz:\n");
                message.Append("- Yetkili tarafından imzalanacak mali mühür başvuru formu\n");
                message.Append("- İmza sirküleri ve vergi levhası\n");
                message.Append("- Yetkilinin kimlik bilgileri\n");
                break;
            case RegisterKind.Kep:
                message.Append("Firmanızın kayıtlı elektronik posta (KEP) hesabının süresi ").Append(due).Append(". ");
                message.Append("Resmî yazışmalarınızın aksamaması için hesabın süresini BraviVo aracılığıyla uzatabilirsiniz.\n\n");
                message.Append("Uzatma için bizim sizden istediklerimiz:\n");
                message.Append("- KEP hesabının sözleşme yenilemesi için onayınız\n");
                message.Append("- Yetkili kişinin güncel iletişim bilgileri\n");
                break;
        }
        // The provider line appears only when DisplayName returned a value, and it is set off by a
        // blank line before it.
        if (kind is { } provider)
        {
            message.Append("\nSertifika sağlayıcısı: ").Append(provider).Append(".\n");
        }
        message.Append("\nYenilemeyi başlatmak için bize ulaşmanız yeterli:\n");
        foreach (var line in ContactLines)
        {
            message.Append(line).Append('\n');
        }
        // The message ends with a fixed sign-off and office name, with no trailing newline.
        message.Append("\nSaygılarımızla,\nMali Ofis");
        return message.ToString();
    }

    // The recipient-choice note under the share buttons: which channels the record's own contacts open.
    public static string ShareRecipientNote(RegisterRecord record) =>
        (record.ContactPhone is null, record.ContactEmail is null) switch
        {
            (false, false) => "WhatsApp ve e-posta kayıttaki iletişim bilgilerine açılır.",
            (false, true) => "WhatsApp kayıttaki telefona açılır; e-postada alıcıyı siz seçersiniz.",
            (true, false) => "E-posta kayıttaki adrese açılır; WhatsApp'ta kişiyi siz seçersiniz.",
            _ => "Kayıtta iletişim bilgisi yok; alıcıyı WhatsApp'ta ya da e-posta programında siz seçersiniz.",
        };

    /// <summary>
    /// AddresseeHint returns null whenever Addressee finds a name. Otherwise it explains why the
    /// text opens with a plain greeting: an NES record lacks the holder's name, and other kinds
    /// lack a firm. Addressee treats an unassigned firm like a missing one, so a non-NES record
    /// with a firm name but IsFirmAssigned false also gets the firm hint.
    /// </summary>
    public static string AddresseeHint(RegisterRecord record) =>
        Addressee(record) is null
            ? record.Kind == RegisterKind.Nes
                ? "Metin ad olmadan başlıyor: kayıtta kişinin adı yok. Düzenle'den “Kişinin adı (NES)” alanını doldurabilirsiniz."
                : "Metin ad olmadan başlıyor: kayıtta firmanın unvanı yok. Düzenle'den firma adını yazabilirsiniz."
            : null;

    // An NES belongs to one person, so the message speaks to that person; every other kind speaks to the
    // firm when one is assigned.
    public static string Addressee(RegisterRecord record) => record.Kind == RegisterKind.Nes
        ? string.IsNullOrWhiteSpace(record.HolderName) ? null : record.HolderName
        : record.IsFirmAssigned && !string.IsNullOrWhiteSpace(record.FirmName)
            ? record.FirmName
            : null;

    /// <summary>
    /// With no addressee the greeting is the neutral "Merhaba,". Otherwise NES speaks to the person
    /// and other kinds speak to the firm's representative.
    /// </summary>
    public static string Salutation(RegisterRecord record)
    {
        var who = Addressee(record);
        if (who is null)
        {
            return "Merhaba,";
        }

        // A holder named X gives "Sayın X,", and a firm named Y gives "Sayın Y yetkilisi,".
        return record.Kind == RegisterKind.Nes
            ? $"Sayın {who},"
            : $"Sayın {who} yetkilisi,";
    }

    /// <summary>
    /// Always writes a two-digit day and month and a four-digit year, separated by dots. The
    /// invariant culture keeps the user's regional settings from changing digits or separators.
    /// </summary>
    public static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null is treated as empty and the input is trimmed, because DateTimeStyles.None allows no
    /// surrounding whitespace. Dotted or slashed dates are accepted, with or without leading zeros
    /// in day and month, but the year must have four digits. Any other form, an impossible day, or
    /// a year before 2000 or after 2100 returns null.
    /// </summary>
    public static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParseExact((text ?? "").Trim(), ["dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year is >= 2000 and <= 2100
            ? date : null;

    /// <summary>
    /// The five renewal steps in order: index 0 is not started and index 4 is installed.
    /// </summary>
    public static readonly IReadOnlyList<string> StepNames =
        ["Başlanmadı", "Müşteri bilgilendirildi", "Başvuru yapıldı", "Kart geldi", "Kuruldu"];

    /// <summary>
    /// Any index outside 0 to 4, such as -1 or 5, maps to the first name instead of throwing.
    /// </summary>
    public static string StepName(int step) => step is >= 0 and < 5 ? StepNames[step] : StepNames[0];

    /// <summary>
    /// The titles of the four import stages in order: file, column mapping, check, result.
    /// </summary>
    public static readonly IReadOnlyList<string> ImportSteps =
        ["Dosya", "Sütun eşleştirme", "Kontrol", "Sonuç"];
}
