/*
 * Validates the command line for a scheduled worker program and builds per-user task names for one
 * Task Scheduler folder. IscideKomut checks its argument template and exe path against an install
 * folder, throwing ZamanlayiciHatasi with a code on any failure, and fills the {id} placeholder
 * with a task Guid. ZamanlayiciIsimleri derives an 8-character user tag from a hashed SID, so
 * GorevAdi and Ayristir round-trip only for the same SID.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Esitleme.Windows;

/// <summary>Zamanlayıcı işlemlerinde kodlu hata.</summary>
public sealed class ZamanlayiciHatasi : Exception
{
    public ZamanlayiciHatasi(string kod, Exception? ic = null) : base(kod, ic)
    {
        // The code doubles as the exception message and stays readable through Kod.
        Kod = kod;
    }

    public string Kod { get; }
}

/// <summary>İşçi programın komut satırı: exe yolu ve {id} yer tutuculu argüman şablonu.</summary>
public sealed record IscideKomut(string ExeYolu, string ArgumanSablonu = IscideKomut.VarsayilanSablon)
{
    public const string VarsayilanSablon = "--gorev {id} --zamanli";

    private static readonly Regex SablonDesen = new(@"^[A-Za-z0-9 \-{}]{1,100}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaces each {id} with the Guid in hyphenated "D" form; the template itself is not checked
    /// here.
    /// </summary>
    public string Argumanlar(Guid gorev) =>
        ArgumanSablonu.Replace("{id}", gorev.ToString("D"), StringComparison.Ordinal);

    public void Dogrula(string kurulumKlasoru)
    {
        // The template must be 1–100 letters, digits, spaces, hyphens or braces, and contain {id}
        // exactly once with no other brace left after removing it, so "--gorev {id} {x}" fails.
        if (string.IsNullOrWhiteSpace(ArgumanSablonu)
            || !SablonDesen.IsMatch(ArgumanSablonu)
            || CountOf(ArgumanSablonu, "{id}") != 1
            || ArgumanSablonu.Replace("{id}", "", StringComparison.Ordinal).AsSpan().IndexOfAny('{', '}') >= 0)
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ARGUMAN_SABLONU");
        }

        // The path must be absolute, not UNC, end in .exe, and already be normalized, so a path
        // with ".." differs from GetFullPath and is rejected.
        if (string.IsNullOrWhiteSpace(ExeYolu)
            || ExeYolu.Length > 1000
            || ExeYolu.Any(c => char.IsControl(c) || c is '"' or '*' or '<' or '>' or '?' or '|')
            || !Path.IsPathFullyQualified(ExeYolu)
            || ExeYolu.StartsWith(@"\\", StringComparison.Ordinal)
            || !ExeYolu.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFullPath(ExeYolu), ExeYolu, StringComparison.OrdinalIgnoreCase))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ISCI_YOLU");
        }

        if (string.IsNullOrWhiteSpace(kurulumKlasoru) || !Path.IsPathFullyQualified(kurulumKlasoru))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ISCI_DISARIDA");
        }

        // Trimming then adding one backslash makes "C:\App" and "C:\App\" give the same prefix and
        // keeps "C:\AppX\w.exe" from matching.
        string klasor = Path.GetFullPath(kurulumKlasoru).TrimEnd('\\') + "\\";
        if (!ExeYolu.StartsWith(klasor, StringComparison.OrdinalIgnoreCase))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ISCI_DISARIDA");
        }
    }

    private static int CountOf(string s, string part)
    {
        int sayi = 0;
        // Searching resumes after each match, so overlapping occurrences are not counted twice.
        for (int i = s.IndexOf(part, StringComparison.Ordinal); i >= 0; i = s.IndexOf(part, i + part.Length, StringComparison.Ordinal))
        {
            sayi++;
        }
        return sayi;
    }
}

/// <summary>Zamanlayıcı seçenekleri görev başına.</summary>
public sealed record ZamanlayiciSecenekleri(bool PildeCalis = false);

/// <summary>Görev Zamanlayıcı klasörü ve kullanıcıya özgü görev adları.</summary>
public static class ZamanlayiciIsimleri
{
    public const string Klasor = @"\BraviVo\Calvavia Pusula\Esitleme";

    private static readonly Regex Desen = new("^Gorev-(?<id>[0-9a-f]{32})-(?<kul>[0-9a-f]{8})$", RegexOptions.CultureInvariant);

    private static readonly Regex SidDesen = new(@"^S-1-\d{1,3}(-\d{1,10}){1,15}$", RegexOptions.CultureInvariant);

    public static bool SidGecerli(string sid) => sid != null && SidDesen.IsMatch(sid);

    public static string KullaniciKisa(string sid)
    {
        if (!SidGecerli(sid))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_KULLANICI");
        }
        // Uppercasing lets SIDs differing only in case share a tag; the lowercase hex matches
        // Desen's kul group.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid.ToUpperInvariant())))
            .Substring(0, 8).ToLowerInvariant();
    }

    public static string GorevAdi(Guid gorev, string sid) => $"Gorev-{gorev:N}-{KullaniciKisa(sid)}";

    public static Guid? Ayristir(string ad, string sid)
    {
        Match eslesme = Desen.Match(ad);
        // A name with another SID's tag returns null, just like a malformed name.
        if (!eslesme.Success || eslesme.Groups["kul"].Value != KullaniciKisa(sid))
        {
            return null;
        }
        // Desen guarantees 32 lowercase hex digits, which "N" parsing accepts.
        return Guid.ParseExact(eslesme.Groups["id"].Value, "N");
    }
}
