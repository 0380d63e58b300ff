using System.Globalization;

namespace BraviVo.Esitleme;

/// <summary>Temizlikte silinen çalışma klasörleri ve süresi dolmadığı için kalanların sayısı.</summary>
public sealed record SurumTemizlikPlani(IReadOnlyList<string> Silinecek, int Saklanan);

/// <summary>
/// Hedef kökteki sürüm alanı: "_Pusula sürümleri/&lt;çalışma zamanı&gt;/&lt;yol&gt;". Üzerine yazılan ya da
/// silinen dosya buraya taşınır; işaret dosyası alanın Pusula'ya ait olduğunu gösterir.
/// </summary>
public static class SurumSaklama
{
    public const string AlanAdi = "_Pusula sürümleri";
    public const string IsaretYolu = AlanAdi + "/.pusula-surumler";
    private const string KlasorBicimi = "yyyy-MM-dd_HH-mm-ss";

    /// <summary>Çalışma klasörü adı UTC zamandır; bir çalışmanın tüm sürümleri tek klasörde toplanır.</summary>
    public static string SurumYolu(DateTimeOffset simdi, string yol)
        => AlanAdi + "/" + simdi.UtcDateTime.ToString(KlasorBicimi, CultureInfo.InvariantCulture) + "/" + yol;

    public static bool CalismaKlasoruMu(string ad, out DateTimeOffset zaman)
    {
        bool uyar = DateTime.TryParseExact(ad, KlasorBicimi, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t);
        zaman = uyar ? new DateTimeOffset(t, TimeSpan.Zero) : default;
        return uyar;
    }

    /// <summary>Saklama süresini aşan çalışma klasörlerini siler. İşaretsiz alana dokunulmaz.</summary>
    public static SurumTemizlikPlani Temizle(IDosyaSistemi fs, string kok, DateTimeOffset simdi, int gun)
    {
        string alan = AdAnahtari.Siki(AlanAdi);
        var ogeler = fs.SurumAlaniOgeleri(kok).ToList();
        var alanKaydi = ogeler.FirstOrDefault(o => o.Anahtar == alan);
        if (alanKaydi is null) return new SurumTemizlikPlani([], 0);
        if (alanKaydi.Dokunulmaz || !alanKaydi.KlasorMu) throw new EsitlemeHatasi(EsitKodlari.BaglantiAtlandi);
        if (!ogeler.Any(o => !o.KlasorMu && o.Anahtar == AdAnahtari.Siki(IsaretYolu)))
            throw new EsitlemeHatasi(EsitKodlari.SurumIsaretsiz);

        var silinecek = new List<string>();
        int saklanan = 0;
        foreach (var o in ogeler.Where(o => o.KlasorMu && !o.Dokunulmaz && AdAnahtari.Ust(o.Anahtar) == alan)
                     .OrderBy(o => o.Yol, StringComparer.Ordinal))
        {
            if (!CalismaKlasoruMu(AdAnahtari.Son(o.Yol), out var zaman)) continue;
            if (simdi - zaman < TimeSpan.FromDays(gun)) { saklanan++; continue; }
            fs.KlasorAgaciSil(kok, o.Yol);
            silinecek.Add(o.Yol);
        }
        return new SurumTemizlikPlani(silinecek, saklanan);
    }
}
