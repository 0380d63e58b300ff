/*
 * Holds the sync screen's user-facing Turkish text as constants, plus small formatters that turn
 * counts, byte sizes, durations, schedules, day names and validation codes into display strings.
 * The constants are grouped by screen: the intro, the task list and banners, the three-step
 * wizard, scheduling, the comparison preview, the result report, the cloud-only question, the
 * settings tab, the removal dialog, the tray and notifications. Size-bearing messages (free space,
 * missing space, plan total, transfer rate) all go through FormatBytes, so sizes look the same
 * everywhere. The class keeps no state of its own, so its members can be called in any order and
 * from any screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraviVo.Esitleme;

namespace BraviVo.Presentation;

/// <summary>
/// Eşitleme yüzeyinin tüm kullanıcı metinleri ve bunları biçimleyen
/// yardımcılar (bayt, süre, gün adları, zamanlama özetleri).
/// </summary>
public static class SyncTexts
{
    /// <summary>
    /// Machine key for navigation, separate from NavLabel, so the visible label can be reworded
    /// without touching the key.
    /// </summary>
    public const string NavKey = "sync";

    public const string NavLabel = "Eşitleme";

    public const string Icon = "klasor";

    public const string Title = "Eşitleme";
    public const string Subtitle = "Seçtiğiniz klasörleri seçtiğiniz yere kopyalar. Dosyaların içeriği okunmaz, BraviVo'e gönderilmez.";

    public const string IntroTitle = "Eşitleme";
    public const string IntroNoticeLink = "Aydınlatma metni";
    public const string IntroStart = "Başla";
    /// <summary>
    /// Bullet points shown in array order on the intro screen. Exposing them as IReadOnlyList gives
    /// callers an ordered, index-addressable list. The 30-day figure in the second point is also
    /// written into CardBackupNote, so change both together.
    /// </summary>
    public static readonly IReadOnlyList<string> IntroPoints = new[]
    {
        "Yedek yerine geçmez; verilerinizin yedeğinden siz sorumlusunuz.",
        "Hedefte hiçbir dosya doğrudan silinmez. Üzerine yazılan ya da " +
        "silinen dosyanın eski hâli sürüm klasöründe saklanır (varsayılan 30 gün).",
        "Bulut hizmetinin klasörünü hedef seçerseniz dosyalar yurt dışına " +
        "aktarılabilir; size sorulur.",
    };

    public const string EmptyTitle = "Henüz eşitleme görevi yok.";
    public const string EmptyNote = "Bir klasörün kopyasını başka bir yerde güncel tutmak için görev ekleyin.";

    // ---- eylemler ----
    public const string NewTask = "Yeni görev";
    public const string TaskListName = "Eşitleme görevleri";
    public const string Compare = "Karşılaştır";
    public const string RunNow = "Şimdi eşitle";
    public const string Pause = "Duraklat";
    public const string Resume = "Sürdür";
    public const string Fix = "Düzelt";
    public const string Remove = "Kaldır";
    public const string Stop = "Durdur";
    public const string VerifyCopies = "Kopyaları doğrula";
    public const string Back = "Geri";

    public const string Preparing = "Hazırlanıyor…";
    public const string QueueNote = "Sırada: başka bir eşitleme çalışıyor.";
    public const string NeverRun = "Henüz çalışmadı";
    public const string NoNextRun = "Elle başlatılır";
    public const string PausedSchedule = "Zamanlama duraklatıldı";

    public const string LabelPairs = "Klasörler";
    public const string LabelMode = "Kip";
    public const string LabelSchedule = "Zamanlama";
    public const string LabelRetention = "Eski hâlleri sakla";
    public const string LabelLastRun = "Son çalışma";
    public const string LabelNextRun = "Sonraki çalışma";
    public const string LabelDeferred = "Ertelenen dosya";

    public const string LabelSource = "Kaynak";
    public const string LabelTarget = "Hedef";

    public const string BannerRepaired = "Zamanlama kaydı onarıldı.";
    public const string BannerCloudCopyNote = "Yalnızca bulutta duran dosya var: sorunuz var.";
    public const string BannerErrorOpened = "Zamanlı görev çalışmadı; sonucu aşağıda.";
    public const string Unresponsive = "Yanıt vermiyor; Durdur ile sonlandırabilirsiniz.";
    public const string Interrupted = "Çalışma yarıda kaldı; sonraki çalışma kaldığı yerden sürer.";
    public const string TaskInvalid = "Görev tanımı geçerli değil; Düzelt ile açıp denetleyin.";
    /// <summary>
    /// The path "Ayarlar › Eşitleme › Onar" repeats SettingsTab and RepairButton word for word, so
    /// renaming either of those means editing this text too.
    /// </summary>
    public const string ScheduleFailed = "Görev kaydedildi ama zamanlama kaydı yapılamadı. " +
                                          "Ayarlar › Eşitleme › Onar ile yeniden deneyin.";

    /// <summary>
    /// A count of 1 uses the word "Bir" instead of the digit. Turkish keeps the noun singular after
    /// a number, so only the wording of the 1 case changes. For example, 3 gives "3 görev
    /// çalışmadı. İncele."
    /// </summary>
    public static string BannerFailed(int count) =>
        count == 1 ? "Bir görev çalışmadı. İncele." : $"{count} görev çalışmadı. İncele.";

    /// <summary>
    /// Same pattern as BannerFailed: 1 gives "Bir görevde…", and 4 gives "4 görevde olağan dışı çok
    /// değişiklik oldu. İncele."
    /// </summary>
    public static string BannerRed(int count) =>
        count == 1 ? "Bir görevde olağan dışı çok değişiklik oldu. İncele." : $"{count} görevde olağan dışı çok değişiklik oldu. İncele.";

    /// <summary>
    /// Has no special case for 1, so a count of 1 reads "1 eşitleme görevi sizi bekliyor".
    /// </summary>
    public static string BannerWaiting(int count) => $"{count} eşitleme görevi sizi bekliyor";

    // ---- kartlar ----
    public const string WizardNewTitle = "Yeni eşitleme görevi";
    public const string WizardEditTitle = "Eşitleme görevini düzelt";
    public const string StepOne = "Ne yapmak istiyorsunuz?";
    public const string StepTwo = "Klasörler";
    public const string StepThree = "Ne zaman çalışsın?";
    public const string Next = "İleri";
    public const string Cancel = "Vazgeç";
    public const string SaveAndCompare = "Kaydet ve karşılaştır";

    /// <summary>
    /// Besides naming the wizard card, this title is what ModeNameOf shows for tasks built from the
    /// YedekAl template. The other three card titles name per-pair modes through ModeName.
    /// </summary>
    public const string CardBackupTitle = "Yedek al";
    public const string CardBackupNote =
        "Yeni ve değişen dosyaları başka bir yere kopyalar; her gece çalışır. " +
        "Üzerine yazılan dosyaların eski hâli 30 gün saklanır. Bu gerçek bir " +
        "yedek arşivi değildir.";
    /// <summary>
    /// Also serves as ModeName's fallback, so any mode other than Yansit and IkiYonlu is labelled
    /// "Güncelle".
    /// </summary>
    public const string CardUpdateTitle = "Güncelle";
    public const string CardUpdateNote =
        "Kaynaktaki yeni ve değişen dosyaları hedefe kopyalar. Hedefte hiçbir " +
        "şey silinmez. Süzgeçleri, zamanlamayı ve saklama süresini siz seçersiniz.";
    public const string CardMirrorTitle = "Yansıt";
    public const string CardMirrorNote =
        "Hedefi kaynağın birebir kopyası yapar. Kaynakta olmayan hedef dosyalar " +
        "sürüm klasörüne alınarak kaldırılır.";
    public const string CardTwoWayTitle = "İki yönlü";
    public const string CardTwoWayNote =
        "İki klasördeki değişiklikleri birbirine yansıtır. Çakışmada iki kopya " +
        "da saklanır; hiçbir dosya kaybolmaz.";

    public const string SourceLabel = "Kaynak klasör (kopyalanacak)";
    public const string TargetLabel = "Hedef klasör (kopyanın konacağı yer)";
    public const string Browse = "Gözat";
    public const string TryConnection = "Bağlantıyı dene";
    public const string AddPair = "Başka klasör çifti ekle";
    public const string RemovePair = "Çifti çıkar";
    public const string PairModeLabel = "Bu çiftin kipi";
    public const string TaskNameLabel = "Görev adı";
    public const string TaskNameHelp = "Ad listede ve bildirimlerde görünür; müşteri adı gibi kişisel bilgi yazmamanız önerilir.";
    public const string MarkedCloudBox = "Bu klasör bir bulut hizmetiyle eşitleniyor";

    public const string CloudUnsure = "Pusula, klasörün bir bulut hizmetiyle eşitlenip eşitlenmediğini her zaman anlayamaz.";
    public const string CloudDetectedLine = "Bu hedef bir bulut hizmetiyle eşitleniyor görünüyor; devam ederken uyarı gösterilir.";
    public const string ProbeSkippedForCloud = "Yazma denemesi, bulut uyarısını onayladıktan sonra yapılır.";
    public const string ProbeSourceOk = "Kaynak okunabiliyor";
    public const string ProbeSourceFail = "Kaynak okunamıyor";
    public const string ProbeTargetOk = "Hedef yazılabiliyor";
    public const string ProbeTargetFail = "Hedefe yazılamıyor";
    public const string ProbeTargetNotTried = "Hedefin yazılabilirliği denenmedi";

    // ---- zamanlama ----
    public const string ScheduleManual = "Yalnız ben başlatınca";
    public const string ScheduleDaily = "Her gün";
    public const string ScheduleDays = "Seçtiğim günlerde";
    public const string ScheduleHours = "Her … saatte bir";
    public const string ScheduleTimeLabel = "Saat (ss:dd)";
    public const string ScheduleHoursLabel = "Kaç saatte bir";
    public const string ScheduleHelp =
        "Windows oturumunuz açıkken çalışır. Bilgisayar uykudayken çalışmaz; " +
        "uyanınca kaçırılan çalışma bir kez yapılır.";

    public const string RetentionLabel = "Eski hâlleri sakla (gün)";
    public const string RetentionHelp =
        "Üzerine yazılan ya da silinen dosyaların eski hâli hedefteki sürüm " +
        "klasöründe bu kadar gün saklanır.";

    public const string AdvancedTitle = "Gelişmiş";
    public const string ConflictLabel = "İki yönlü çakışma";
    public const string ConflictKeepBoth = "İki kopyayı da sakla";
    public const string ConflictNewerWins = "Yeni olan kazansın (eskisi sürüm klasörüne)";
    public const string CloudOnlyLabel = "Yalnızca bulutta duran dosyalar";
    public const string CloudOnlyFollow = "Genel ayarı izle";
    public const string CloudOnlyAsk = "Her seferinde sor";
    public const string CloudOnlyDownload = "İndir ve kopyala";
    public const string CloudOnlySkip = "Atla";
    public const string CloudOnlyHelp = "Sorulmadan hiçbir dosya indirilmez. Seçim Ayarlar › Eşitleme'den de değişir.";
    public const string FilterExcludeLabel = "Hariç tutulacaklar (her satıra bir kalıp)";
    public const string FilterIncludeLabel = "Yalnız şunlar (boş bırakılırsa hepsi)";
    public const string FilterMaxSizeLabel = "En büyük dosya boyutu (MB, boş = sınırsız)";
    public const string FilterDatabaseBox = "Veritabanı dosyalarını (.mdf, .accdb, .pst…) hariç tut";
    public const string OpenFileBox = "Açık dosyayı denetle; kapanınca eşitle";
    public const string VerifyFirstRunBox = "İlk eşitlemeden sonra kopyaları doğrula";
    public const string VerifyFirstRunHelp = "Doğrulama hedefteki kopyaları okuyup kaynakla karşılaştırır (SHA-256); yalnız siz başlatınca yapılır.";
    public const string CompareFirstNote = "Önizlemeyi görmeden zamanlı çalışma başlamaz.";
    public const string BundledLinkNote = "Bu klasör bir bağlantıdır; asıl klasörü seçin.";
    public const string ConsentRefused = "Onay verilmediği için görev kaydedilmedi.";
    public const string SaveFailed = "Görev kaydedilemedi. Değişiklikleri denetleyip yeniden deneyin.";

    /// <summary>Kip adı (Güncelle/Yansıt/İki yönlü); Yedek bunu kullanmaz.</summary>
    public static string ModeName(EsitlemeKipi mode) => mode switch
    {
        EsitlemeKipi.Yansit => CardMirrorTitle,
        EsitlemeKipi.IkiYonlu => CardTwoWayTitle,
        _ => CardUpdateTitle,
    };

    /// <summary>
    /// Liste satırındaki kip etiketi: Yedek kendi adıyla, diğerleri klasör
    /// çiftlerinin kipleriyle (“Güncelle · Yansıt” gibi tekrarsız).
    /// </summary>
    public static string ModeNameOf(EsitlemeGorevi task) =>
        task.Sablon == GorevSablonu.YedekAl
            ? CardBackupTitle
            : string.Join(" · ", task.Ciftler.Select(c => ModeName(c.Kip)).Distinct());

    /// <summary>
    /// Turkish keeps "gün" singular after any number, so both branches have the same shape. For
    /// example, 30 gives "30 gün".
    /// </summary>
    public static string RetentionText(int days) => days == 1 ? "1 gün" : $"{days} gün";

    /// <summary>
    /// Joins the stored source and target paths with a spaced arrow, as they are, without
    /// shortening. For example, a pair from D:\A to E:\B shows "D:\A  →  E:\B".
    /// </summary>
    public static string PairLine(KlasorCifti pair) =>
        pair.Kaynak + "  →  " + pair.Hedef;

    /// <summary>
    /// Until a total is known (total is 0 or less), the caller gets the Preparing text instead of
    /// "0 / 0". The N0 format follows the current culture rather than tr-TR. For example, 1234 of
    /// 5000 shows "1.234 / 5.000 dosya" under tr-TR and "1,234 / 5,000 dosya" under en-US.
    /// </summary>
    public static string RunningText(int done, int total) =>
        total > 0 ? $"{done:N0} / {total:N0} dosya" : Preparing;

    /// <summary>
    /// Builds an accessible name by joining the task name and a state text with a comma. For
    /// example, ("Yedek", NeverRun) gives "Yedek, Henüz çalışmadı".
    /// </summary>
    public static string AutomationName(string taskName, string state) => taskName + ", " + state;

    /// <summary>
    /// The HH\:mm format escapes the colon so it prints literally instead of the culture's time
    /// separator, giving e.g. "Her gün 09:30". For selected days, a null Gunler counts as empty,
    /// and days are sorted Monday-first by ((int)d + 6) % 7: Monday 1→0 and Sunday 0→6. So {Sunday,
    /// Wednesday} at 18:00 gives "Çar, Paz 18:00". An hourly interval of 1 reads "Her saat", and 4
    /// reads "Her 4 saatte bir". Any other Tur value falls to the manual text.
    /// </summary>
    public static string ScheduleSummary(Zamanlama schedule) => schedule.Tur switch
    {
        ZamanlamaTuru.Gunluk => $"Her gün {schedule.Saat:HH\\:mm}",
        ZamanlamaTuru.SecilenGunler => $"{string.Join(", ", (schedule.Gunler ?? System.Array.Empty<DayOfWeek>()).OrderBy(d => ((int)d + 6) % 7).Select(DayShort))} {schedule.Saat:HH\\:mm}",
        ZamanlamaTuru.SaatteBir => schedule.SaatAraligi == 1 ? "Her saat" : $"Her {schedule.SaatAraligi} saatte bir",
        ZamanlamaTuru.CanliIzleme => "Canlı izleme",
        _ => "Yalnız elle başlatılınca",
    };

    /// <summary>
    /// Sunday, and any value outside the named weekdays, falls to the default arm and prints "Paz".
    /// </summary>
    public static string DayShort(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Pzt", DayOfWeek.Tuesday => "Sal", DayOfWeek.Wednesday => "Çar",
        DayOfWeek.Thursday => "Per", DayOfWeek.Friday => "Cum", DayOfWeek.Saturday => "Cmt",
        _ => "Paz",
    };

    /// <summary>
    /// Same mapping as DayShort with full names. Sunday and any unnamed value give "Pazar".
    /// </summary>
    public static string DayLong(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Pazartesi", DayOfWeek.Tuesday => "Salı", DayOfWeek.Wednesday => "Çarşamba",
        DayOfWeek.Thursday => "Perşembe", DayOfWeek.Friday => "Cuma", DayOfWeek.Saturday => "Cumartesi",
        _ => "Pazar",
    };

    // ---- karşılaştırma ----
    public const string CompareTitle = "Karşılaştırma";
    public const string TabCopy = "Kopyalanacak";
    public const string TabUpdate = "Güncellenecek";
    public const string TabDelete = "Silinecek";
    public const string TabConflict = "Çakışma";
    public const string TabUntouched = "Dokunulmayacak";
    public const string TabSkipped = "Atlanacak";
    public const string TabSame = "Aynı";
    public const string SearchLabel = "Dosya ara";
    public const string SearchHint = "Ara (/ ya da Ctrl+F)";
    public const string DoSync = "Eşitle";
    public const string FirstRunBand = "Bu görevin ilk çalışması. Hiçbir dosya silinmeyecek; üzerine yazılan dosyaların eski hâli “_Pusula sürümleri” klasörüne alınacak.";
    public const string PreviewEmpty = "Bu sekmede dosya yok.";
    public const string PreviewWaiting = "Karşılaştırma hazırlanıyor…";
    public const string PreviewFailed = "Karşılaştırma yapılamadı.";
    public const string RowCopy = "Kopyalanacak";
    public const string RowUpdate = "Güncellenecek, eski hâli saklanacak";
    public const string RowDelete = "Silinecek, eski hâli saklanacak";
    public const string RowRename = "Adı düzeltilecek";
    public const string RowConflict = "Çakışma, iki kopya saklanacak";
    public const string RowUntouched = "Hedefte değişmiş, dokunulmayacak";
    public const string RowSkipped = "Atlanacak";
    public const string RowDeferred = "Sonraya kalacak";
    public const string RowSame = "Aynı";
    public const string ConfirmManyTitle = "Çok sayıda dosya güncellenecek";
    public const string ConfirmManyYes = "Eşitle";

    /// <summary>
    /// The denominator is fixed at 3, matching StepOne to StepThree. For example, 2 gives "Adım 2 /
    /// 3".
    /// </summary>
    public static string StepLine(int step) => $"Adım {step} / 3";

    /// <summary>
    /// The number comes from the caller. For example, 4 gives "Görev 4".
    /// </summary>
    public static string DefaultTaskName(int number) => $"Görev {number}";
    /// <summary>
    /// Size is formatted by FormatBytes. For example, 5368709120 bytes is exactly 5 GB and prints
    /// "Hedefte 5 GB boş yer var".
    /// </summary>
    public static string ProbeFree(long bytes) => "Hedefte " + FormatBytes(bytes) + " boş yer var";

    /// <summary>
    /// Matches the code string exactly, with case-sensitive comparison. Any code not listed is
    /// passed to EsitKodlari.Aciklama, so a new code shows whatever that returns until a case is
    /// added here. The 80-character name limit and the 1-day minimum are written into the texts
    /// themselves, not taken from code here, so update them together with the rules they describe.
    /// </summary>
    public static string ValidationText(string code) => code switch
    {
        "ESIT_KLASOR_ICICE" => "Hedef klasör kaynak klasörün içinde olamaz (ya da tersi).",
        "ESIT_AYNI_KLASOR" => "Kaynak ve hedef aynı klasör olamaz.",
        "ESIT_KORUNAN_KLASOR" => "Windows ve Program Files klasörleri ile Pusula'nın kendi veri klasörü seçilemez.",
        "ESIT_SURUCU_KOKU" => "Sürücünün ya da paylaşımın tamamı seçilemez; bir klasör seçin.",
        "ESIT_YOL_GECERSIZ" => "Klasör yolu geçerli değil. Tam bir yol yazın (ör. D:\\Belgeler ya da \\\\nas\\paylasim\\Belgeler).",
        "ESIT_YOL_UZUN" => "Yol çok uzun.",
        "ESIT_GOREV_ADI_GECERSIZ" => "Görev adı boş olamaz ve 80 karakteri aşamaz.",
        "ESIT_CIFT_YOK" => "En az bir klasör çifti seçin.",
        "ESIT_HEDEF_CAKISMASI" => "İki klasör çifti aynı hedefe yazıyor.",
        "ESIT_DONGU" => "İki çift birbirini döngüye sokuyor.",
        "ESIT_ZAMANLAMA_GECERSIZ" => "Zamanlama geçerli değil: saati, günü ya da saat aralığını denetleyin.",
        "ESIT_SURUM_SURESI_GECERSIZ" => "Saklama süresi en az 1 gün olmalı.",
        "ESIT_SABLON_KIP_UYUMSUZ" => "\"Yedek al\" yalnız Güncelle kipiyle kullanılır.",
        "ESIT_ONAY_GEREKLI" => "Bulut hedefi için onay gerekir.",
        _ => EsitKodlari.Aciklama(code),
    };

    /// <summary>Planın tek satırlık özeti: her kalemin sayısı ve toplam boyut.</summary>
    public static string SummaryLine(PlanOzeti o, long bytes) =>
        $"Kopyalanacak {o.Kopyalanan:N0} · Güncellenecek {o.Guncellenen:N0} (eski hâli saklanacak) · Silinecek {o.Silinen:N0} · Çakışma {o.Cakisma:N0} · " +
        $"Hedefte değişmiş, dokunulmayacak {o.HedefteFazlalik:N0} · Atlanacak {o.Atlanan:N0} · Aynı {o.Ayni:N0} · Toplam {FormatBytes(bytes)}";

    /// <summary>
    /// Accessible name for a preview row. For example, ("rapor.docx", RowCopy) gives "rapor.docx,
    /// Kopyalanacak".
    /// </summary>
    public static string RowAutomationName(string name, string action) => name + ", " + action;
    /// <summary>
    /// FormatBytes uses tr-TR, so 1536 bytes reads "Hedefte 1,5 KB yer eksik." with a decimal
    /// comma.
    /// </summary>
    public static string NoSpace(long missing) => "Hedefte " + FormatBytes(missing) + " yer eksik.";
    /// <summary>
    /// The count uses N0 in the current culture. For example, (TabCopy, 1200) gives "Kopyalanacak
    /// (1.200)" under tr-TR.
    /// </summary>
    public static string TabLabel(string tab, int count) => $"{tab} ({count:N0})";
    /// <summary>
    /// Shown before overwriting many files. The count is grouped with N0, so 2500 gives "2.500
    /// dosyanın…" under tr-TR.
    /// </summary>
    public static string ConfirmManyText(int count) =>
        $"{count:N0} dosyanın üzerine yazılacak; eski hâlleri sürüm klasörüne alınır. Eşitlensin mi?";

    // ---- sonuç raporu ----
    public const string ReportTitle = "Sonuç raporu";
    public const string ReportCopied = "Kopyalanan";
    public const string ReportChanged = "Değişen";
    public const string ReportDeleted = "Silinen";
    public const string ReportVersioned = "Sürüme alınan";
    public const string ReportSame = "Aynı";
    public const string ReportSkipped = "Atlanan";
    public const string ReportDeferred = "Ertelenen";
    public const string ReportErrors = "Hata";
    public const string ReportDeferredTitle = "Ertelenenler (sonraki çalışmada denenecek)";
    public const string ReportVerifyTitle = "Kopya doğrulaması";
    public const string ReportVerifyClean = "Doğrulanan kopyaların hepsi kaynakla aynı.";
    public const string ReportVerifyNone = "Bu çalışmada kopyalar doğrulanmadı.";
    public const string OpenVersionFolder = "Sürüm klasörünü aç";
    public const string OpenInHistory = "Geçmiş'te aç";
    public const string ReportRowsTitle = "Dosyalar";
    public const string ReportNone = "Bu görevin henüz raporu yok.";

    /// <summary>
    /// From one minute up, it shows truncated whole minutes plus the seconds component (0–59). So
    /// 125.7 s gives "2 dk 5 sn", and 90 min 5 s gives "90 dk 5 sn" with no hours unit. Below a
    /// minute, seconds are rounded up with a floor of 1. So 12.1 s gives "13 sn", and 0 s or any
    /// negative span gives "1 sn".
    /// </summary>
    public static string ReportDuration(TimeSpan span) => span.TotalMinutes >= 1
        ? $"{(int)span.TotalMinutes} dk {span.Seconds} sn"
        : $"{Math.Max(1, (int)Math.Ceiling(span.TotalSeconds))} sn";

    /// <summary>Hız yalnız yeterli süre ve taşınan veri varken yazılır; anlık
    /// tepedeki değere dayanmaz (raporda ortalama).</summary>
    public static string ReportRate(long bytes, TimeSpan span) =>
        span.TotalSeconds >= 1 && bytes > 0 ? FormatBytes((long)(bytes / span.TotalSeconds)) + "/sn" : "";

    /// <summary>
    /// The count is grouped with N0. For example, 3 gives "3 kopya kaynakla aynı değil ya da
    /// doğrulanamadı."
    /// </summary>
    public static string ReportVerifyIssues(int count) => $"{count:N0} kopya kaynakla aynı değil ya da doğrulanamadı.";

    // ---- bulut-yalnız sorusu ----
    public const string CloudQuestionTitle = "Yalnızca bulutta duran dosyalar var";
    public const string CloudQuestionDownload = "İndir ve kopyala";
    public const string CloudQuestionSkip = "Atla";
    public const string CloudQuestionLater = "Sonra karar vereyim";
    /// <summary>
    /// The count is grouped with N0. For example, 1500 gives "1.500 dosya yalnızca bulutta
    /// duruyor…" under tr-TR.
    /// </summary>
    public static string CloudQuestionText(int count) =>
        $"{count:N0} dosya yalnızca bulutta duruyor. Kopyalamak için indirilmeleri gerekir. İndirilip kopyalansın mı?";

    public const string HistoryFinished = "Eşitleme tamamlandı";
    /// <summary>
    /// The counts are plain integer conversions with no N0 grouping. The skipped clause is added
    /// only when skipped is above zero. So counts 3, 1, 0 with skipped 0 give "Eşitleme tamamlandı:
    /// 3 kopyalandı, 1 değişti, 0 silindi", and skipped 2 adds ", 2 atlandı".
    /// </summary>
    public static string HistoryLine(CalismaBildirimi n, int skipped) =>
        HistoryFinished + $": {n.Kopyalanan} kopyalandı, {n.Degisen} değişti, {n.Silinen} silindi" + (skipped > 0 ? $", {skipped} atlandı" : "");

    // ---- ayarlar › Eşitleme sekmesi ----
    public const string SettingsTabKey = "esitleme";
    public const string SettingsTab = "Eşitleme";
    public const string SettingsRateTitle = "Hız sınırı (MB/sn)";
    public const string SettingsRateNote = "Boş bırakırsanız sınır olmaz. Kopyalama arka planda ve düşük öncelikle çalışır.";
    public const string SettingsPowerTitle = "Pilde de çalış";
    public const string SettingsPowerNote = "Kapalıyken zamanlı görevler pilde başlamaz. Bilgisayar uykudan uyandırılmaz.";
    public const string SettingsCloudTitle = "Yalnızca bulutta duran dosyalar (genel ayar)";
    public const string SettingsCloudNote = "Görevin kendi seçimi yoksa bu geçerlidir. Sorulmadan hiçbir dosya indirilmez.";
    public const string SettingsRetentionTitle = "Yeni görevlerde eski hâlleri sakla (gün)";
    public const string SettingsConflictTitle = "İki yönlü çakışmada (yeni görevler)";
    public const string SettingsThresholdTitle = "Kırmızı uyarı eşiği";
    /// <summary>
    /// Describes a two-part rule: the red warning needs both the changed-file ratio and the minimum
    /// file count, taken from the two labels below, to be reached.
    /// </summary>
    public const string SettingsThresholdNote = "Değişen dosyaların payı bu orana ve en az şu dosya sayısına ulaşınca bildirim kırmızı uyarı olur. Görev durmaz; eski hâller zaten saklanır.";
    public const string SettingsThresholdRatioLabel = "Oran (%)";
    public const string SettingsThresholdMinLabel = "En az dosya";
    public const string SettingsReportTitle = "Raporları sakla (gün)";
    public const string SettingsReportNote = "Boş bırakırsanız raporlar görev kaldırılana ya da geçmiş temizlenene kadar saklanır. Raporlar dosya adları içerir ve yalnız bu bilgisayarda durur.";
    public const string SavedToast = "Kaydedildi.";
    /// <summary>
    /// Tells the user the previous setting value was kept after invalid input.
    /// </summary>
    public const string SettingsInvalid = "Girdiğiniz değer geçerli değil; önceki değer korundu.";
    public const string SettingsScheduleTitle = "Zamanlama kaydı";
    public const string RepairButton = "Onar";
    public const string ClearHistoryButton = "Eşitleme geçmişini temizle";
    public const string ClearHistoryTitle = "Eşitleme geçmişi silinsin mi?";
    public const string ClearHistoryText =
        "Çalışma raporları ve geçmiş satırları silinir. " +
        "Hedeflere kopyalanmış dosyalara ve sürüm klasörlerine dokunulmaz. " +
        "Bu işlem geri alınamaz.";
    public const string ClearHistoryConfirm = "Geçmişi temizle";

    // ---- aydınlatma metni ----
    public const string NoticeButton = "Eşitleme";

    /// <summary>
    /// A total of 0 takes precedence whatever registered holds. Otherwise the text uses a fixed
    /// "'i" suffix. For example, (3, 5) gives "5 görevin 3'i kayıtlı".
    /// </summary>
    public static string ScheduleStatus(int registered, int total) =>
        total == 0 ? "Zamanlanmış görev yok." : $"{total} görevin {registered}'i kayıtlı";

    /// <summary>
    /// Returns an empty string for 0, so callers get nothing to show when every registration
    /// succeeded. For example, 2 gives "2 kayıt yapılamadı."
    /// </summary>
    public static string ScheduleStatusFailed(int failed) =>
        failed == 0 ? "" : $"{failed} kayıt yapılamadı.";

    public const string RemoveTitle = "Görev kaldırılsın mı?";
    public const string RemoveConfirm = "Görevi kaldır";
    /// <summary>
    /// Wraps the task name in typographic quotes exactly as passed. For example, "Yedek" gives
    /// "“Yedek” görevi ve zamanlaması kaldırılır…".
    /// </summary>
    public static string RemoveText(string name) =>
        "“" + name + "” görevi ve zamanlaması kaldırılır. Hedeflere kopyalanmış dosyalar ve sürüm klasörleri silinmez.";

    // ---- simge paneli + bildirimler ----
    public const string TrayOpen = "Eşitlemeyi aç";
    public const string TrayLastOk = "son çalışma başarılı";
    public const string TrayLastRed = "son çalışmada olağan dışı değişiklik";
    public const string TrayLastFailed = "son çalışma tamamlanamadı";

    /// <summary>
    /// A null lastResult drops the " · " separator along with the result. For example, (2,
    /// TrayLastOk) gives "Eşitleme: 2 görev · son çalışma başarılı", and (2, null) gives "Eşitleme:
    /// 2 görev".
    /// </summary>
    public static string TrayInfo(int tasks, string? lastResult) =>
        lastResult is null ? $"Eşitleme: {tasks} görev" : $"Eşitleme: {tasks} görev · {lastResult}";

    /// <summary>
    /// Turkish puts the percent sign before the number, so 45 gives "Eşitleniyor: %45". The value
    /// is printed as passed, with no clamping to 0–100.
    /// </summary>
    public static string TrayRunning(int percent) => $"Eşitleniyor: %{percent}";

    public const string NoticeDoneTitle = "Eşitleme tamamlandı";
    public const string NoticeDeferredTitle = "Eşitleme tamamlandı, bazı dosyalar sonraya kaldı";
    public const string NoticeRedTitle = "Eşitleme tamamlandı: dikkat";
    public const string NoticeFailTitle = "Eşitleme çalışmadı";
    public const string NoticeConsentTitle = "Eşitleme durdu";
    public const string NoticeNoSpaceTitle = "Eşitleme başlamadı";
    public const string NoticeStoppedTitle = "Eşitleme durduruldu";

    // ---- bayt biçimi ----
    public static string FormatBytes(long bytes)
    {
        // A fixed tr-TR culture gives a decimal comma whatever the UI culture is.
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Values below 1024 print as whole bytes, e.g. "512 B". This includes zero and negative
        // values, which never reach the scaling loop.
        if (bytes < 1024) return $"{bytes} B";
        double value = bytes;
        string[] units = ["KB", "MB", "GB", "TB"];
        // Starts at -1 because every value reaching this point is at least 1024. The loop
        // therefore runs at least once, and the first division lands on index 0 (KB).
        int unit = -1;
        // Scaling stops at TB, so larger sizes stay in TB. For example, 2048 TB prints "2048 TB"
        // rather than moving to a larger unit.
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // At 100 or above it shows no decimals, and below 100 one optional decimal. So 1536 gives
        // "1,5 KB", 1048576 gives "1 MB" and 157286400 gives "150 MB". Rounding applies after
        // scaling, so 1048575 bytes (1023.999 KB) prints "1024 KB".
        return value.ToString(value >= 100 ? "0" : "0.#", tr) + " " + units[unit];
    }
}
