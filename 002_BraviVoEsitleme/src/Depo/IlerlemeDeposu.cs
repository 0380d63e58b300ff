/*
 * Stores each task's progress record and preview record as single-line JSON files, written and
 * read through AtomikDosya at paths from baglam.Klasor. Each write prepares the folder first. A
 * progress write also stamps Guncelleme with baglam.Saat(), and YanitVermiyor later checks that
 * stamp against YanitSiniri to spot a run that has stopped updating. Reads return null when the
 * file is absent or its JSON cannot be parsed, so callers treat a corrupt record the same as a
 * missing one.
 */
using System.Text.Json;

namespace BraviVo.Esitleme.Depo;

public sealed record IlerlemeKaydi
{
    public Guid GorevId { get; init; }
    public int SurecNo { get; init; }
    public CalismaEvresi Evre { get; init; } = CalismaEvresi.Basliyor;
    public bool Zamanli { get; init; }
    public bool Onizleme { get; init; }
    public int CiftSirasi { get; init; }
    public int CiftSayisi { get; init; }
    public int ToplamDosya { get; init; }
    public int BitenDosya { get; init; }
    public long ToplamBayt { get; init; }
    public long BitenBayt { get; init; }
    public DateTimeOffset Baslangic { get; init; }
    public DateTimeOffset Guncelleme { get; init; }
    public bool Durduruluyor { get; init; }
    public string? Sonuc { get; init; }
    public string? SonucKodu { get; init; }
    public int? CikisKodu { get; init; }
    public CalismaBildirimi? Bildirim { get; init; }
    public bool Bitti => Evre == CalismaEvresi.Bitti;
}

public sealed record CiftOnizlemesi(Guid CiftId, EsitlemePlani Plan);

public sealed record OnizlemeKaydi(Guid GorevId, DateTimeOffset An, IReadOnlyList<CiftOnizlemesi> Ciftler);

public sealed class IlerlemeDeposu(DepoBaglami baglam)
{
    public static readonly TimeSpan YanitSiniri = TimeSpan.FromSeconds(60);

    private string Yol(Guid gorevId)
    {
        return baglam.Klasor.Ilerleme(gorevId);
    }

    public void Yaz(IlerlemeKaydi kayit)
    {
        baglam.Klasor.Hazirla();
        // The stored Guncelleme always comes from the clock at write time, replacing any value the
        // caller set; the caller's record is not changed, because with makes a copy.
        var icerik = JsonSerializer.SerializeToUtf8Bytes(kayit with { Guncelleme = baglam.Saat() }, DepoJson.Satir);
        AtomikDosya.Yaz(Yol(kayit.GorevId), icerik, false);
    }

    public IlerlemeKaydi? Oku(Guid gorevId)
    {
        var bayt = AtomikDosya.Oku(Yol(gorevId));
        if (bayt is null) return null;
        try
        {
            return JsonSerializer.Deserialize<IlerlemeKaydi>(bayt, DepoJson.Satir);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void OnizlemeYaz(OnizlemeKaydi kayit)
    {
        baglam.Klasor.Hazirla();
        var icerik = JsonSerializer.SerializeToUtf8Bytes(kayit, DepoJson.Satir);
        AtomikDosya.Yaz(baglam.Klasor.Onizleme(kayit.GorevId), icerik, false);
    }

    public OnizlemeKaydi? OnizlemeOku(Guid gorevId)
    {
        var bayt = AtomikDosya.Oku(baglam.Klasor.Onizleme(gorevId));
        if (bayt is null) return null;
        try
        {
            return JsonSerializer.Deserialize<OnizlemeKaydi>(bayt, DepoJson.Satir);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public bool YanitVermiyor(IlerlemeKaydi kayit)
    {
        // Example: an unfinished record last updated 61 seconds ago counts as unresponsive, but
        // one at exactly 60 seconds does not, because the comparison is strict.
        return !kayit.Bitti && baglam.Saat() - kayit.Guncelleme > YanitSiniri;
    }

    public void Sil(Guid gorevId)
    {
        // Only the progress file is removed and the preview file is left in place. IO and access
        // errors are ignored, so a failed delete leaves the old record readable.
        try
        {
            File.Delete(Yol(gorevId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
