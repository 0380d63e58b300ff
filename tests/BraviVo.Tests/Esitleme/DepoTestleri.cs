/*
 * Exercises the on-disk store behind EsitlemeDeposu: settings, task records and reports are saved
 * and read back by a second instance, a corrupt settings file is set aside and restored from its
 * backup, base snapshots and their journal survive reopening and reveal damaged bytes, a task list
 * with a newer schema is neither overwritten nor treated as empty by maintenance, and version
 * areas are cleaned only after their retention time and only while their marker exists. Each test
 * builds stores over its own temporary folder and a clock it can move.
 */
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using Xunit;
using static BraviVo.Tests.Esitleme.PlanlamaTestleri;

namespace BraviVo.Tests.Esitleme;

public sealed class DepoTestleri : IDisposable
{
    private readonly GeciciKlasor _kok = new();
    /// <summary>
    /// Read through a lambda, so moving it later also moves the time seen by stores already built.
    /// </summary>
    private DateTimeOffset _simdi = Simdi;

    /// <summary>
    /// Each call builds a new store over the same folder; reading through a second one shows the
    /// data came from disk.
    /// </summary>
    private EsitlemeDeposu Depo() => new(_kok.Yol, () => _simdi);
    private string Dosya(string ad) => Path.Combine(_kok.Yol, EsitlemeKlasoru.KlasorAdi, ad);

    public void Dispose() => _kok.Dispose();

    [Fact]
    public void GorevAyarVeRapor_KaydedilirVeYenidenOkunur()
    {
        var depo = Depo();
        depo.Ayarlar.Kaydet(new EsitlemeAyarlari { HizSiniriMBs = 50, AydinlatmaOkundu = new("1.0", Simdi) });
        var gorev = GorevSablonlari.YedekAl("Muhasebe yedeği", @"C:\Muhasebe", @"D:\Yedek");
        depo.Gorevler.Kaydet(new GorevKaydi { Gorev = gorev });
        var hatali = GorevSablonlari.YedekAl("Sistem", @"C:\Windows\Temp", @"D:\Yedek2");
        // A task pointing into C:\Windows\Temp is refused at save time, and the exception carries
        // KorunanKlasor among its codes.
        Assert.Contains(EsitKodlari.KorunanKlasor,
            Assert.Throws<DepoGecersizHatasi>(() => depo.Gorevler.Kaydet(new GorevKaydi { Gorev = hatali })).Kodlar);

        var cift = gorev.Ciftler[0].Id;
        depo.Raporlar.Yaz(new CalismaRaporu
        {
            GorevId = gorev.Id, CiftId = cift, Baslangic = Simdi.AddMinutes(-1), Bitis = Simdi,
            Sayilar = new RaporSayilari { Kopyalanan = 1, Bayt = 3 },
            Satirlar = [new RaporSatiri("a.txt", "Kopyala", null, Taraf.Sag, 3)],
        });

        var yeni = Depo();
        var ayar = yeni.Ayarlar.Oku();
        Assert.Equal((50, BelgeDurumu.Tamam), (ayar.Ayarlar.HizSiniriMBs, ayar.Durum));
        var liste = yeni.Gorevler.Listele();
        Assert.Equal(BelgeDurumu.Tamam, liste.Durum);
        var okunan = Assert.Single(liste.Gorevler);
        Assert.True(okunan.Gecerli);
        Assert.Equal((gorev.Id, gorev.Ad, gorev.Zamanlama), (okunan.Kayit.Gorev.Id, okunan.Kayit.Gorev.Ad, okunan.Kayit.Gorev.Zamanlama));
        Assert.Equal(gorev.Ciftler, okunan.Kayit.Gorev.Ciftler);

        var oge = Assert.Single(yeni.Raporlar.Listele(gorev.Id));
        Assert.Equal((cift, Simdi), (oge.Baslik.CiftId, oge.Baslik.Bitis));
        var rapor = yeni.Raporlar.Oku(gorev.Id, oge.DosyaAdi)!;
        Assert.Equal(("a.txt", 1), (Assert.Single(rapor.Satirlar).Yol, rapor.Sayilar.Kopyalanan));
        // A name that steps up to the parent folder is refused with RaporAdiGecersiz instead of
        // being read.
        Assert.Equal(DepoKodlari.RaporAdiGecersiz,
            Assert.Throws<DepoHatasi>(() => yeni.Raporlar.Oku(gorev.Id, "../ayarlar.json")).Kod);
    }

