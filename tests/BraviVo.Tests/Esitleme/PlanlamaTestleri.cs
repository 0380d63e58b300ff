/*
 * Exercises planning on an in-memory file system with fixed roots and a fixed planning time:
 * one-way plans in Guncelle and Yansit mode, two-way plans built against a base saved through the
 * store, the fallback when the base is corrupt, the change warning, the verification planner and
 * comparer, and scanning with filters. The constants and GeciciKlasor below are also used by the
 * store tests.
 */
using BraviVo.Esitleme;
using Xunit;

namespace BraviVo.Tests.Esitleme;

public class PlanlamaTestleri
{
    /// <summary>
    /// In the one-way modes the left root is the source.
    /// </summary>
    internal const string Sol = @"C:\kaynak", Sag = @"D:\hedef";
    /// <summary>
    /// T0 is used for file times and Simdi for planning, so version paths and conflict names are
    /// reproducible.
    /// </summary>
    internal static readonly DateTimeOffset T0 = new(2026, 10, 1, 9, 0, 0, TimeSpan.Zero);
    internal static readonly DateTimeOffset Simdi = new(2026, 10, 28, 10, 0, 0, TimeSpan.Zero);

    private static EsitlemePlani Planla(BellekIciDosyaSistemi fs, EsitlemeKipi kip, Taban taban)
        => Planlayici.Planla(fs, Sol, Sag, taban, new PlanSecenekleri { Kip = kip }, Simdi);

    /// <summary>
    /// Fails unless exactly one action matches both the type and the path.
    /// </summary>
    private static EsitlemeEylemi Eylem(EsitlemePlani p, EylemTuru tur, string yol)
        => Assert.Single(p.Eylemler, e => e.Tur == tur && e.Yol == yol);

    [Theory]
    [InlineData(EsitlemeKipi.Guncelle)]
    [InlineData(EsitlemeKipi.Yansit)]
    public void TekYonluPlan_GuncelleSilmez_YansitSurumeAlarakSiler(EsitlemeKipi kip)
    {
        // One file of each kind: left only, changed with the left copy two hours newer, equal
        // content with times one hour apart, right only, and one already inside the version area.
        var fs = new BellekIciDosyaSistemi()
            .DosyaEkle(Sol, "yeni.txt", "yeni", T0)
            .DosyaEkle(Sol, "alt/degisen.txt", "ikinci hal", T0.AddHours(2))
            .DosyaEkle(Sag, "alt/degisen.txt", "ilk", T0)
            .DosyaEkle(Sol, "ayni.txt", "ayni", T0)
            .DosyaEkle(Sag, "ayni.txt", "ayni", T0.AddHours(1))
            .DosyaEkle(Sag, "fazla.txt", "fazla", T0)
            .DosyaEkle(Sag, SurumSaklama.SurumYolu(T0, "eski.txt"), "eski", T0);

        var plan = Planla(fs, kip, Taban.Bos);

        Assert.Equal(Taraf.Sag, Eylem(plan, EylemTuru.Kopyala, "yeni.txt").Hedef);
        var guncelle = Eylem(plan, EylemTuru.Guncelle, "alt/degisen.txt");
        // The overwritten right copy gets a version path stamped with the planning time, not the
        // file's time.
        Assert.Equal(SurumSaklama.SurumYolu(Simdi, "alt/degisen.txt"), guncelle.SurumYolu);
        // Saat farkı tam bir saat: aynı sayılır.
        Assert.True(Assert.Single(plan.Ayniler).SaatFarki);
        Assert.True(plan.IlkCalisma);
        // Sürüm alanı taranmaz: ne silinir ne kopyalanır.
        Assert.DoesNotContain(plan.Eylemler, e => e.Yol.StartsWith(SurumSaklama.AlanAdi, StringComparison.Ordinal));
        if (kip == EsitlemeKipi.Guncelle)
        {
            // Guncelle never deletes; the right-only file is only counted and reported as
            // HedefteFazlalik.
            Assert.DoesNotContain(plan.Eylemler, e => e.Tur == EylemTuru.Sil);
            Assert.Contains(EsitKodlari.HedefteFazlalik, plan.Uyarilar);
            Assert.Equal(1, plan.Ozet.HedefteFazlalik);
            // With no base to compare against, the update is attributed to the first run.
            Assert.Equal(EsitKodlari.IlkCalisma, guncelle.Neden);
        }
        else
        {
            var sil = Eylem(plan, EylemTuru.Sil, "fazla.txt");
            // Yansit deletes the right-only file by moving it to its version path, so no surplus
            // warning is raised.
            Assert.Equal(SurumSaklama.SurumYolu(Simdi, "fazla.txt"), sil.SurumYolu);
            Assert.DoesNotContain(EsitKodlari.HedefteFazlalik, plan.Uyarilar);
        }
    }

