/*
 * Exercises the worker's entry and helpers: command-line parsing and its exit codes, mapping
 * result codes and exceptions to exit and error codes, schema checks of a task record, when the
 * progress writer writes, and the failure notice that starts the main program. Entry calls run
 * against a private temporary data root that Dispose deletes, and process starts are recorded
 * instead of performed.
 */
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Esitleme.Windows;
using BraviVo.EsitlemeIscisi;
using Xunit;

namespace BraviVo.Tests.EsitlemeIscisi;

public sealed class IsciTestleri : IDisposable
{
    /// <summary>
    /// Hyphenated form; other rows use it without hyphens, in braces or truncated.
    /// </summary>
    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private readonly string _kok = Directory.CreateTempSubdirectory("isci-").FullName;

    public void Dispose() => Directory.Delete(_kok, true);

    private IsciOrtami Ortam() => new() { VeriKoku = _kok, VeriKokuOzel = true };

    [Fact]
    public void Giris_HataliArgumanKalici_GecerliArgumanKapaliKapidaDonerVeDiskeDokunmaz()
    {
        // No arguments, or an unknown flag after a valid task, give Kalici.
        Assert.Equal(CikisKodlari.Kalici, IsciGirisi.Calistir([], Ortam()));
        Assert.Equal(CikisKodlari.Kalici, IsciGirisi.Calistir(["--gorev", Id, "--bilinmeyen"], Ortam()));
        // Argüman denetimi kapıdan önce gelir; kapı kapalıyken geçerli istek 6 ile döner.
        Assert.Equal(CikisKodlari.Kapali, IsciGirisi.Calistir(["--gorev", Id, "--zamanli"], Ortam()));
        Assert.Equal(CikisKodlari.Kapali, IsciGirisi.Calistir(["--gorev", Id, "--onizle"], Ortam()));
        // The refused and gated calls left the data root empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_kok));
    }

    [Theory]
    [InlineData("--gorev " + Id, true, false, false, false, false)]
    [InlineData("--gorev 0f8fad5bd9cb469fa16570867728950e --zamanli", true, true, false, false, false)]
    [InlineData("--yalniz-dogrula --gorev " + Id, true, false, false, true, true)]
    [InlineData("--gorev " + Id + " --onizle", true, false, true, false, false)]
    [InlineData("", false)]
    [InlineData("--zamanli", false)]
    [InlineData("--gorev", false)]
    [InlineData("--gorev " + Id + " --gorev " + Id, false)]
    [InlineData("--gorev " + Id + " --dogrula --dogrula", false)]
    [InlineData("--gorev " + Id + " --onizle --dogrula", false)]
    [InlineData("--gorev " + Id + " --onizle --yalniz-dogrula", false)]
    [InlineData("--gorev 00000000-0000-0000-0000-000000000000", false)]
    [InlineData("--gorev {0f8fad5b-d9cb-469f-a165-70867728950e}", false)]
    [InlineData("--gorev 0f8fad5b-d9cb-469f-a165-70867728950", false)]
    [InlineData("--gorev " + Id + " fazla", false)]
    public void Argumanlar_Kurallari(string satir, bool gecerli, bool zamanli = false, bool onizle = false,
        bool dogrula = false, bool yalniz = false)
    {
        // Rows are split on spaces, so the empty row becomes an empty argument array.
        var args = satir.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(gecerli, Argumanlar.TryParse(args, out var a, out var kod));
        // A failed parse yields no result and ArgumanGecersiz.
        if (!gecerli) { Assert.Null(a); Assert.Equal(EsitKodlari.ArgumanGecersiz, kod); return; }
        // As the third row shows, --yalniz-dogrula alone sets both the dogrula and yalniz fields.
        Assert.Equal(new Argumanlar(Guid.Parse(Id), zamanli, onizle, dogrula, yalniz), a);
        // Success is reported with an empty code, not null.
        Assert.Equal("", kod);
    }

    [Fact]
    public void CikisKodlari_KodtanEslemesi()
    {
        // No code and an empty code both mean exit 0.
        Assert.Equal(0, CikisKodlari.Kodtan(null));
        Assert.Equal(0, CikisKodlari.Kodtan(""));
        Assert.Equal(3, CikisKodlari.Kodtan("ESIT_IPTAL"));
        Assert.Equal(4, CikisKodlari.Kodtan("ESIT_GOREV_CALISIYOR"));
        foreach (var gecici in new[] { "ESIT_AG_YOK", "ESIT_KAYNAK_YOK", "ESIT_HEDEF_YOK", "ESIT_KUYRUK_ZAMAN_ASIMI", "ESIT_DEPO_KILITLI" })
            Assert.Equal(1, CikisKodlari.Kodtan(gecici));
        // Any code not listed as temporary, including an unknown one, maps to 2.
        foreach (var kalici in new[] { "ESIT_ARGUMAN_GECERSIZ", "ESIT_DISK_DOLU", "ESIT_ONAY_GEREKLI", "ESIT_BEKLENMEDIK", "X" })
            Assert.Equal(2, CikisKodlari.Kodtan(kalici));
    }

