using BraviVo.Esitleme.Depo;

namespace BraviVo.Esitleme;

/// <summary>Son başarılı eşitlemede iki yanda aynı olan bir dosya.</summary>
public sealed record TabanKaydi(string Yol, long Boyut, DateTimeOffset SonYazma)
{
    public string Anahtar => AdAnahtari.Siki(Yol);
}

/// <summary>Bir çiftin son durumu. Saglam değilse (bozuk/okunamadı) silme yayılmaz.</summary>
public sealed class Taban
{
    private readonly Dictionary<string, TabanKaydi> _kayitlar = new(StringComparer.Ordinal);

    public Taban(IEnumerable<TabanKaydi> kayitlar, bool saglam)
    {
        foreach (var k in kayitlar) _kayitlar[k.Anahtar] = k;
        Saglam = saglam;
    }

    public static Taban Bos { get; } = new([], saglam: true);
    public static Taban Bozuk { get; } = new([], saglam: false);

    public IReadOnlyCollection<TabanKaydi> Kayitlar => _kayitlar.Values;
    public int Sayi => _kayitlar.Count;
    public bool Saglam { get; }

    public TabanKaydi? Bul(string anahtar) => _kayitlar.GetValueOrDefault(anahtar);
}

/// <summary>Uygulanan eylemlerden sonraki tabanı kurar.</summary>
public static class TabanGuncelleyici
{
    /// <summary>
    /// Eski taban + planın aynı bulduğu dosyalar + başarılı eylemler; iki yandan da kalkmış
    /// kayıtlar düşer. Başarısız ya da ertelenen eylem eski kaydı olduğu gibi bırakır.
    /// </summary>
    public static Taban Uygula(Taban eski, EsitlemePlani plan, IReadOnlyList<EylemSonucu> sonuclar)
    {
        var durum = new Dictionary<string, TabanKaydi>(StringComparer.Ordinal);
        foreach (var k in eski.Kayitlar) durum[k.Anahtar] = k;
        foreach (var anahtar in plan.TabanSilinecek) durum.Remove(anahtar);
        foreach (var o in plan.Ayniler) durum[AdAnahtari.Siki(o.Yol)] = new TabanKaydi(o.Yol, o.Boyut, o.SonYazma);
        foreach (var s in sonuclar) Isle(s, k => durum[k.Anahtar] = k, a => durum.Remove(a));
        return new Taban(durum.Values, saglam: true);
    }

    /// <summary>Tek bir eylem sonucunu oturumun günlüğüne işler; kesilen koşu yapılanı korur.</summary>
    public static void Uygula(this TabanOturumu oturum, EylemSonucu sonuc)
        => Isle(sonuc, oturum.Koy, oturum.Cikar);

    private static void Isle(EylemSonucu s, Action<TabanKaydi> koy, Action<string> cikar)
    {
        if (s.Durum != EylemDurumu.Tamam) return;
        var e = s.Eylem;
        switch (e.Tur)
        {
            case EylemTuru.Kopyala:
            case EylemTuru.Guncelle:
                koy(new TabanKaydi(e.HedefYol ?? e.Yol, e.Boyut, e.SonYazma));
                break;
            case EylemTuru.Sil:
                cikar(AdAnahtari.Siki(e.Yol));
                break;
            case EylemTuru.AdDegistir:
                cikar(AdAnahtari.Siki(e.Yol));
                // Çakışmada yeni ad yalnız bir yanda durur; karşıya kopyalanınca tabana girer.
                if (!e.CakismaAdimi && e.HedefYol is not null) koy(new TabanKaydi(e.HedefYol, e.Boyut, e.SonYazma));
                break;
        }
    }
}
