/*
 * Reports a failed scheduled run by launching a separate executable with a two-item argument list
 * that carries the task id, and parses that same list on the receiving side. Argumanlar and
 * Ayristir are inverses: Ayristir accepts only the exact shape Argumanlar produces. KurulumKlasoru
 * derives the install folder from the worker's path, PusulaYolu finds the executable there,
 * Bildirilmeli decides whether to report, and Bildir launches through an ISurecBaslatici,
 * returning false rather than throwing on a missing file or common launch failures.
 */
using System.ComponentModel;

namespace BraviVo.Esitleme.Windows;

/// <summary>Zamanlı çalışmanın hatasını Pusula'yı başlatarak bildirir.</summary>
public static class EsitlemeHataBildirimi
{
    public const string PusulaArgumani = "--esitleme-hata";
    public const string PusulaExeAdi = "CalvaviaPusula.exe";
    public const string IsciAltKlasoru = "esitleme";

    /// <summary>
    /// The "D" format gives 36 characters: 32 hex digits with four hyphens and no braces.
    /// </summary>
    public static IReadOnlyList<string> Argumanlar(Guid gorev) => [PusulaArgumani, gorev.ToString("D")];

    public static Guid? Ayristir(IReadOnlyList<string> args)
    {
        // A third argument, a braced or unhyphenated GUID, or a different flag all yield null.
        if (args.Count != 2 || args[0] != PusulaArgumani || args[1].Length != 36
            || !Guid.TryParseExact(args[1], "D", out Guid gorev))
        {
            return null;
        }

        return gorev;
    }

    /// <summary>İşçi kendi alt klasöründeyse kurulum klasörü onun üstüdür.</summary>
    public static string? KurulumKlasoru(string iscideExe)
    {
        string? klasor = Path.GetDirectoryName(Path.GetFullPath(iscideExe));
        // For C:\App\esitleme\w.exe the folder name matches case-insensitively, so C:\App is
        // returned; for C:\App\w.exe, C:\App is returned unchanged.
        if (!string.Equals(Path.GetFileName(klasor), IsciAltKlasoru, StringComparison.OrdinalIgnoreCase))
        {
            return klasor;
        }

        return Path.GetDirectoryName(klasor);
    }

    public static string? PusulaYolu(string kurulumKlasoru)
    {
        string yol = Path.Combine(kurulumKlasoru, PusulaExeAdi);
        if (!File.Exists(yol))
        {
            return null;
        }

        return yol;
    }

    /// <summary>
    /// A run that is not scheduled, exits with code 0, or was cancelled by the user is not
    /// reported.
    /// </summary>
    public static bool Bildirilmeli(bool zamanliCalisma, int cikisKodu, bool kullaniciIptali) =>
        zamanliCalisma && cikisKodu != 0 && !kullaniciIptali;

    public static bool Bildir(string? pusulaExe, Guid gorev, ISurecBaslatici baslatici)
    {
        if (string.IsNullOrEmpty(pusulaExe) || !File.Exists(pusulaExe))
        {
            return false;
        }

        try
        {
            baslatici.Baslat(pusulaExe, Argumanlar(gorev));
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }
}
