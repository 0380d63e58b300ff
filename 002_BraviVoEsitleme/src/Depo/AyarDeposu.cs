/*
 * Reads and writes the sync settings document through a JsonBelge, guarding access with a
 * per-store lock file from DepoKilidi. Reads wait at most 250 ms and then read unlocked, while
 * saves and edits wait for the context's write timeout and fail with DepoKilitliHatasi. Settings
 * pass through Duzelt on the way out and Dogrula on the way in.
 */
using System.Text.Json;

namespace BraviVo.Esitleme.Depo;

/// <summary>Eşitleme ayarlarının okunduğu ve yazıldığı depo.</summary>
public sealed class AyarDeposu(DepoBaglami baglam)
{
    public const int SemaSurumu = 1;

    private readonly DepoBaglami _b = baglam;
    private readonly JsonBelge<EsitlemeAyarlari> _belge = new(
        baglam.Klasor.Ayarlar, SemaSurumu, () => new EsitlemeAyarlari(), baglam.Saat);

    private string KilitYolu => _b.Klasor.Kilit("ayarlar");

    /// <summary>Okuma kilitsiz toleranslı: kilit 250 ms içinde alınamazsa kilitsiz okunur.</summary>
    public AyarOkuma Oku()
    {
        _b.Klasor.Hazirla();
        BelgeOkuma<EsitlemeAyarlari> sonuc;
        // A null lease means the lock stayed busy; using accepts null, and the read is told it ran
        // unlocked.
        using (var lease = DepoKilidi.Dene(KilitYolu, TimeSpan.FromMilliseconds(250)))
            sonuc = _belge.Oku(kilitli: lease is not null);
        return new AyarOkuma(sonuc.Deger.Duzelt(), sonuc.Durum);
    }

    public void Kaydet(EsitlemeAyarlari ayarlar)
    {
        var kodlar = ayarlar.Dogrula();
        if (kodlar.Count > 0) throw new DepoGecersizHatasi(DepoKodlari.AyarGecersiz, kodlar);
        _b.Klasor.Hazirla();
        using var lease = DepoKilidi.Al(KilitYolu, _b.YazmaBekleme);
        _belge.Oku(true);
        _belge.Yaz(ayarlar, yedekle: true);
    }

    /// <summary>Okuma-değiştir-yaz kilit altında tek bir adım olarak yürür.</summary>
    public EsitlemeAyarlari Degistir(Func<EsitlemeAyarlari, EsitlemeAyarlari> degistir)
    {
        _b.Klasor.Hazirla();
        using var lease = DepoKilidi.Al(KilitYolu, _b.YazmaBekleme);
        // The callback sees repaired settings; if it throws or its result fails validation,
        // nothing is written and the lock is still released.
        var yeni = degistir(_belge.Oku(true).Deger.Duzelt());
        var kodlar = yeni.Dogrula();
        if (kodlar.Count > 0) throw new DepoGecersizHatasi(DepoKodlari.AyarGecersiz, kodlar);
        _belge.Yaz(yeni, yedekle: true);
        return yeni;
    }

    /// <summary>Kullanıcı uyarıyı okuduğunda çağrılır. Metin sürümü değişirse uyarı tekrar gelir.</summary>
    public EsitlemeAyarlari AydinlatmaOkunduIsaretle(string metinSurumu)
        => Degistir(a => a with { AydinlatmaOkundu = new AydinlatmaKaydi(metinSurumu, _b.Saat()) });
}
