/*
 * Writes files through a temporary file in the same folder, which is flushed to disk and then
 * moved or swapped into place. Reads return null for a missing file, damaged files are moved aside
 * under a UTC-timestamped name, and old quarantine and leftover temporary files are deleted. The
 * names produced by Yaz and KarantinayaAl are exactly what GeciciAd and KarantinaAd recognise, so
 * changing one side means changing the other.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BraviVo.Esitleme.Depo;

/// <summary>
/// Yarım yazılmış dosya bırakmayan yazma: aynı klasörde geçici dosya, diske zorla, sonra yerine
/// koy (istenirse eskisi .bak olarak kalır). Bozuk dosya silinmez, ".corrupt-zaman" adıyla ayrılır.
/// </summary>
internal static class AtomikDosya
{
    private const string KarantinaEki = ".corrupt-";
    private const string ZamanBicimi = "yyyyMMddHHmmss";
    private static readonly TimeSpan GeciciYasi = TimeSpan.FromHours(1);
    /// <summary>
    /// Matches the eight hex characters Yaz takes from a Guid in "N" format, followed by ".tmp".
    /// </summary>
    private static readonly Regex GeciciAd = new(@"\.[0-9a-f]{8}\.tmp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 holds the 14 digits of ZamanBicimi, and the optional "-n" is the counter
    /// KarantinayaAl adds when a name is taken.
    /// </summary>
    private static readonly Regex KarantinaAd = new(@"\.corrupt-(\d{14})(-\d+)?$", RegexOptions.CultureInvariant);

    /// <summary>Dosya yoksa null.</summary>
    public static byte[]? Oku(string yol)
    {
        try { return File.ReadAllBytes(yol); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public static void Yaz(string yol, byte[] veri, bool yedekle) => Yaz(yol, akim => akim.Write(veri), yedekle);

    public static void Yaz(string yol, Action<Stream> yaz, bool yedekle)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        // The temporary name is the target plus eight hex characters plus ".tmp". CreateNew fails
        // instead of overwriting if such a name already exists.
        string gecici = yol + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var akim = new FileStream(gecici, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                yaz(akim);
                // The data is forced to disk before the rename, so the renamed file never holds a
                // partial write.
                akim.Flush(flushToDisk: true);
            }
            // File.Replace keeps the previous file as ".bak". Without a backup, or when the target
            // does not exist yet, a plain overwriting Move is used.
            if (yedekle && File.Exists(yol)) File.Replace(gecici, yol, yol + ".bak", ignoreMetadataErrors: true);
            else File.Move(gecici, yol, overwrite: true);
        }
        finally
        {
            // After success the temporary file is already gone; after a failure this removes the
            // partial file. A delete error is ignored so it cannot hide the original exception.
            try { File.Delete(gecici); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void KarantinayaAl(string yol, DateTimeOffset simdi)
    {
        if (!File.Exists(yol)) return;
        string temel = yol + KarantinaEki + simdi.UtcDateTime.ToString(ZamanBicimi, CultureInfo.InvariantCulture);
        string hedef = temel;
        // If the timestamped name is taken, "-2", "-3" and so on are tried until a free name is
        // found.
        for (int n = 2; File.Exists(hedef); n++) hedef = temel + "-" + n.ToString(CultureInfo.InvariantCulture);
        File.Move(yol, hedef);
    }

    /// <summary>Ayrılma zamanı <paramref name="gun"/> günden eski karantina dosyalarını siler.</summary>
    public static int KarantinaTemizle(string kok, DateTimeOffset simdi, int gun)
        => Sil(kok, "*" + KarantinaEki + "*", ad =>
            KarantinaAd.Match(ad) is { Success: true } m
            && DateTime.TryParseExact(m.Groups[1].Value, ZamanBicimi, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            && simdi - new DateTimeOffset(t, TimeSpan.Zero) > TimeSpan.FromDays(gun), null);

    /// <summary>Çökmüş yazmalardan kalan, bir saatten eski geçici dosyaları siler.</summary>
    public static int GeciciTemizle(string klasor, DateTimeOffset simdi)
        => Sil(klasor, "*.tmp", ad => GeciciAd.IsMatch(ad), simdi - GeciciYasi);

    /// <summary>
    /// Searches all subfolders. The uyar predicate gets only the file name. When oncesi is given,
    /// files written at or after it are kept; quarantine cleanup passes null and judges age from
    /// the name instead.
    /// </summary>
    private static int Sil(string kok, string desen, Func<string, bool> uyar, DateTimeOffset? oncesi)
    {
        if (!Directory.Exists(kok)) return 0;
        int silinen = 0;
        foreach (var dosya in Directory.EnumerateFiles(kok, desen, SearchOption.AllDirectories))
        {
            if (!uyar(Path.GetFileName(dosya))) continue;
            try
            {
                // The file-time check sits inside the try because reading the time can fail like
                // the delete can.
                if (oncesi is { } sinir && File.GetLastWriteTimeUtc(dosya) >= sinir.UtcDateTime) continue;
                File.Delete(dosya);
                silinen++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Files that could not be deleted are left in place and not counted.
        return silinen;
    }
}
