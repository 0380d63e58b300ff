/*
 * Fixed Turkish user-facing strings for the notification-area icon, its menu, its balloon notice
 * and related settings.
 */
namespace BraviVo.Presentation;

public static class TrayTexts
{
    /// <summary>
    /// Because these are const, their values are copied into every assembly that uses them, so a
    /// change takes effect there only after that assembly is rebuilt.
    /// </summary>
    public const string Tooltip = "Calvavia Pusula";
    public const string Open = "Calvavia Pusula'yı aç";
    public const string Report = "Sorun bildir";
    public const string Exit = "Kapat";
    public const string NoticeTitle = "Calvavia Pusula çalışmaya devam ediyor";
    public const string NoticeText = "E-imza ya da mali mühür takıldığında açılır. Tamamen kapatmak için saatin yanındaki simgeye sağ tıklayıp Kapat'ı seçin.";
    public const string KeepRunningTitle = "Kapatınca saatin yanında çalışsın";
    public const string KeepRunningNote = "Pencereyi kapatınca Pusula saatin yanındaki simgede çalışmaya devam eder. Tamamen kapatmak için simgeye sağ tıklayıp Kapat'ı seçin.";
    public const string OpenOnCardTitle = "E-imza ya da mali mühür takılınca aç";
    public const string OpenOnCardNote = "Kart ya da e-imza takıldığında pencere açılır ve bilgisayar kontrol edilir. Karta bağlanılmaz, PIN sorulmaz.";
    public const string StartWithWindowsTitle = "Windows açılınca başlat";
    public const string StartWithWindowsNote = "Bilgisayar açılınca Pusula pencere açmadan saatin yanında başlar; takılan kartı böylece fark eder.";
    /// <summary>
    /// The text embeds the code STARTUP_REGISTRATION_FAILED, so the code appears in the same
    /// message the user sees.
    /// </summary>
    public const string StartupFailed = "Windows açılış ayarı değiştirilemedi. Ayar eski hâlinde kaldı. (Kod: STARTUP_REGISTRATION_FAILED)";
}