    [Fact]
    public void BozukAyarDosyasi_KarantinayaAlinirVeYedektenOkunur()
    {
        var depo = Depo();
        depo.Ayarlar.Kaydet(new EsitlemeAyarlari { HizSiniriMBs = 10 });
        // Two saves leave 20 in the main file and 10 in the backup, as the recovered value shows.
        depo.Ayarlar.Kaydet(new EsitlemeAyarlari { HizSiniriMBs = 20 });
        File.WriteAllText(Dosya("ayarlar.json"), "{ \"semaSurumu\": 1, \"veri\": {");

        var okuma = depo.Ayarlar.Oku();
        // The read falls back to the backup and reports it through YedektenKurtarildi.
        Assert.Equal((10, BelgeDurumu.YedektenKurtarildi), (okuma.Ayarlar.HizSiniriMBs, okuma.Durum));
        // The unreadable file is kept aside once under a corrupt- name rather than deleted.
        Assert.Single(Directory.GetFiles(Dosya(""), "ayarlar.json.corrupt-*"));
        // The next read reports Tamam, so recovery left a readable settings file in place.
        Assert.Equal(BelgeDurumu.Tamam, depo.Ayarlar.Oku().Durum);
    }

    [Fact]
    public void TabanGunlugu_YenidenAcilistaOkunurVeCrcBozuklugunuYakalar()
    {
        var depo = Depo();
        var id = Guid.NewGuid();
        // Size is the path length and the time is fixed at T0.
        TabanKaydi K(string yol) => new(yol, yol.Length, T0);
        using (var oturum = depo.Tabanlar.Ac(id))
        {
            oturum.Tamamla(new Taban([K("a.txt")], saglam: true));
            oturum.Tamamla(new Taban([K("a.txt"), K("b.txt")], saglam: true));
            oturum.Koy(K("c.txt"));
            // An upper-case name removes a.txt, so entries match without regard to case.
            oturum.Cikar("A.TXT");
        }   // bekleyen değişiklikler günlüğe yazılır; anlık görüntü yazılmaz

        var yukleme = depo.Tabanlar.Yukle(id);
        // The snapshot holds a and b from the last Tamamla; the two journal records add c and
        // remove a, giving b and c.
        Assert.Equal((TabanDurumu.Tamam, 2), (yukleme.Durum, yukleme.GunlukKaydi));
        Assert.Equal(["b.txt", "c.txt"], yukleme.Taban.Kayitlar.Select(k => k.Yol).Order());

        var gunluk = depo.Klasor.TabanGunluk(id);
        var bayt = File.ReadAllBytes(gunluk);
        // Flipping the final byte damages only the last journal record.
        bayt[^1] ^= 0xFF;
        File.WriteAllBytes(gunluk, bayt);
        yukleme = depo.Tabanlar.Yukle(id);
        Assert.True(yukleme.GunlukKuyrukKesik);
        // a'nın silinişi bozuk son kayıttaydı: o kayıt uygulanmaz.
        Assert.Equal(["a.txt", "b.txt", "c.txt"], yukleme.Taban.Kayitlar.Select(k => k.Yol).Order());

        var anlik = depo.Klasor.Taban(id);
        bayt = File.ReadAllBytes(anlik);
        // Damaging the snapshot makes the load use the backup from the first Tamamla, holding only
        // a.txt; c.txt is absent too, so no journal change is applied to it.
        bayt[12] ^= 0xFF;
        File.WriteAllBytes(anlik, bayt);
        yukleme = depo.Tabanlar.Yukle(id);
        Assert.Equal(TabanDurumu.YedektenKurtarildi, yukleme.Durum);
        Assert.Equal(["a.txt"], yukleme.Taban.Kayitlar.Select(k => k.Yol));
    }

