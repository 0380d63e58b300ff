/*
 * Stores each pair's run report as a JSON file in the task's report folder, named by UTC finish
 * time and the compact pair id. It also keeps a history file with one row-less report per line.
 * Listing, reading and age-based deletion rely only on the file name, which Baslik parses; names
 * off the pattern are ignored or rejected. History appends, trimming and deletion all take the
 * "gecmis" lock, so they do not interleave.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVo.Esitleme.Depo;

/// <summary>Rapor dosyasının adından okunan başlık.</summary>
public sealed record RaporBasligi(Guid CiftId, DateTimeOffset Bitis);

public sealed record RaporOgesi(string DosyaAdi, RaporBasligi Baslik);

/// <summary>
/// Raporlar: görev başına klasörde çift ve bitiş zamanıyla adlanmış JSON dosyaları
/// ("yyyyMMdd-HHmmssfffffff-&lt;cift32&gt;.json", UTC). Geçmiş: her çalışma için satırsız bir rapor
/// satırı (gecmis.jsonl).
/// </summary>
public sealed class RaporDeposu(DepoBaglami baglam)
{
    private const string ZamanBicimi = "yyyyMMdd-HHmmssfffffff";
    /// <summary>
    /// 8 date digits, a dash, then 6 time and 7 fraction digits, then 32 lowercase hex for the
    /// pair. This must match ZamanBicimi and what Kisa writes, since Baslik parses the hex back
    /// with Guid format "N".
    /// </summary>
    private static readonly Regex AdKalibi = new(@"^(\d{8}-\d{13})-([0-9a-f]{32})\.json$", RegexOptions.CultureInvariant);

    private string GecmisKilidi => baglam.Klasor.Kilit("gecmis");

    public void Yaz(CalismaRaporu rapor)
    {
        baglam.Klasor.Hazirla();
        // The fixed-width UTC time leads the name, so an ordinal sort of names is also a sort by
        // finish time.
        string ad = rapor.Bitis.UtcDateTime.ToString(ZamanBicimi, CultureInfo.InvariantCulture)
            + "-" + EsitlemeKlasoru.Kisa(rapor.CiftId) + ".json";
        // No ".bak" is kept, because each report has its own file name.
        AtomikDosya.Yaz(Path.Combine(baglam.Klasor.RaporKlasoru(rapor.GorevId), ad),
            JsonSerializer.SerializeToUtf8Bytes(rapor, DepoJson.Secenekler), false);
    }

    public IReadOnlyList<RaporOgesi> Listele(Guid gorevId)
    {
        string klasor = baglam.Klasor.RaporKlasoru(gorevId);
        if (!Directory.Exists(klasor)) return [];
        var ogeler = new List<RaporOgesi>();
        foreach (var dosya in Directory.EnumerateFiles(klasor, "*.json"))
            if (Baslik(Path.GetFileName(dosya)) is { } baslik) ogeler.Add(new(Path.GetFileName(dosya), baslik));
        // Oldest report first.
        return [.. ogeler.OrderBy(o => o.DosyaAdi, StringComparer.Ordinal)];
    }

    /// <summary>Ad kalıba uymazsa <see cref="DepoKodlari.RaporAdiGecersiz"/>; dosya yok ya da bozuksa null.</summary>
    public CalismaRaporu? Oku(Guid gorevId, string dosyaAdi)
    {
        // The pattern allows no path separators, so an accepted name can only name a file directly
        // inside the report folder.
        if (Baslik(dosyaAdi) is null) throw new DepoHatasi(DepoKodlari.RaporAdiGecersiz);
        var bayt = AtomikDosya.Oku(Path.Combine(baglam.Klasor.RaporKlasoru(gorevId), dosyaAdi));
        if (bayt is null) return null;
        // Unparsable JSON is reported like a missing file.
        try { return JsonSerializer.Deserialize<CalismaRaporu>(bayt, DepoJson.Secenekler); }
        catch (JsonException) { return null; }
    }

    /// <summary>Bitişi <paramref name="gun"/> günden eski raporları siler.</summary>
    public int EskileriSil(Guid gorevId, int gun)
    {
        int silinen = 0;
        var sinir = baglam.Saat() - TimeSpan.FromDays(gun);
        // Age comes from the finish time in the name, not from the file's timestamps.
        foreach (var o in Listele(gorevId).Where(o => o.Baslik.Bitis < sinir))
        {
            // A file that cannot be deleted stays and is not counted.
            try { File.Delete(Path.Combine(baglam.Klasor.RaporKlasoru(gorevId), o.DosyaAdi)); silinen++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return silinen;
    }

    public void GecmiseEkle(CalismaRaporu rapor)
    {
        baglam.Klasor.Hazirla();
        using var kilit = DepoKilidi.Al(GecmisKilidi, baglam.YazmaBekleme);
        // Rows are dropped so history lines stay small. Each report is followed by a newline, and
        // GecmisiTemizle reads the file back line by line.
        var satir = JsonSerializer.Serialize(rapor with { Satirlar = [] }, DepoJson.Satir);
        File.AppendAllText(baglam.Klasor.Gecmis, satir + "\n", new UTF8Encoding(false));
    }

    /// <summary>Bitişi <paramref name="gun"/> günden eski (ve okunamayan) geçmiş satırlarını siler; gün yoksa dokunmaz.</summary>
    public int GecmisiTemizle(int? gun)
    {
        if (gun is not { } g || !File.Exists(baglam.Klasor.Gecmis)) return 0;
        using var kilit = DepoKilidi.Al(GecmisKilidi, baglam.YazmaBekleme);
        var sinir = baglam.Saat() - TimeSpan.FromDays(g);
        var satirlar = File.ReadAllLines(baglam.Klasor.Gecmis).Where(s => s.Length > 0).ToList();
        // Lines whose Bitis cannot be read are dropped as well. For example, 10 lines with 3 too
        // old and 1 unreadable are rewritten as 6, and 4 is returned.
        var kalan = satirlar.Where(s => Bitis(s) is { } b && b >= sinir).ToList();
        // With nothing to drop the file is not rewritten.
        if (kalan.Count == satirlar.Count) return 0;
        AtomikDosya.Yaz(baglam.Klasor.Gecmis, Encoding.UTF8.GetBytes(string.Concat(kalan.Select(s => s + "\n"))), false);
        return satirlar.Count - kalan.Count;
    }

    public void GecmisiSil()
    {
        using var kilit = DepoKilidi.Al(GecmisKilidi, baglam.YazmaBekleme);
        File.Delete(baglam.Klasor.Gecmis);
    }

    /// <summary>Görevin rapor klasörünü siler; klasör yoksa da true, silinemezse false.</summary>
    public bool GorevinHepsiniSil(Guid gorevId)
    {
        try
        {
            string klasor = baglam.Klasor.RaporKlasoru(gorevId);
            // Deletes the folder recursively, with every report in it.
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static RaporBasligi? Baslik(string dosyaAdi)
    {
        var m = AdKalibi.Match(dosyaAdi);
        if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, ZamanBicimi, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var bitis))
            return null;
        // ParseExact cannot fail here, because the pattern already ensured 32 hex characters.
        return new RaporBasligi(Guid.ParseExact(m.Groups[2].Value, "N"), new DateTimeOffset(bitis, TimeSpan.Zero));
    }

    private static DateTimeOffset? Bitis(string satir)
    {
        // Returns null for a malformed line or a JSON null.
        try { return JsonSerializer.Deserialize<CalismaRaporu>(satir, DepoJson.Satir)?.Bitis; }
        catch (JsonException) { return null; }
    }
}
