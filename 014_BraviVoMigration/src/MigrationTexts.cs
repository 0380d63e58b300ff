/*
 * Holds the Turkish user-facing texts of the rename migration: the notice before the move, the
 * welcome after it, and the failure, fallback and leftover-install messages.
 */
namespace BraviVo.Migration;

public static class MigrationTexts
{
    public const string WindowTitle = "Agrus Pusula";

    /// <summary>
    /// The lead sentence is split around the new name so that part can be shown on its own, while
    /// Before joins all three parts.
    /// </summary>
    public const string BeforeLeadStart = "e-Dönüşüm Asistanı'nın yeni adı ";
    public const string BeforeLeadName = "Agrus Pusula";
    public const string BeforeLeadEnd = ". Uygulama yeni yerine taşınacak; verileriniz ve ayarlarınız korunur.";
    public const string Before = BeforeLeadStart + BeforeLeadName + BeforeLeadEnd;
    public const string BeforeButton = "Devam";
    /// <summary>
    /// Tells the user the move waits for a running card operation or installation to finish.
    /// </summary>
    public const string BeforeNote = "Kart işlemi ya da kurulum sürüyorsa bitmesi beklenir.";

    /// <summary>
    /// Promises that old data stays backed up for 30 days and warns that a pinned taskbar shortcut
    /// may need re-pinning.
    /// </summary>
    public const string Welcome = "Agrus Pusula'ya hoş geldiniz. Uygulamanın adı değişti; verileriniz yeni klasöre taşındı. Eski verileriniz 30 gün yedekte duracak, sonra silinecek. Görev çubuğuna sabitlediğiniz kısayol kopmuş olabilir; gerekirse yeniden sabitleyin. Agrus Pusula artık 1.0.0 sürümündedir; \"önizleme\" ifadesi kalktı.";

    public const string WelcomeWhatsNew = "Bu sürümde neler var";
    public const string WelcomeOk = "Tamam";

    public const string FailedTitle = "Taşıma tamamlanamadı";
    /// <summary>
    /// Assures the user that nothing was deleted and that the move will be retried later.
    /// </summary>
    public const string FailedBody = "Agrus Pusula'ya taşıma bu seferlik tamamlanamadı. Verileriniz güvende: eski uygulamanız ve verileriniz olduğu gibi duruyor, hiçbir şey silinmedi. Uygulama eskisi gibi çalışmaya devam eder ve taşıma daha sonra yeniden denenir. Sorun sürerse “Sorun bildir” ile bize haber verebilirsiniz.";
    public const string FailedReportButton = "Sorun bildir";
    public const string FailedDetailsButton = "Ayrıntılar";
    public const string FailedOkButton = "Tamam";

    /// <summary>
    /// Says the data was moved but the app is running from the old folder; it pairs with
    /// MigrationState.NewExeUnavailableNoticeShown.
    /// </summary>
    public const string NewExeUnavailable = "Agrus Pusula yeni klasöründe açılamadı; bu sefer eski klasörden çalışıyor. Verileriniz yeni konuma taşındı, hiçbir şey silinmedi. Uygulamayı kurulum dosyasından yeniden kurarsanız her şey yeni konumdan açılır.";

    /// <summary>
    /// Failure text that points to the old data folder instead of the old program.
    /// </summary>
    public const string SetupFailedNoOldProgram = "Agrus Pusula'ya taşıma bu seferlik tamamlanamadı. Verileriniz silinmedi; eski klasörünüzde duruyor. Agrus Pusula'yı yeniden açtığınızda taşıma yeniden denenir. Sorun sürerse \"Sorun bildir\" ile bize haber verebilirsiniz.";

    /// <summary>
    /// Explains that the old program was left installed because its folder holds other files.
    /// </summary>
    public const string OldUninstallSkipped = "Eski e-Dönüşüm Asistanı bilgisayarınızda kaldı: kurulduğu klasörde başka dosyalarınız da olduğundan kendiliğinden kaldırılmadı. İsterseniz Windows Ayarlar > Uygulamalar bölümünden kaldırabilirsiniz.";

    /// <summary>
    /// Four sections separated by newlines: what happened, what happened to the data, how reporting
    /// works, and where to get help.
    /// </summary>
    public const string FailedDetails = "Ne oldu: Taşıma sırasında bir adım tamamlanamadı ya da yeni klasördeki verilerin eskisiyle aynı olduğu doğrulanamadı. Bu durumda taşıma geri alınır.\nVerileriniz: Taşıma, eski veri klasörünüzden yalnız okur; hiçbir şeyi silmez ve değiştirmez. Doğrulanmadan hiçbir şey kaldırılmaz.\nSorun bildir: Düğme, Sorun bildirimi penceresini açar. Bildirim dosyasını siz gönderirsiniz; Agrus Pusula hiçbir şeyi kendiliğinden göndermez (Sorun bildirimi aydınlatma metni).\nYardım: Sorularınız için destek@yardim.example adresine yazabilir ya da 0 (555) 000 00 00 numaralı telefonu arayabilirsiniz.";
}