    /// <summary>Daha yeni sürümün yazdığı görev listesi boş sayılmaz: bakım onun tabanlarını silmez.</summary>
    [Fact]
    public void DahaYeniSurumGorevListesi_BakimTabanlariniKorurVeUzerineYazilmaz()
    {
        var depo = Depo();
        var gorev = GorevSablonlari.YedekAl("Yedek", @"C:\Muhasebe", @"D:\Yedek");
        depo.Gorevler.Kaydet(new GorevKaydi { Gorev = gorev });
        // Only the schema number is raised, by text replacement on the saved JSON, so the task
        // inside stays readable.
        File.WriteAllText(Dosya("gorevler.json"), File.ReadAllText(Dosya("gorevler.json"))
            .Replace("\"semaSurumu\": 1", "\"semaSurumu\": 2"));
        var bilinen = gorev.Ciftler[0].Id;
        // An id that belongs to no task, so its base is an orphan.
        var yetim = Guid.NewGuid();
        foreach (var id in new[] { bilinen, yetim })
            using (var oturum = depo.Tabanlar.Ac(id)) oturum.Tamamla(Taban.Bos);

        depo.BakimYap();

        // The newer list is still read for its ids: its pair's base survives while the orphan's is
        // deleted.
        Assert.True(File.Exists(depo.Klasor.Taban(bilinen)));
        Assert.False(File.Exists(depo.Klasor.Taban(yetim)));
        var liste = depo.Gorevler.Listele();
        Assert.Equal(BelgeDurumu.DahaYeniSurum, liste.Durum);
        Assert.Single(liste.Gorevler);
        // Saving over the newer list throws DepoSurumuYeniHatasi.
        Assert.Throws<DepoSurumuYeniHatasi>(() =>
            depo.Gorevler.Kaydet(new GorevKaydi { Gorev = GorevSablonlari.YedekAl("Diğer", @"C:\B", @"D:\B") }));
    }

    /// <summary>Yansıt'ta silme, dosyayı sürüm alanına alır; alan süresi dolana dek saklanır.</summary>
    [Fact]
    public void Silme_SurumAlanindaSaklanirVeSuresiDoluncaTemizlenir()
    {
        var fs = new BellekIciDosyaSistemi()
            .DosyaEkle(Sol, "kalan.txt", "k", T0).DosyaEkle(Sag, "kalan.txt", "k", T0)
            .DosyaEkle(Sag, "eski.txt", "eski", T0);
        // With an empty base in Yansit mode, the file found only on the right gives the single
        // action, a delete.
        var plan = Planlayici.Planla(fs, Sol, Sag, Taban.Bos, new PlanSecenekleri { Kip = EsitlemeKipi.Yansit }, Simdi);
        var sil = Assert.Single(plan.Eylemler);
        Assert.Equal(EylemTuru.Sil, sil.Tur);
        // Yürütücünün SurumeTasi'si gibi: önce işaret, sonra taşıma.
        fs.BosDosyaOlustur(Sag, SurumSaklama.IsaretYolu);
        fs.Tasi(Sag, sil.Yol, sil.SurumYolu!);
        // Neither the moved file nor the marker produces a new action.
        Assert.True(Planlayici.Planla(fs, Sol, Sag, Taban.Bos, new PlanSecenekleri { Kip = EsitlemeKipi.Yansit }, Simdi).BosMu);

        var depo = Depo();
        var gorevId = Guid.NewGuid();
        // Registers the right root as a version area with retention 30: at day 10 the file is
        // kept, after day 31 it is removed.
        depo.SurumAlanlari.Kaydet(gorevId, Guid.NewGuid(), Sag, 30);
        _simdi = Simdi.AddDays(10);
        Assert.Equal((0, 1, null), Sonuc(depo.SurumAlanlari.TemizleHepsini(fs)));
        Assert.Equal("eski", fs.Icerik(Sag, sil.SurumYolu!));

        _simdi = Simdi.AddDays(31);
        fs.DisaridanSil(Sag, SurumSaklama.IsaretYolu);
        // Without the marker nothing is deleted even after expiry, and the result carries
        // SurumIsaretsiz.
        Assert.Equal((0, 0, EsitKodlari.SurumIsaretsiz), Sonuc(depo.SurumAlanlari.TemizleHepsini(fs)));
        fs.BosDosyaOlustur(Sag, SurumSaklama.IsaretYolu);
        Assert.Equal((1, 0, null), Sonuc(depo.SurumAlanlari.TemizleHepsini(fs)));
        Assert.False(fs.Var(Sag, sil.SurumYolu!));
        // The area's record keeps the last deletion count and clears the earlier error.
        Assert.Equal((1, null), (Assert.Single(depo.SurumAlanlari.Listele()).SonSilinen, depo.SurumAlanlari.Listele()[0].SonHata));

        // Each cleanup must report exactly one area, returned as deleted count, kept count and
        // error code.
        static (int, int, string?) Sonuc(IReadOnlyList<SurumTemizlikSonucu> s)
            => (Assert.Single(s).Silinen, s[0].Saklanan, s[0].Hata);
    }
}
