/*
 * Owns the whole esitleme folder by building one DepoBaglami and handing it to every sub-store, so
 * they all share the same paths, clock and wait. GorevKaldir removes a task's record, its own and
 * its pairs' durum files, its reports and its version-area entries while holding that task's lock.
 * It reports leftovers as a count instead of failing. BakimYap clears old quarantine and temp
 * files, then state and report files whose id belongs to no known task or pair, and then aged
 * reports and history. TumVeriyiSil takes the store locks, releases them, and only then deletes
 * the folder recursively.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Tüm yerel durumun (<c>esitleme</c> klasörünün) sahibi. Ayarlar, görevler,
/// tabanlar, raporlar, sürüm alanları ve ilerleme depolarını tek bir bağlam üzerinde toplar.</summary>
public sealed class EsitlemeDeposu
{
    /// <summary>
    /// The single context shared by every sub-store created in the constructor.
    /// </summary>
    private readonly DepoBaglami _b;

    /// <param name="noktaDosyaSayisi">Taban denetim noktaları için üst sınır.</param>
    /// <param name="noktaSuresi">Bu kadar eski denetim noktaları kaldırılabilir.</param>
    public EsitlemeDeposu(string pusulaVeriKoku, Func<DateTimeOffset>? saat = null,
        KorunanKokler? korunan = null, int noktaDosyaSayisi = TabanDeposu.VarsayilanNoktaDosyaSayisi, TimeSpan? noktaSuresi = null,
        TimeSpan? kilitBekleme = null)
    {
        // EsitlemeKlasoru validates the root here, so a bad path throws DepoHatasi before any
        // sub-store exists.
        _b = DepoBaglami.Olustur(pusulaVeriKoku, saat, kilitBekleme);
        Klasor = _b.Klasor;
        Ayarlar = new AyarDeposu(_b);
        // Without explicit protected roots, the defaults are used, plus this folder's own root if
        // it validates.
        Gorevler = new GorevDeposu(_b, korunan ?? EsitlemeKorunan(_b.Klasor));
        Tabanlar = new TabanDeposu(_b, noktaDosyaSayisi, noktaSuresi);
        Raporlar = new RaporDeposu(_b);
        SurumAlanlari = new SurumAlaniIndeksi(_b);
        Ilerleme = new IlerlemeDeposu(_b);
    }

    public EsitlemeKlasoru Klasor { get; }
    public AyarDeposu Ayarlar { get; }
    public GorevDeposu Gorevler { get; }
    public TabanDeposu Tabanlar { get; }
    public RaporDeposu Raporlar { get; }
    public SurumAlaniIndeksi SurumAlanlari { get; }
    public IlerlemeDeposu Ilerleme { get; }

    private static KorunanKokler EsitlemeKorunan(EsitlemeKlasoru k)
    {
        // ToList builds a new list, so adding the root below leaves the default set unchanged.
        var yollar = KorunanKokler.Varsayilan.Yollar.ToList();
        // Eşitleme klasörünün kendisi de geçerli bir kökse korunan köklere eklenir.
        if (GuvenliYol.KokDogrula(k.Kok).Gecerli)
            yollar.Add(k.Kok);
        return new KorunanKokler(yollar);
    }

    /// <summary>Görevi ve ona ait durum dosyalarını, raporlarını ve sürüm alanı kayıtlarını
    /// görev kilidi altında siler. Silinemeyenler hata yerine sayı olarak bildirilir.</summary>
    public KaldirmaSonucu GorevKaldir(Guid gorevId)
    {
        // The folders are created first so the lock file under kilit has a directory to live in.
        _b.Klasor.Hazirla();
        // The task lock stays held until the method returns, covering every deletion below.
        using var _ = DepoKilidi.Al(_b.Klasor.GorevKilidi(gorevId), TimeSpan.FromSeconds(2));
        var kayit = Gorevler.Bul(gorevId);
        // Pair ids are captured before the record is deleted, because Bul can no longer find them
        // afterwards. A missing task yields an empty list, so only the task's own files are
        // touched.
        var ciftIdleri = kayit?.Gorev.Ciftler.Select(static c => c.Id).ToList() ?? [];
        var kayitSilindi = Gorevler.KaydiSil(gorevId);

        var kal = GorevDosyalariniSil(gorevId);
        // Görevin çiftlerine ait durum dosyaları da silinir.
        foreach (var id in ciftIdleri)
            kal += DurumDosyalariniSil(id);

        // A DepoHatasi while clearing version-area records counts as one leftover instead of
        // aborting the result.
        try { SurumAlanlari.GorevinKayitlariniSil(gorevId); }
        catch (DepoHatasi) { kal++; }

        return new KaldirmaSonucu(kayitSilindi, kal);
    }

    /// <returns>Silinemeyen dosya sayısı</returns>
    private int GorevDosyalariniSil(Guid gorevId)
    {
        var kal = DurumDosyalariniSil(gorevId);
        // A failed report deletion adds exactly one leftover, however many report files remained.
        if (!Raporlar.GorevinHepsiniSil(gorevId)) kal++;
        return kal;
    }

    private int DurumDosyalariniSil(Guid id)
    {
        var kal = 0;
        // The pattern kisa + ".*" matches every file for this id, e.g. .taban, .plan, .json and
        // also .taban.gunluk and .taban.bak.
        var kisa = EsitlemeKlasoru.Kisa(id);
        if (Directory.Exists(Klasor.DurumKlasoru))
            foreach (var dosya in Directory.EnumerateFiles(Klasor.DurumKlasoru, kisa + ".*"))
                try { File.Delete(dosya); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kal++; }
        return kal;
    }

    /// <summary>Eski karantina ve geçici dosyaları, öksüz tabanları ve raporları, saklama
    /// süresini aşan raporları ve geçmiş kayıtlarını temizler. Öksüz temizliği yalnızca görev
    /// listesi okunabildiğinde yapılır.</summary>
    public BakimSonucu BakimYap()
    {
        _b.Klasor.Hazirla();
        var simdi = _b.Saat();
        var karantina = AtomikDosya.KarantinaTemizle(Klasor.Kok, simdi, 30);
        var gecici = AtomikDosya.GeciciTemizle(Klasor.Kok, simdi);

        var liste = Gorevler.Listele();
        var yetim = 0;

        // Orphan cleanup runs only for the Tamam or DahaYeniSurum list states. Otherwise the known
        // set would be empty or incomplete, and live task files would look orphaned.
        if (liste.Durum is BelgeDurumu.Tamam or BelgeDurumu.DahaYeniSurum)
        {
            // The known ids are each task's id plus all its pair ids, in the same N form used in
            // file names.
            var bilinen = liste.Gorevler
                .SelectMany(g => g.Kayit.Gorev.Ciftler.Select(c => c.Id).Prepend(g.Kayit.Gorev.Id))
                .Select(EsitlemeKlasoru.Kisa).ToHashSet(StringComparer.Ordinal);
            yetim += YetimTabanSil(bilinen) + YetimRaporSil(bilinen);
        }

        var ayarlar = Ayarlar.Oku().Ayarlar;
        var raporSilinen = 0;
        // Reports are aged out only when a retention day count is set; a null RaporSaklamaGun
        // keeps all reports.
        if (ayarlar.RaporSaklamaGun is { } gun)
            foreach (var g in liste.Gorevler)
                raporSilinen += Raporlar.EskileriSil(g.Kayit.Gorev.Id, gun);

        var gecmisSilinen = Raporlar.GecmisiTemizle(ayarlar.GecmisSaklamaGun);
        return new BakimSonucu(karantina, gecici, yetim, raporSilinen, gecmisSilinen);
    }

    /// <summary>Bilinmeyen bir kimliğe ait durum dosyalarını siler. Kimliğin görev kilidi
    /// beklemeden alınamıyorsa dosya atlanır.</summary>
    private int YetimTabanSil(HashSet<string> bilinen)
    {
        if (!Directory.Exists(Klasor.DurumKlasoru)) return 0;
        var silinen = 0;
        foreach (var dosya in Directory.EnumerateFiles(Klasor.DurumKlasoru))
        {
            var ad = Path.GetFileName(dosya);
            // A name must have 32 characters followed by a dot, as in "<32 hex>.taban". Names like
            // surum-alanlari.json (19 characters) are skipped.
            if (ad.Length < 33 || ad[32] != '.') continue;
            if (!Guid.TryParseExact(ad[..32], "N", out _)) continue;
            if (bilinen.Contains(ad[..32])) continue;
            // The lock name is the same one GorevKilidi builds, taken with zero wait. If another
            // holder has it, for example a running GorevKaldir, the file is skipped this pass.
            using var kilit = DepoKilidi.Dene(Klasor.Kilit("gorev-" + ad[..32]), TimeSpan.Zero);
            if (kilit is null) continue;
            // Only a successful delete is counted; IO and access errors are silently skipped.
            try { File.Delete(dosya); silinen++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return silinen;
    }

    private int YetimRaporSil(HashSet<string> bilinen)
    {
        if (!Directory.Exists(Klasor.RaporlarKlasoru)) return 0;
        var silinen = 0;
        foreach (var klasor in Directory.EnumerateDirectories(Klasor.RaporlarKlasoru))
        {
            var ad = Path.GetFileName(klasor);
            // Report folders are named by task id alone, so a folder whose name does not parse as
            // an N-form Guid is left untouched.
            if (!Guid.TryParseExact(ad, "N", out var g)) continue;
            if (bilinen.Contains(ad)) continue;
            // This counts folders, not files, and only when GorevinHepsiniSil reports full
            // success.
            if (Raporlar.GorevinHepsiniSil(g)) silinen++;
        }
        return silinen;
    }

    public void TumVeriyiSil()
    {
        if (!Directory.Exists(Klasor.Kok)) return;
        // Görevler, ayarlar ve tüm görev kilitleri alınır; klasör silinmeden önce bırakılır.
        var kilitler = new List<DepoKilidi>();
        try
        {
            // The gorevler and ayarlar locks may wait up to two seconds, while each task lock
            // below is taken with zero wait.
            kilitler.Add(DepoKilidi.Al(Klasor.Kilit("gorevler"), TimeSpan.FromSeconds(2)));
            kilitler.Add(DepoKilidi.Al(Klasor.Kilit("ayarlar"), TimeSpan.FromSeconds(2)));
            if (Directory.Exists(Klasor.KilitKlasoru))
                foreach (var dosya in Directory.EnumerateFiles(Klasor.KilitKlasoru, "gorev-*.kilit"))
                    kilitler.Add(DepoKilidi.Al(dosya, TimeSpan.Zero));
        }
        finally { foreach (var k in kilitler) k.Dispose(); }
        // The recursive delete also removes the kilit folder and the lock files just released.
        Directory.Delete(Klasor.Kok, true);
    }
}
