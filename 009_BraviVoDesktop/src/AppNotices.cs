using System.Globalization;

namespace BraviVo.Desktop;

/// <summary>The start-up and crash notices App shows before or beside the main window.</summary>
internal static class AppNotices
{
    public static string CatalogInvalid(string code) =>
        "Programın içindeki profil kataloğu doğrulanamadı; güvenlik için açılmadı. Programı yeniden kurun; sürerse sorun bildirin. (Kod: " + code + ")";

    /// <summary>A background error is shown only when it ends the process and the process is not already exiting.</summary>
    public static bool ShowsBackgroundFailure(bool isTerminating, bool exiting) => isTerminating && !exiting;

    public static string BackgroundFailure(DateTimeOffset at) =>
        "Arka planda beklenmeyen bir hata oluştu ve SelsaNo kapanmak zorunda (" +
        at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")) +
        "). Ayrıntı tanılama kaydına yazıldı; yeniden açıp “Sorun bildir” ile bize iletebilirsiniz. (Kod: APP_UNHANDLED)";
}
