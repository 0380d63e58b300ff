namespace BraviVo.Esitleme.Windows;

/// <summary><c>\\?\</c> önekli genişletilmiş yol biçemiyle çalışır.</summary>
public static class UzunYol
{
    /// <summary>Kökü doğrular ve genişletilmiş biçeme çevirir.</summary>
    public static string Kok(string kok)
    {
        var sonuc = GuvenliYol.KokDogrula(kok);
        if (!sonuc.Gecerli) throw new EsitlemeHatasi(sonuc.Kod);

        var normal = sonuc.Normal;
        // A drive root such as C:\ keeps its trailing backslash, which it needs to stay a root.
        if (normal.Length == 3 && normal[1] == ':') return @"\\?\" + normal;

        normal = normal.TrimEnd('\\');
        // A UNC path \\server\share becomes \\?\UNC\server\share, so only the two leading
        // backslashes are dropped.
        return normal.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + normal[2..]
            : @"\\?\" + normal;
    }

    /// <summary>Genişletilmiş biçimli bir köke doğrulanmış göreli yolu ekler.</summary>
    public static string Birlestir(string genisKok, string goreli)
    {
        // An empty relative path means the root itself and is not validated.
        if (goreli.Length == 0) return genisKok;

        var sonuc = GuvenliYol.GoreliDogrula(goreli);
        if (!sonuc.Gecerli) throw new DosyaIslemHatasi(sonuc.Kod, 0);

        // Forward slashes become backslashes because extended paths are passed to the system
        // without any separator normalisation.
        return genisKok.TrimEnd('\\') + @"\" + sonuc.Normal.Replace('/', '\\');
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