    /// <summary>İlk iki yönlü çalışmanın tabanı kaydedilip yeniden açılır; ikinci plan ona göre kurulur.</summary>
    [Fact]
    public void IkiYonluPlan_KayitliTabanaGoreYayarVeCakismadaIkiKopyaSaklar()
    {
        using var gecici = new GeciciKlasor();
        var depo = new BraviVo.Esitleme.Depo.EsitlemeDeposu(gecici.Yol, () => Simdi);
        var ciftId = Guid.NewGuid();
        var fs = new BellekIciDosyaSistemi();
        foreach (var dosya in new[] { "x.txt", "y.txt", "z.txt" })
            fs.DosyaEkle(Sol, dosya, dosya, T0).DosyaEkle(Sag, dosya, dosya, T0);

        var ilk = Planla(fs, EsitlemeKipi.IkiYonlu, Taban.Bos);
        Assert.Empty(ilk.Eylemler);
        using (var oturum = depo.Tabanlar.Ac(ciftId))
            oturum.Tamamla(TabanGuncelleyici.Uygula(oturum.Taban(), ilk, []));

        var t1 = T0.AddDays(1);
        fs.IcerikAyarla(Sol, "x.txt", "x yeni"); fs.ZamanAyarla(Sol, "x.txt", t1);
        fs.DisaridanSil(Sag, "y.txt");
        fs.IcerikAyarla(Sol, "z.txt", "sol z"); fs.ZamanAyarla(Sol, "z.txt", t1);
        // x changes on the left, y vanishes from the right, and z changes on both sides with the
        // right copy five minutes newer.
        fs.IcerikAyarla(Sag, "z.txt", "sağ z!"); fs.ZamanAyarla(Sag, "z.txt", t1.AddMinutes(5));

        using var yeniden = depo.Tabanlar.Ac(ciftId);
        var taban = yeniden.Taban();
        Assert.Equal(3, taban.Sayi);
        var plan = Planla(fs, EsitlemeKipi.IkiYonlu, taban);

        Assert.Equal(Taraf.Sag, Eylem(plan, EylemTuru.Guncelle, "x.txt").Hedef);
        // y was in the base and is gone from the right, so the deletion is carried to the left
        // instead of y being copied back.
        Assert.Equal(Taraf.Sol, Eylem(plan, EylemTuru.Sil, "y.txt").Hedef);
        // Sağdaki z daha yeni: soldaki eski nüsha çakışma adıyla korunur ve iki yana da gider.
        Assert.Equal(1, plan.Ozet.Cakisma);
        var ad = Eylem(plan, EylemTuru.AdDegistir, "z.txt");
        Assert.Equal(Taraf.Sol, ad.Hedef);
        // The conflict name carries the side it came from and the left copy's write time t1,
        // formatted to the second.
        Assert.Equal("z (çakışma sol 20261002-090000).txt", ad.HedefYol);
        Assert.Equal(Taraf.Sol, Eylem(plan, EylemTuru.Kopyala, "z.txt").Hedef);
        // The renamed left copy then goes to the right, so both sides end with both versions.
        Assert.Equal(Taraf.Sag, Eylem(plan, EylemTuru.Kopyala, ad.HedefYol!).Hedef);

        // Hepsi uygulandıysa yeni taban: y düşer, x ve z yeni hâlleriyle, çakışma kopyası eklenir.
        var sonraki = TabanGuncelleyici.Uygula(taban, plan,
            plan.Eylemler.Select(e => new EylemSonucu(e, EylemDurumu.Tamam)).ToList());
        // Lookups take the upper-case key, which also finds lower-case paths.
        Assert.Null(sonraki.Bul("Y.TXT"));
        Assert.Equal(t1.AddMinutes(5), sonraki.Bul("Z.TXT")!.SonYazma);
        Assert.NotNull(sonraki.Bul(AdAnahtari.Siki(ad.HedefYol!)));
        // Six bytes, the length of x yeni.
        Assert.Equal(6, sonraki.Bul("X.TXT")!.Boyut);
    }

    [Fact]
    public void IkiYonluPlan_BozukTabanlaSilmeYaymaz()
    {
        var fs = new BellekIciDosyaSistemi().DosyaEkle(Sol, "a.txt", "a", T0).KokEkle(Sag);
        // With a corrupt base the missing right file is copied rather than a deletion spread to
        // the left, and TabanYok is reported.
        var plan = Planla(fs, EsitlemeKipi.IkiYonlu, Taban.Bozuk);
        Assert.Equal(Taraf.Sag, Eylem(plan, EylemTuru.Kopyala, "a.txt").Hedef);
        Assert.Contains(EsitKodlari.TabanYok, plan.Uyarilar);
    }

