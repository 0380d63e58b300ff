namespace BraviVo.Esitleme.Windows;

/// <summary><c>\\?\</c> önekli genişletilmiş yol biçemiyle çalışır.</summary>
public static class UzunYol
{
    /// <summary>Kökü doğrular ve genişletilmiş biçeme çevirir.</summary>
    public static string Kok(string kok)
    {
        var dgr = GuvenliYol.KokDogrula(kok);
        if (!dgr.Gecerli) throw new EsitlemeHatasi(dgr.Kod);

        var dos = dgr.Normal;
        // A drive root such as C:\ keeps its trailing backslash, which it needs to stay a root.
        if (dos.Length == 3 && dos[1] == ':') return @"\\?\" + dos;

        dos = dos.TrimEnd('\\');
        // A UNC path \\server\share becomes \\?\UNC\server\share, so only the two leading
        // backslashes are dropped.
        return dos.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + dos[2..]
            : @"\\?\" + dos;
    }

    /// <summary>Genişletilmiş biçimli bir köke doğrulanmış göreli yolu ekler.</summary>
    public static string Birlestir(string genisKok, string goreli)
    {
        // An empty relative path means the root itself and is not validated.
        if (goreli.Length == 0) return genisKok;

        var eylem = GuvenliYol.GoreliDogrula(goreli);
        if (!eylem.Gecerli) throw new DosyaIslemHatasi(eylem.Kod, 0);

        // Forward slashes become backslashes because extended paths are passed to the system
        // without any separator normalisation.
        return genisKok.TrimEnd('\\') + @"\" + eylem.Normal.Replace('/', '\\');
    }

    /// <summary>Genişletilmiş adı <c>\??\</c> önekli NT yoluna çevirir.</summary>
    internal static string Nt(string genis)
    {
        if (!genis.StartsWith(@"\\?\", StringComparison.Ordinal))
            throw new ArgumentException("not extended");
        // \\?\C:\a becomes \??\C:\a, the form the rename structure expects.
        return @"\??\" + genis[4..];
    }

    /// <summary>Göreli yolun üst dalı; yoksa boş.</summary>
    internal static string Ust(string goreli)
    {
        var son = goreli.LastIndexOf('/');
        return son >= 0 ? goreli[..son] : "";
    }
}