    [Fact]
    public void Siniflandir_AgDiskVeErisimHatalariniAyirir()
    {
        // The number can override the code: a DosyaIslemHatasi made with ESIT_ERISIM_YOK is still
        // classed as ESIT_AG_YOK.
        Assert.Equal("ESIT_AG_YOK", PlanYurutucu.Siniflandir(new DosyaIslemHatasi("ESIT_ERISIM_YOK", 64)).Kod);
        Assert.Equal("ESIT_DISK_DOLU", PlanYurutucu.Siniflandir(DosyaIslemHatasi.Win32den(112)).Kod);
        // IOException is classified by its HResult, not by type alone.
        Assert.Equal("ESIT_AG_YOK", PlanYurutucu.Siniflandir(new IOException("x", unchecked((int)0x80070035))).Kod);
        Assert.Equal("ESIT_DOSYA_ACIK", PlanYurutucu.Siniflandir(new IOException("x", unchecked((int)0x80070020))).Kod);
        Assert.Equal("ESIT_ERISIM_YOK", PlanYurutucu.Siniflandir(new UnauthorizedAccessException()).Kod);
        Assert.Equal("ESIT_IPTAL", PlanYurutucu.Siniflandir(new OperationCanceledException()).Kod);
        Assert.Equal("ESIT_BEKLENMEDIK", PlanYurutucu.Siniflandir(new InvalidOperationException()).Kod);
    }

    [Fact]
    public void Sema_YinelenenCiftVeAralikDisiEsikReddedilir()
    {
        var gorev = GorevSablonlari.YedekAl("Yedek", @"C:\Muhasebe", @"D:\Yedek");
        // The template task passes; each altered copy below has exactly one error.
        Assert.Empty(IsciDogrulama.Sema(new GorevKaydi { Gorev = gorev }));
        var cift = gorev.Ciftler[0];
        // The same pair twice, differing only in target, counts as a duplicate.
        Assert.Single(IsciDogrulama.Sema(new GorevKaydi { Gorev = gorev with { Ciftler = [cift, cift with { Hedef = @"E:\Y" }] } }));
        Assert.Single(IsciDogrulama.Sema(new GorevKaydi { Gorev = gorev with { DegisimUyariOrani = double.NaN } }));
        // An enum value outside the defined ones.
        Assert.Single(IsciDogrulama.Sema(new GorevKaydi { Gorev = gorev with { Bulut = (BulutDosyaKarari)9 } }));
    }

    [Fact]
    public void IlerlemeYazici_EvreHemenSayacSeyrekYazilir()
    {
        var depo = new EsitlemeDeposu(_kok, () => DateTimeOffset.UtcNow);
        var id = Guid.NewGuid();
        var yazici = new IlerlemeYazici(depo.Ilerleme, new IlerlemeKaydi { GorevId = id, Evre = CalismaEvresi.Sirada });
        yazici.Evre(CalismaEvresi.Tarama);
        yazici.Guncelle(k => k with { BitenDosya = 7 });
        yazici.Bayt(100);
        // Phase changes are written at once, while file and byte counts stay in memory only.
        Assert.Equal((CalismaEvresi.Tarama, 0, 0L), Oku());
        Assert.Equal((7, 100L), (yazici.Simdiki.BitenDosya, yazici.Simdiki.BitenBayt));
        // With evreyi set, the update is written at once and carries the counts held so far.
        yazici.Guncelle(k => k with { Evre = CalismaEvresi.Bitti, SonucKodu = "ESIT_IPTAL" }, evreyi: true);
        Assert.Equal((CalismaEvresi.Bitti, 7, 100L), Oku());

        (CalismaEvresi, int, long) Oku() { var k = depo.Ilerleme.Oku(id)!; return (k.Evre, k.BitenDosya, k.BitenBayt); }
    }

    [Fact]
    public void HataBildirimi_YalnizZamanliVeIptalEdilmemisHataPusulayiAcar()
    {
        // Only a failing code with the first flag set and the third flag clear calls for a notice.
        Assert.True(EsitlemeHataBildirimi.Bildirilmeli(true, CikisKodlari.Gecici, false));
        Assert.False(EsitlemeHataBildirimi.Bildirilmeli(false, CikisKodlari.Kalici, false));
        Assert.False(EsitlemeHataBildirimi.Bildirilmeli(true, CikisKodlari.Tamam, false));
        Assert.False(EsitlemeHataBildirimi.Bildirilmeli(true, CikisKodlari.Durduruldu, true));

        var kurulum = Directory.CreateDirectory(Path.Combine(_kok, "kurulum")).FullName;
        var isci = Path.Combine(kurulum, EsitlemeHataBildirimi.IsciAltKlasoru, EsitlemeAdlari.IsciProgrami);
        // The install folder is recovered from the worker's path inside its subfolder.
        Assert.Equal(kurulum, EsitlemeHataBildirimi.KurulumKlasoru(isci));
        // No path is returned until the main program file exists in the install folder.
        Assert.Null(EsitlemeHataBildirimi.PusulaYolu(kurulum));
        File.WriteAllText(Path.Combine(kurulum, EsitlemeHataBildirimi.PusulaExeAdi), "");
        var baslatici = new KayitliBaslatici();
        Assert.True(EsitlemeHataBildirimi.Bildir(EsitlemeHataBildirimi.PusulaYolu(kurulum), Guid.Parse(Id), baslatici));
        // The arguments handed to the starter parse back to the task id.
        Assert.Equal(Guid.Parse(Id), EsitlemeHataBildirimi.Ayristir(Assert.Single(baslatici.Cagrilar)));
    }

    private sealed class KayitliBaslatici : ISurecBaslatici
    {
        /// <summary>
        /// Records each argument list and ignores the executable path.
        /// </summary>
        public List<IReadOnlyList<string>> Cagrilar { get; } = [];
        public void Baslat(string exeYolu, IReadOnlyList<string> argumanlar) => Cagrilar.Add(argumanlar);
    }
}