    [Theory]
    [InlineData(3, 0, 0, 7, false)]   // oran %30 ama 10 değişimin altında
    [InlineData(10, 0, 0, 34, false)] // 10 değişim, oran %29
    [InlineData(6, 3, 1, 30, true)]   // 10 / 33 = %30,3
    public void DegisimUyarisi_EsikVeEnAzBirlikteAranir(int guncellenen, int silinen, int cakisma, int ikiTarafta, bool kirmizi)
    {
        var uyari = DegisimHesabi.Hesapla(new PlanOzeti
            { Guncellenen = guncellenen, Silinen = silinen, Cakisma = cakisma, IkiTarafta = ikiTarafta });
        // Red only when the change count and the ratio both reach their limits; the first two rows
        // each miss one of them.
        Assert.Equal(kirmizi, uyari.Kirmizi);
        // The code is an empty string, not null, when there is no warning.
        Assert.Equal(kirmizi ? EsitKodlari.DegisimYuksek : "", uyari.Kod);
    }

    [Fact]
    public async Task Dogrulama_BoyutEksikVeIcerikFarkiniBulur()
    {
        var fs = new BellekIciDosyaSistemi()
            .DosyaEkle(Sol, "ayni.txt", "abc", T0).DosyaEkle(Sag, "ayni.txt", "abc", T0)
            .DosyaEkle(Sol, "farkli.txt", "abc", T0).DosyaEkle(Sag, "farkli.txt", "xyz", T0.AddSeconds(1))
            .DosyaEkle(Sol, "eksik.txt", "e", T0)
            .DosyaEkle(Sol, "boyut.txt", "1234", T0).DosyaEkle(Sag, "boyut.txt", "12", T0)
            .DosyaEkle(Sag, "yalniz-hedefte.txt", "h", T0);
        var sol = Tarayici.Tara(fs, Sol, Suzgec.Varsayilan, EsitKodlari.KaynakYok);
        var sag = Tarayici.Tara(fs, Sag, Suzgec.Varsayilan, EsitKodlari.HedefYok);

        // Only files present on both sides with equal size enter the content check; 3 plus 3 bytes
        // gives the total of 6.
        var plan = DogrulamaPlanlayici.Planla(sol, sag, new PlanSecenekleri { Kip = EsitlemeKipi.Guncelle });
        Assert.Equal(["ayni.txt", "farkli.txt"], plan.Ogeler.Select(o => o.SolYol));
        Assert.Equal(6, plan.ToplamBayt);
        // Size and absence are found without reading content; a file only on the right raises no
        // issue.
        Assert.Equal([("boyut.txt", EsitKodlari.DogrulamaBoyut), ("eksik.txt", EsitKodlari.DogrulamaHedefYok)],
            plan.Sorunlar.Select(s => (s.Yol, s.Kod)));

        var sonuc = await Dogrulayici.CalistirAsync(plan, new BellekIciIcerikKarsilastirici(fs, Sol, Sag));
        Assert.Equal(1, sonuc.Eslesen);
        Assert.Contains(sonuc.Sorunlar, s => s is { Yol: "farkli.txt", Kod: EsitKodlari.DogrulamaFarkli });
        Assert.False(sonuc.Temiz);
    }

    [Fact]
    public void Tarama_SuzgecGecersizAdVeKokYok()
    {
        var fs = new BellekIciDosyaSistemi()
            .DosyaEkle(Sol, "defter.xlsx", "d", T0)
            .DosyaEkle(Sol, "~$defter.xlsx", "kilit", T0)
            .DosyaEkle(Sol, "veri/muhasebe.mdf", "db", T0)
            .DosyaEkle(Sol, "kötü?ad.txt", "k", T0);
        var indeks = Tarayici.Tara(fs, Sol, Suzgec.Varsayilan, EsitKodlari.KaynakYok);
        // Keys are upper-case; the ~$ lock file and the .mdf file are filtered, and the name with
        // a question mark is skipped with GecersizAd.
        Assert.Equal(["DEFTER.XLSX"], indeks.Dosyalar.Keys);
        Assert.True(indeks.VeritabaniDosyasiHaric);
        Assert.Equal(2, indeks.SuzgeclenenSayisi);
        Assert.Equal(EsitKodlari.GecersizAd, Assert.Single(indeks.Atlananlar).Kod);
        Assert.Equal(EsitKodlari.HedefYok,
            Assert.Throws<EsitlemeHatasi>(() => Tarayici.Tara(fs, @"E:\yok", Suzgec.Varsayilan, EsitKodlari.HedefYok)).Kod);
    }
}

internal sealed class GeciciKlasor : IDisposable
{
    /// <summary>
    /// Created with the helper and deleted with all its contents on Dispose.
    /// </summary>
    public string Yol { get; } = Directory.CreateTempSubdirectory("esit-").FullName;
    public void Dispose() => Directory.Delete(Yol, true);
}
