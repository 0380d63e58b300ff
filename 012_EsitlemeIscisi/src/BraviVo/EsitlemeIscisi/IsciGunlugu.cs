/*
 * Appends worker log lines to a file per day, tagging each line with the task id and the process
 * id. The file name uses the local date of the injected clock, so lines move to a new file at
 * local midnight. IO and access errors are swallowed. A lock serialises writers within one
 * instance, and the sharing flags let other processes read, write or delete the file at the same
 * time.
 */
using System.Globalization;
using System.Text;
using BraviVo.Core;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// İşçinin günlüğü: veri kökündeki logs klasöründe gün başına "esitleme-yyyyMMdd.log", tanılama
/// günlüğüyle aynı satır biçiminde. Yollar ve dosya adları yazılmaz; yazma hatası işi durdurmaz.
/// </summary>
public sealed class IsciGunlugu(string klasor, Guid gorevId, Func<DateTimeOffset> saat)
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly object _kilit = new();

    public void Bilgi(string olay, string ayrinti) => Yaz(DiagnosticLevel.Info, olay, ayrinti);
    public void Uyari(string olay, string ayrinti) => Yaz(DiagnosticLevel.Warning, olay, ayrinti);
    public void Hata(string olay, string ayrinti) => Yaz(DiagnosticLevel.Error, olay, ayrinti);

    /// <summary>Yalnız hatanın sınıfı; ileti yol taşıyabilir.</summary>
    public static string Tanim(Exception e) => "sinif=" + e.GetType().Name;

    private void Yaz(DiagnosticLevel duzey, string olay, string ayrinti)
    {
        try
        {
            var an = saat();
            // The N format writes the task id as 32 digits without hyphens. TrimEnd drops the
            // trailing space left when ayrinti is empty.
            var satir = DiagnosticLine.Format(an, duzey, "esitleme",
                $"gorev={gorevId:N} surec={Environment.ProcessId} {olay} {ayrinti}".TrimEnd()) + "\r\n";
            lock (_kilit)
            {
                // The folder is created on every write, so a log folder deleted while the worker
                // runs is recreated instead of causing a failure.
                Directory.CreateDirectory(klasor);
                var yol = Path.Combine(klasor, "esitleme-" + an.LocalDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                // Append mode creates the file if it is missing and adds the line at its end.
                using var akis = new FileStream(yol, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                akis.Write(Utf8.GetBytes(satir));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
